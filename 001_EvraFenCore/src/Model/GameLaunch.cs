namespace EvraFen.Core.Model;

/// <summary>
/// Records how an installed game is started: the kind of launch and its target.
/// </summary>
public sealed partial record GameLaunch(GameLaunchKind Kind, string Target);
