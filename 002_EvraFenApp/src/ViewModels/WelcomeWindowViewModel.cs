namespace EvraFen.App.ViewModels;

/// <summary>Las cifras de la presentación: tweaks, placebos y cuántos están activos en este PC.</summary>
public sealed record WelcomeFacts(int Tweaks, int Placebos, int? ActiveOnThisPc);

/// <summary>Una cifra con su rótulo.</summary>
public sealed record WelcomeStat(string Value, string Label);

/// <summary>Una tarjeta con icono, título y texto.</summary>
public sealed record WelcomePoint(string Icon, string Title, string Text);
