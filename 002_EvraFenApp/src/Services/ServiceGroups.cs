using EvraFen.Core.Cleaning;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;

namespace EvraFen.App.Services;

/// <summary>
/// Grupy usług <see cref="AppEngine"/>.
/// </summary>
public sealed record SessionServices(GameSessionStore Store, Func<bool> IsAgentRunning);

/// <summary>Wykrywanie gier + magazyn gier.</summary>
public sealed record GameServices(Func<IReadOnlyList<InstalledGame>> Detect, GameStore Store);
