using EvraFen.Core.Model;

namespace EvraFen.App.Services;

/// <summary>
/// The two things the Games screen needs that aren't part of the base
/// system services surface — how to find games actually installed on this
/// machine, and where to remember which of them the user has chosen to
/// hide — bundled together so <see cref="AppEngine"/> carries them as one
/// property rather than two.
/// </summary>
public sealed partial record GameServices(Func<IReadOnlyList<InstalledGame>> Detect, GameStore Store);
