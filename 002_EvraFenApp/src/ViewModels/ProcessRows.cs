/*
 * View models for the process and startup rows. A process row wraps one process group snapshot and
 * the machine's total memory. From them it derives display text, CPU and memory bar shares,
 * badges, and an end command that hands the row to a callback. `Update` swaps in a newer snapshot,
 * raises every derived property and refreshes the command only when the ability to end changes. A
 * startup row keeps a pending on/off choice beside the item's actual state and derives a status
 * label from where the item lives and who disabled it.
 */
using System.Globalization;

using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;

namespace EvraFen.App.ViewModels;

public sealed class ProcessRowViewModel : ObservableObject
{
    private readonly Action? _pickedChanged;
    private ProcessGroup _group;
    private ulong _totalMemory;
    /// <summary>
    /// New rows start picked; changes report through the optional callback.
    /// </summary>
    private bool _isPicked = true;

    public ProcessRowViewModel(ProcessGroup group, ulong totalMemory, Func<ProcessRowViewModel, Task> end, Action? pickedChanged = null)
    {
        this._pickedChanged = pickedChanged;
        this._group = group;
        this._totalMemory = totalMemory;
        // The command passes this row to `end`, and its can-execute check reads `CanEnd` from the
        // current group.
        this.EndCommand = new AsyncCommand(() => end(this), () => this.CanEnd);
    }

    public bool IsPicked
    {
        get => this._isPicked;
        set { if (this.Set(ref this._isPicked, value)) this._pickedChanged?.Invoke(); }
    }

    public string Name => this._group.Name;
    /// <summary>
    /// The ".exe" suffix is removed in any letter case: "Game.EXE" shows as "Game".
    /// </summary>
    public string DisplayName => this.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
        ? this.Name[..^".exe".Length]
        : this.Name;
    public ProcessGroup Group => _group;
    /// <summary>
    /// A single instance shows no count.
    /// </summary>
    public string CountText => this._group.Instances.Count > 1 ? UiText.Format("Processes.Count", this._group.Instances.Count) : string.Empty;
    public double CpuPercent => this._group.CpuPercent;
    /// <summary>
    /// Values below 0.05 show as "0 %". Below 10 one decimal is kept, so 3.46 becomes "3.5". From
    /// 10 up the value is rounded to a whole number, so 42.7 becomes "43". Culture decides the
    /// decimal mark.
    /// </summary>
    public string CpuText => this._group.CpuPercent < 0.05 ? "0 %" : UiText.Format("Processes.Percent", this._group.CpuPercent.ToString(this._group.CpuPercent < 10 ? "0.0" : "0", CultureInfo.CurrentCulture));
    /// <summary>
    /// Values above 100 % are capped, so 150 gives a full bar of 1.
    /// </summary>
    public double CpuShare => Math.Clamp(this._group.CpuPercent / 100.0, 0, 1);
    public ulong MemoryBytes => this._group.MemoryBytes;
    public string MemoryText => ProcessesViewModel.Size(this._group.MemoryBytes);
    /// <summary>
    /// A total of zero gives 0 instead of dividing by zero. For example, 2 GiB used out of 8 GiB
    /// gives 0.25.
    /// </summary>
    public double MemoryShare => this._totalMemory == 0 ? 0 : Math.Clamp(this._group.MemoryBytes / (double)this._totalMemory, 0, 1);
    public bool Heavy => this._group.Heavy;
    public bool CanEnd => this._group.CanEnd;

    public string? BadgeText => this._group.Kind switch
    {
        ProcessKind.Game => UiText.Get("Processes.Kind.Game"),
        ProcessKind.AntiCheat => UiText.Get("Processes.Kind.AntiCheat"),
        ProcessKind.Windows => UiText.Get("Processes.Kind.Windows"),
        ProcessKind.Galroza => UiText.Get("Processes.Kind.Galroza"),
        _ => this._group.Heavy ? UiText.Get("Processes.Kind.Heavy") : null,
    };

    public Tone BadgeTone => this._group.Kind switch
    {
        ProcessKind.Game or ProcessKind.Galroza => Tone.Accent,
        ProcessKind.AntiCheat => Tone.Warning,
        ProcessKind.Windows => Tone.Faint,
        _ => Tone.Warning,
    };

    public string? RefusalText => this._group.CanEnd ? null : UiText.Get($"Processes.Refusal.{this._group.Refusal}");
    public AsyncCommand EndCommand { get; }

    public void Update(ProcessGroup group, ulong totalMemory)
    {
        // `CanEnd` is read before the swap so the old and new values can be compared.
        var canEnd = this.CanEnd;
        this._group = group;
        this._totalMemory = totalMemory;
        // `Name`, `DisplayName` and `IsPicked` are not raised and keep what the view already
        // shows.
        foreach (var name in new[]
        {
            nameof(this.Group), nameof(this.CountText), nameof(this.CpuPercent), nameof(this.CpuText), nameof(this.CpuShare),
            nameof(this.MemoryBytes), nameof(this.MemoryText), nameof(this.MemoryShare), nameof(this.Heavy), nameof(this.CanEnd),
            nameof(this.BadgeText), nameof(this.BadgeTone), nameof(this.RefusalText)
        }) this.Raise(name);
        if (canEnd != this.CanEnd) this.EndCommand.Refresh();
    }
}

public sealed class StartupRowViewModel : ObservableObject
{
    private readonly Action _changed;
    private bool _startsWithWindows;

    public StartupRowViewModel(StartupItemInfo item, bool disabledByGalroza, Action changed)
    {
        this._changed = changed;
        this.Item = item;
        this.DisabledByGalroza = disabledByGalroza;
        // Fixed at creation. An item is switchable only if the manager allows it and it is either
        // enabled or was disabled by this tool. Items disabled by something else can't be switched
        // back on here.
        this.CanSwitch = StartupManager.CanSwitch(item) && (item.Enabled || disabledByGalroza);
        // The pending state starts equal to the real one, so `IsChanged` starts false.
        this._startsWithWindows = item.Enabled;
    }

    public StartupItemInfo Item { get; }
    public string Name => this.Item.Name;
    public string LocationText => UiText.Get($"Startup.{this.Item.Location}");
    public string Command => this.Item.Command ?? string.Empty;
    public bool DisabledByGalroza { get; }
    public bool CanSwitch { get; }

    public bool StartsWithWindows
    {
        get => this._startsWithWindows;
        // When `CanSwitch` is false, writes are dropped. A real change raises `IsChanged` and then
        // notifies the owner.
        set { if (this.CanSwitch && this.Set(ref this._startsWithWindows, value)) { this.Raise(nameof(this.IsChanged)); this._changed(); } }
    }

    public bool IsChanged => this._startsWithWindows != this.Item.Enabled;

    /// <summary>
    /// Checks run in order. Protected items, and unswitchable items in CurrentUser, LocalMachine or
    /// WindowsFolder, show "protected". Then startup-folder items, then items disabled by this
    /// tool, then enabled items. Whatever is left was disabled elsewhere.
    /// </summary>
    public StatusText Status => this.Item.Protected || (!StartupManager.CanSwitch(this.Item) && this.Item.Location is StartupLocation.UserRun or StartupLocation.MachineRun or StartupLocation.MachineRun32)
        ? new StatusText(UiText.Get("Processes.Startup.Protected"), Tone.Faint)
        : this.Item.Location is StartupLocation.UserStartupFolder or StartupLocation.CommonStartupFolder
            ? new StatusText(UiText.Get("Processes.Startup.Folder"), Tone.Faint)
            : this.DisabledByGalroza ? new StatusText(UiText.Get("Processes.Startup.DisabledByGalroza"), Tone.Accent)
            : this.Item.Enabled ? new StatusText(UiText.Get("Processes.Startup.Enabled"), Tone.Success)
            : new StatusText(UiText.Get("Processes.Startup.DisabledElsewhere"), Tone.Faint);
}
