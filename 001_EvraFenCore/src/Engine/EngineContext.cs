using System.Security.Cryptography;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Journaling;
using EvraFen.Core.Model;
using EvraFen.Core.Primitives;

namespace EvraFen.Core.Engine;

/// <summary>
/// Toate dependențele motorului — punctul unde un test le înlocuiește pe toate deodată.
/// Construit o dată la pornire (host), dat fiecărui serviciu ca singleton.
/// </summary>
public sealed class EngineContext
{
    /// <summary>Numărul build-ului; implicit "0.0.0".</summary>
    public string AppVersion { get; init; } = "0.0.0";

    /// <summary>Cât așteaptă engine lock-ul înainte să spună „instanță deja activă".</summary>
    public TimeSpan LockTimeout { get; init; } = TimeSpan.FromSeconds(10);

    public required SystemServices Services { get; init; }
    public required Journal Journal { get; init; }
    public required IEngineLock Lock { get; init; }
    public required IWritePolicy WritePolicy { get; init; }
    public required IElevation Elevation { get; init; }
    public required ITweakLookup Catalog { get; init; }
    public required OsInfo Os { get; init; }

    /// <summary>Ceasul motorului. Default: timpul real; testele injectează unul fix.</summary>
    public IClock Clock { get; init; } = SystemClock.Instance;

    /// <summary>Confirmarea de după apply (opțională, null în teste).</summary>
    public IApplyConfirmation? Confirmation { get; init; }

    /// <summary>Steagul de test hardware, transmis politicii de scriere odată cu lista de tweak-uri.</summary>
    public bool HardwareTest { get; set; }
    /// <summary>
    /// Built on first use from Services and reused afterwards.
    /// </summary>
    internal PrimitiveFactory Primitives => _primitives ??= new PrimitiveFactory(Services);
    private PrimitiveFactory? _primitives;

    /// <summary>Starea declarată, recompusă la cerere (nu se cache-uiește).</summary>
    public (JournalLoadResult Load, JournalState State) ReadJournal()
    {
        // Loaded and replayed on every call, so each caller sees the journal as currently stored,
        // at the cost of a full replay each time.
        var load = Journal.Load();
        return (load, JournalState.Replay(load.Entries));
    }

    /// <summary>Poarta de scriere: elevare + politica de scriere pentru tweak-urile date.</summary>
    internal void EnsureCanWrite(IEnumerable<string> tweakIds)
    {
        // Elevation is checked first, so a non-elevated process gets NotElevatedException without
        // the policy being consulted.
        if (!Elevation.IsElevated) throw new NotElevatedException();
        // Duplicates are removed with ordinal, case-sensitive comparison, so ids differing only by
        // case both reach the policy.
        WriteDecision decision = WritePolicy.Evaluate(new WriteScope([.. tweakIds.Distinct(StringComparer.Ordinal)],
            HardwareTest));
        if (!decision.Allowed) throw new WriteNotAllowedException(decision);
    }

    /// <summary>Identificator nou de instanță/acțiune (prefix, '-' și 8 hex).</summary>
    internal static string NewId(char prefix) => $"{prefix}-{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4))}";
}
