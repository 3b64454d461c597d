/*
 * Five startup locations numbered 0 to 4, with UserRun as the default.
 */
namespace EvraFen.Core.Model;

/// <summary>Engine-allowed user-startup surfaces.</summary>
public enum StartupLocation
{
    UserRun,
    MachineRun,
    MachineRun32,
    UserStartupFolder,
    CommonStartupFolder
}
