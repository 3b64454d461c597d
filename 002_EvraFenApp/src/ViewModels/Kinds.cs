/*
 * Small choice sets named by the screens: the kind of a palette entry, the tone of a line in the
 * keygen's terminal trace, and the answer to the upgrade offer.
 */
namespace EvraFen.App.ViewModels;

/// <summary>What a command palette entry leads to.</summary>
public enum PaletteKind
{
    Page,
    Action,
    Tweak,
}

/// <summary>The colour of a line in the keygen's terminal trace.</summary>
public enum TerminalTone
{
    Header,
    Step,
    Ok,
    Error,
}

/// <summary>The answer to the upgrade offer; Later until a command has run.</summary>
public enum UpgradeChoice
{
    Later,
    Buy,
    HaveKey,
}
