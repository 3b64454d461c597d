namespace EvraFen.App.ViewModels;

/// <summary>
/// Notification transitoire : elle confirme en un coin et s'efface.
/// </summary>
public sealed partial record Toast;
