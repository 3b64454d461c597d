/*
 * Holds the display data for reseller choices and note rows. `ResellerOption` renders as its name
 * wherever a control falls back to `ToString`. `NoteRowViewModel` is a fixed snapshot of one note
 * with precomputed labels, tones and flags. Its four commands hand the row back to the owning
 * notes view model, which does the pin, resolve, edit and delete work, so changing a note means
 * building a new row.
 */
using System.Windows;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Licensing;
using EvraFen.Core.Model;
using EvraFen.Texts;
using Microsoft.Win32;

namespace EvraFen.App.ViewModels;

/// <summary>A reseller choice; shows its name.</summary>
public sealed record ResellerOption(string KeyId, string Name)
{
    /// <summary>
    /// List controls without a template call `ToString`, so the name is what they show.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>One displayed note row.</summary>
public sealed class NoteRowViewModel
{
    public NoteRowViewModel(
        KeygenNotesViewModel owner,
        KeygenNote note,
        string id,
        NoteKind kind,
        string kindLabel,
        Tone kindTone,
        string text,
        string date,
        string? reseller,
        bool isPinned,
        bool isError,
        bool isResolved,
        bool isStale,
        string state,
        Tone stateTone,
        string pinLabel,
        string resolveLabel)
    {
        // Every value is set once here; the row never changes afterwards.
        Note = note;
        Id = id;
        Kind = kind;
        KindLabel = kindLabel;
        KindTone = kindTone;
        Text = text;
        Date = date;
        Reseller = reseller;
        IsPinned = isPinned;
        IsError = isError;
        IsResolved = isResolved;
        IsStale = isStale;
        State = state;
        StateTone = stateTone;
        PinLabel = pinLabel;
        ResolveLabel = resolveLabel;
        // Each command captures this row, so the owner receives the exact instance that was
        // clicked; the row also keeps the owner alive.
        PinCommand = new(() => owner.TogglePin(this));
        ResolveCommand = new(() => owner.ToggleResolved(this));
        EditCommand = new(() => owner.BeginEdit(this));
        DeleteCommand = new(() => owner.Delete(this));
    }

    /// <summary>
    /// The row as the notes page shows it: labels and tones follow from the note itself, and an
    /// error still open past the notebook's limit at <paramref name="now"/> reads as stale.
    /// </summary>
    public NoteRowViewModel(KeygenNote note, string? reseller, DateTimeOffset now, KeygenNotesViewModel owner)
        : this(owner, note, note.Id, note.Kind, UiText.Get($"Keygen.NoteKind.{note.Kind}"),
            note.Kind == NoteKind.Error ? Tone.Error : Tone.Info, note.Text,
            note.UpdatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture),
            reseller, note.Pinned, note.Kind == NoteKind.Error, note.ResolvedAt is not null,
            KeygenNotebook.StaleErrors([note], now).Count > 0,
            UiText.Get(note.ResolvedAt is not null ? "Keygen.Notes.Resolved" : "Keygen.Notes.Open"),
            note.ResolvedAt is not null ? Tone.Success : note.IsOpenError ? Tone.Warning : Tone.Faint,
            UiText.Get(note.Pinned ? "Keygen.Notes.Unpin" : "Keygen.Notes.Pin"),
            UiText.Get(note.ResolvedAt is not null ? "Keygen.Notes.Reopen" : "Keygen.Notes.Resolve"))
    {
    }

    /// <summary>
    /// The source note travels with the row so the owner can act on it without looking it up by id.
    /// </summary>
    public KeygenNote Note { get; }

    public string Id { get; }

    public NoteKind Kind { get; }

    public string KindLabel { get; }

    public Tone KindTone { get; }

    public string Text { get; }

    public string Date { get; }

    public string? Reseller { get; }

    public bool IsPinned { get; }

    public bool IsError { get; }

    public bool IsResolved { get; }

    public bool IsStale { get; }

    public string State { get; }

    public Tone StateTone { get; }

    public string PinLabel { get; }

    public string ResolveLabel { get; }

    public RelayCommand PinCommand { get; }
    public RelayCommand ResolveCommand { get; }
    public RelayCommand EditCommand { get; }
    public RelayCommand DeleteCommand { get; }
}
