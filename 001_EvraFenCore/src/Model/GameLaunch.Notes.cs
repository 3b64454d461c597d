namespace EvraFen.Core.Model;

/// <summary>
/// A non-registry mechanism for modifying a game launch configuration: a launch argument handed to
/// the game process, or an exe-attached priority whose disappearance reverts on its own (<c>04-schema.md
/// §2.5</c>). The registry-side Image-File-Execution-Options <c>PerfOptions</c> route is a
/// <see cref="Touch"/> with a <c>HKLM\…\PerfOptions</c> target, not this. Paired with
/// <see cref="VerifierKind.GameLaunch"/> for <c>verify_prod_int</c> (deferred to D.2 per
/// <c>08-engine.md §4.3</c>).
/// </summary>
public sealed partial record GameLaunch;
