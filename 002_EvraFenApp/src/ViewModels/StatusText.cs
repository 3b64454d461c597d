namespace EvraFen.App.ViewModels;

/// <summary>Texte d'etat/resultat, avec son ton.</summary>
public sealed partial record StatusText;
