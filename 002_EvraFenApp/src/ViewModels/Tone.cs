/*
 * The tone of a piece of text on screen: each state is named in words, and the tone only
 * colours it.
 */
namespace EvraFen.App.ViewModels;

/// <summary>How a text, badge or toast is coloured.</summary>
public enum Tone
{
    Neutral,
    Success,
    Warning,
    Error,
    Danger,
    Info,
    Faint,
    Accent,
}
