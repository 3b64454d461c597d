/*
 * Launcher and launch-kind enums, whose default values are Steam and Uri.
 */
namespace EvraFen.Core.Model;

public enum GameLauncher
{
    Steam,
    Epic,
    Riot,
    Gog,
    Ubisoft,
    Custom,
}

public enum GameLaunchKind
{
    Uri,
    Shortcut,
    Executable,
}
