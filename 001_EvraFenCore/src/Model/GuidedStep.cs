namespace EvraFen.Core.Model;

/// <summary>
/// A step the user does by hand: the page to open and what to do there. Detector, when set,
/// names the check that tells whether the step is already done.
/// </summary>
public sealed record GuidedStep(string Uri, string Steps, string? Detector);
