/*
 * Reads disk health from the engine on a worker thread and turns each disk into a row, sorting
 * disks of known media first and then by name. The None and NoCounters flags are raised after each
 * load, because they derive from the list and from whether a load has happened.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Model;

namespace EvraFen.App.ViewModels;

public sealed class DiskRowViewModel
{
    /// <summary>
    /// Every text is built once from the reading; a counter the disk does not expose shows a dash.
    /// A disk is hot from 60 °C.
    /// </summary>
    public DiskRowViewModel(DiskHealth disk)
    {
        Name = disk.Name;
        Detail = string.Join(" · ", new[] { UiText.Get($"Tools.Disks.Media.{disk.Media}"), disk.Bus,
            disk.SizeBytes == 0 ? null : DiskHealthToolViewModel.Capacity(disk.SizeBytes) }.Where(p => !string.IsNullOrEmpty(p)));
        Status = new StatusText(UiText.Get($"Tools.Disks.Health.{disk.Health}"), disk.Health switch
        {
            DiskHealthStatus.Healthy => Tone.Success,
            DiskHealthStatus.Warning => Tone.Warning,
            DiskHealthStatus.Unhealthy => Tone.Error,
            _ => Tone.Faint,
        });
        Temperature = disk.TemperatureC is { } t ? UiText.Format("Tools.Disks.Celsius", t) : "—";
        Hot = disk.TemperatureC >= 60;
        Wear = disk.WearPercent is { } w ? UiText.Format("Tools.Disks.Wear", w) : "—";
        PowerOn = disk.PowerOnHours is { } h ? UiText.Format("Tools.Disks.Hours", h) : "—";
        Errors = disk.ReadErrors is null && disk.WriteErrors is null
            ? "—"
            : ((disk.ReadErrors ?? 0) + (disk.WriteErrors ?? 0)).ToString(CultureInfo.CurrentCulture);
        HasCounters = disk.TemperatureC is not null || disk.WearPercent is not null || disk.PowerOnHours is not null
            || disk.ReadErrors is not null || disk.WriteErrors is not null;
    }

    public string Name { get; }
    public string Detail { get; }
    public StatusText Status { get; }
    public string Temperature { get; }
    public bool Hot { get; }
    public string Wear { get; }
    public string PowerOn { get; }
    public string Errors { get; }
    public bool HasCounters { get; }
}

public sealed class DiskHealthToolViewModel : ObservableObject
{
    private readonly AppEngine _engine;
    private bool _loaded;

    public ObservableCollection<DiskRowViewModel> Disks { get; } = new();

    public DiskHealthToolViewModel(AppEngine engine)
    {
        _engine = engine;
        RefreshCommand = new AsyncCommand(LoadAsync);
    }

    /// <summary>
    /// Stays false before the first load, so an empty list is not reported as having no disks.
    /// </summary>
    public bool None => _loaded && Disks.Count == 0;

    /// <summary>
    /// True only when at least one disk is listed and none of them has counters.
    /// </summary>
    public bool NoCounters => Disks.Count > 0 && Disks.All(d => !d.HasCounters);

    public AsyncCommand RefreshCommand { get; }

    /// <summary>
    /// Uses decimal units. For example, 500,107,862,016 bytes shows as 500 GB, and
    /// 2,000,398,934,016 bytes reaches the terabyte branch as 2.0 TB.
    /// </summary>
    public static string Capacity(ulong bytes) => bytes < 1_000_000_000_000
        ? UiText.Format("Tools.Disks.Gb", (bytes / 1e9).ToString("0", CultureInfo.CurrentCulture))
        : UiText.Format("Tools.Disks.Tb", (bytes / 1e12).ToString("0.0", CultureInfo.CurrentCulture));

    public async Task LoadAsync()
    {
        // The read runs off the calling thread, and the collection is changed only after the
        // await.
        var all = await Task.Run(_engine.ReadDiskHealth);
        Disks.Clear();
        // Ordering by the Unknown test puts disks of known media first, because false sorts before
        // true.
        foreach (var disk in all.OrderBy(d => d.Media == DiskMediaKind.Unknown).ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            Disks.Add(new DiskRowViewModel(disk));
        }
        _loaded = true;
        Raise(nameof(None));
        Raise(nameof(NoCounters));
    }
}
