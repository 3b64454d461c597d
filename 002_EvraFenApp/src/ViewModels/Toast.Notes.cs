using EvraFen.Core.Engine;

namespace EvraFen.App.ViewModels;

/// <summary>Un toast : simple donnée, la présentation se choisit au montage.</summary>
public sealed partial record Toast;
