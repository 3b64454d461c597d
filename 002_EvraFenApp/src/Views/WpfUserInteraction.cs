/*
 * The desktop side of IUserInteraction: every question is one of the app's own dialog windows,
 * owned by the window given at construction, and every toast goes to the shell's toast stack.
 * Questions the engine asks from a worker thread are carried to the window's dispatcher. The
 * launch sequence reads the machine snapshot and the memory figures through the providers the
 * shell sets, so it shows what was true when the game started.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using EvraFen.App.Localization;
using EvraFen.App.Services;
using EvraFen.App.ViewModels;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;

namespace EvraFen.App.Views;

/// <summary>Dialogs, toasts and desktop actions for the view models.</summary>
public sealed class WpfUserInteraction : IUserInteraction
{
    private readonly Window _owner;

    public WpfUserInteraction(Window owner) => _owner = owner;

    /// <summary>The shell's toast stack; toasts are dropped while it is unset.</summary>
    public ToastCenter? Toasts { get; set; }

    /// <summary>The last loaded machine snapshot, read when a game is launched.</summary>
    public Func<MachineState?>? MachineStateProvider { get; set; }

    /// <summary>The memory figures, read when a game is launched.</summary>
    public Func<MemorySnapshot?>? MemoryProvider { get; set; }

    public void ShowMessage(string title, string message, Tone tone) => OnUi(() =>
        Dialog(new DialogWindow(title, message, [], UiText.Get("Dialog.Ok"), null, tone, destructive: false)));

    public void Notify(Toast toast) => OnUi(() => Toasts?.Show(toast));

    public bool Confirm(ConfirmRequest request) => OnUi(() => Dialog(new DialogWindow(
        request.Title, request.Message, request.Details, request.ConfirmLabel, UiText.Get("Dialog.Cancel"),
        request.Destructive ? Tone.Error : Tone.Warning, request.Destructive)));

    public bool ConfirmTimed(ConfirmRequest request, TimeSpan timeout) => OnUi(() => Dialog(new DialogWindow(
        request.Title, request.Message, request.Details, request.ConfirmLabel, UiText.Get("Dialog.Cancel"),
        request.Destructive ? Tone.Error : Tone.Warning, request.Destructive, timeout)));

    public bool ConfirmDisplay(ConfirmationRequest request) => OnUi(() => Dialog(new DialogWindow(
        UiText.Get("Display.ConfirmTitle"),
        UiText.Format("Display.ConfirmMessage", request.Target),
        [request.Before + " → " + request.After],
        UiText.Get("Display.Keep"), UiText.Get("Display.Undo"), Tone.Warning, destructive: false, request.Timeout)));

    public bool AskDrift(DriftQuestion question) => OnUi(() => Dialog(new DialogWindow(
        UiText.Get("Restore.DriftTitle"),
        UiText.Format("Restore.DriftMessage", question.TweakId, question.Target),
        [question.Original ?? "—", question.Applied ?? "—", question.Current ?? "—"],
        UiText.Get("Restore.DriftRestore"), UiText.Get("Restore.DriftKeep"), Tone.Warning, destructive: false)));

    public void OpenUri(string uri) => LinkOpener.Open(uri);

    public string? AskOpenPath(string filter)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter };
        return dialog.ShowDialog(_owner) == true ? dialog.FileName : null;
    }

    public string? AskSavePath(string fileName, string filter)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = fileName, Filter = filter };
        return dialog.ShowDialog(_owner) == true ? dialog.FileName : null;
    }

    public void CopyText(string text) => Clipboard.SetText(text);

    public bool ShowIdentity(IdentityViewModel model) => Dialog(new IdentityWindow(model));

    public UpgradeChoice ShowUpgrade(UpgradeViewModel model)
    {
        Dialog(new UpgradeWindow(model));
        return model.Choice;
    }

    /// <summary>The card is saved as a PNG in the user's pictures and put on the clipboard.</summary>
    public string? ShareCard(ShareCardModel card)
    {
        var image = ShareCardView.Render(card);
        Clipboard.SetImage(image);
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        if (folder.Length == 0)
            return null;
        var path = Path.Combine(folder, $"EvraFen-{DateTime.Now:yyyyMMdd-HHmmss}.png");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using (var file = File.Create(path))
            encoder.Save(file);
        return path;
    }

    public void LaunchGame(string name, GameLaunch launch, string? executable, string? imagePath, string? iconPath)
    {
        LinkOpener.Launch(launch);
        if (MachineStateProvider?.Invoke() is not { } state)
            return;
        var data = LaunchSequenceViewModel.BuildData(name, executable, imagePath, iconPath,
            state.Audit, state.SessionSettings, state.AgentRunning, state.Priority, MemoryProvider?.Invoke());
        new LaunchSequenceWindow(new LaunchSequenceViewModel(data)) { Owner = _owner }.Show();
    }

    private bool Dialog(Window dialog)
    {
        if (_owner.IsLoaded)
            dialog.Owner = _owner;
        return dialog.ShowDialog() == true;
    }

    private void OnUi(Action action) => _owner.Dispatcher.Invoke(action);

    private T OnUi<T>(Func<T> func) => _owner.Dispatcher.Invoke(func);
}
