/*
 * Shared display records: radar axes that show a dash for unmeasured values, badges and status
 * texts paired with a Tone, before/after action lines whose target and note pass through
 * TargetLabel.Mask, and report lines that group a tweak's outcome with its actions.
 */
using EvraFen.Core;
using EvraFen.Hardware;

namespace EvraFen.App.ViewModels;

/// Les axes du radar, sans valeur inventee.
/// La valeur reste <c>null</c> quand la mesure n'a pas ete faite (Unknown plutot
/// que zero silencieux) : l'etiquette affiche «—».
public sealed partial record RadarAxis(string Label, int? Value)
{
    /// <summary>
    /// Formatted with the current culture; a null value shows the dash instead of 0.
    /// </summary>
    public string ValueText => Value?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "—";
}

/// Badge : texte et ton.
public sealed partial record Badge(string Text, Tone Tone = Tone.Neutral);

/// Statut d'une ligne : toujours un texte associe a l'etat (dont Neutral/eteint) — un etat se
/// nomme, jamais seulement une couleur.
public sealed partial record StatusText(string Text, Tone Tone);

/// Paire «dans Windows → apres FENLELIN» d'une modification appliquee.
public sealed partial record ActionLine(string Target, string Before, string After, string? Note = null, Tone Tone = Tone.Neutral)
{
    /// <summary>
    /// The initializer reads the positional parameter, so the stored Target is Mask's result;
    /// setting Target later through `with` skips Mask.
    /// </summary>
    public string Target { get; init; } = TargetLabel.Mask(Target);
    /// <summary>
    /// A null note stays null without calling Mask.
    /// </summary>
    public string? Note { get; init; } = Note is null ? null : TargetLabel.Mask(Note);
}

/// Une ligne du rapport (outcome, actions typees, activation, error).
public sealed partial record ReportLine(
    string TweakId,
    string Name,
    StatusText Outcome,
    IReadOnlyList<ActionLine> Actions,
    string? Activation,
    string? Error);
