namespace EvraFen.App.ViewModels;

/// <summary>Badge short rendu comme une etiquette coloree.</summary>
public sealed partial record Badge;
