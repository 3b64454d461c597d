using EvraFen.Core.Cleaning;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;

namespace EvraFen.App.Services;

/// <summary>
/// Grupy usług <see cref="AppEngine"/>.
/// </summary>
public sealed partial record SessionServices;

/// <summary>Wykrywanie gier + magazyn gier.</summary>
public sealed partial record GameServices;
