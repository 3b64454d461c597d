/*
 * Carries four yes/no switches together as one immutable value record.
 */
namespace EvraFen.Cli;

internal sealed record ApplyFlags(bool DryRun, bool Yes, bool AcceptAdvanced, bool HardwareTest);
