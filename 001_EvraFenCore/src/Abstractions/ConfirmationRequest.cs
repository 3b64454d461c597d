/*
 * Immutable record carrying a tweak ID, its target, before and after values, and a timeout.
 */
using System;

namespace EvraFen.Core.Abstractions;

public sealed record ConfirmationRequest(string TweakId, string Target, string Before, string After, TimeSpan Timeout);
