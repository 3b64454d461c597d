/*
 * What the view models ask of the user and of the desktop: messages, confirmations, toasts, file
 * pickers, links, the clipboard and the app's own dialogs. The WPF shell implements it; the view
 * models only see this contract.
 */
using EvraFen.App.ViewModels;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;

namespace EvraFen.App.Services;

/// <summary>The user side of every screen.</summary>
public interface IUserInteraction
{
    /// <summary>Shows a message that only needs to be read.</summary>
    void ShowMessage(string title, string message, Tone tone);

    /// <summary>Shows a passing toast.</summary>
    void Notify(Toast toast);

    /// <summary>Asks before an action; true when the user accepts.</summary>
    bool Confirm(ConfirmRequest request);

    /// <summary>Asks before an action, declining by itself once the time runs out.</summary>
    bool ConfirmTimed(ConfirmRequest request, TimeSpan timeout);

    /// <summary>Asks whether a display change is kept; declines when the time runs out.</summary>
    bool ConfirmDisplay(ConfirmationRequest request);

    /// <summary>Asks whether a drifted setting is restored anyway.</summary>
    bool AskDrift(DriftQuestion question);

    /// <summary>Opens a validated link with its default program.</summary>
    void OpenUri(string uri);

    /// <summary>A file to open, or null when cancelled.</summary>
    string? AskOpenPath(string filter);

    /// <summary>A file to save to, or null when cancelled.</summary>
    string? AskSavePath(string fileName, string filter);

    /// <summary>Puts a text on the clipboard.</summary>
    void CopyText(string text);

    /// <summary>The publisher identity prompt; true once unlocked.</summary>
    bool ShowIdentity(IdentityViewModel model);

    /// <summary>The upgrade offer; the user's choice.</summary>
    UpgradeChoice ShowUpgrade(UpgradeViewModel model);

    /// <summary>Renders and saves the share card; the saved file, or null.</summary>
    string? ShareCard(ShareCardModel card);

    /// <summary>Launches a game and plays its launch sequence.</summary>
    void LaunchGame(string name, GameLaunch launch, string? executable, string? imagePath, string? iconPath);
}
