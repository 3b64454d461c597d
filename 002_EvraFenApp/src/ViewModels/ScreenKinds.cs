/*
 * Choice sets of single screens: the order of the process list, the optimization profile, the
 * login window's mode, the cleaner's profile and the kind of lag the player describes.
 */
namespace EvraFen.App.ViewModels;

/// <summary>The order of the process list.</summary>
public enum ProcessSort
{
    Cpu,
    Memory,
    Name,
}

/// <summary>The optimization profile chosen on the Optimize screen; Ultra adds the extras.</summary>
public enum ProfileChoice
{
    Safe,
    Competitive,
    Max,
    Ultra,
}

/// <summary>Why the login window is open.</summary>
public enum WelcomeMode
{
    FirstLaunch,
    Expired,
    Renew,
}

/// <summary>The cleaner's profiles, in the order they are offered; Analyze only predicts.</summary>
public enum CleanerChoice
{
    Analyze,
    Gaming,
    Full,
    Deep,
}

/// <summary>The kind of lag the player describes on the why-lag screen.</summary>
public enum LagProblem
{
    Stutter,
    Ping,
    Online,
    SlowPc,
}
