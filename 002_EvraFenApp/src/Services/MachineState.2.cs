using EvraFen.Bench.Model;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;

namespace EvraFen.App.Services;

/// <summary>
/// Stan maszyny odczytany w jednej rundzie: profil, audyt i plan cofnięcia.
/// </summary>
public sealed partial record MachineState;
