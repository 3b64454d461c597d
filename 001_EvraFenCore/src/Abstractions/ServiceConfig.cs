/*
 * Immutable snapshot of a service's start type, delayed-autostart flag and running state.
 */
using EvraFen.Core.Model;

namespace EvraFen.Core.Abstractions;

public sealed record ServiceConfig(ServiceStartType StartType, bool DelayedAutoStart, bool Running);
