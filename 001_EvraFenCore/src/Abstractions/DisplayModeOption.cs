/*
 * Immutable value-equality record for a width, height and refresh-rate combination.
 */
namespace EvraFen.Core.Abstractions;

public sealed record DisplayModeOption(uint Width, uint Height, uint Hz);
