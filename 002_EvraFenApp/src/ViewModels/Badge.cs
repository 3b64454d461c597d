namespace EvraFen.App.ViewModels;

/// <summary>Badge short rendu comme une etiquette coloree.</summary>
public sealed record Badge(string Text, Tone Tone = Tone.Neutral);
