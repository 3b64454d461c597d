namespace EvraFen.Core.Model;

/// <summary>How a setting takes effect after the change.</summary>
public enum Activation
{
    /// <summary>
    /// Values run from least to most disruptive, ending with a full reboot.
    /// </summary>
    Immediate,
    /// <summary>The network driver must restart — the connection briefly drops.</summary>
    AdapterRestart,
    /// <summary>The shell must restart.</summary>
    ExplorerRestart,
    /// <summary>Takes effect at the user's next sign-in.</summary>
    Logoff,
    Reboot,
}

/// <summary>The detection signal classes, in order of strength.</summary>
public enum Evidence
{
    /// <summary>
    /// Listed strongest first, as the summary says. Reordering changes any comparison that uses the
    /// order.
    /// </summary>
    Measured,
    Documented,
    Community,
}

public enum FormFactor
{
    Desktop,
    Laptop,
}

public enum DiskMediaKind
{
    /// <summary>
    /// Unknown must not be treated as either kind of disk; checks that need an HDD or SSD match Hdd
    /// or Ssd exactly.
    /// </summary>
    Unknown,
    Hdd,
    Ssd,
}

public enum CpuClass
{
    AmdX3dAsymmetric,
    AmdX3dSymmetric,
    AmdX3dSingleCcd,
    AmdStandard,
    IntelHybrid,
    IntelStandard,
    Other,
}

public enum DebloatLevel
{
    Light,
    Recommended,
    Full,
}

public enum DetoxSeverity
{
    Security,
    Harmful,
    Contextual,
    Useless,
}

/// <summary>
/// One measurement a benchmark fact is sampled from.
/// </summary>
public enum BenchMeasure
{
    Dpc,
    Frames,
    Network,
    Boot,
    Idle,
}

public enum DeviceKind
{
    /// <summary>
    /// Selects the PCI device class that IDeviceManager.Devices lists.
    /// </summary>
    Display,
    UsbXhci,
    Network,
}
