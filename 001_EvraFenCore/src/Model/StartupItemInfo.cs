/*
 * Immutable record of one startup entry with its location, command and flags.
 */
namespace EvraFen.Core.Model;

public sealed record StartupItemInfo(StartupLocation Location, string Name, string Command, bool Enabled, bool Protected);
