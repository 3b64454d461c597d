namespace EvraFen.App.Services;

/// <summary>Everything a destructive-switch card needs, decided before the confirm is posted, so the message can never
/// drift from the step it describes.</summary>
public sealed record ConfirmRequest(string Title, string Message, IReadOnlyList<string> Details,
    string ConfirmLabel, bool Destructive = false);
