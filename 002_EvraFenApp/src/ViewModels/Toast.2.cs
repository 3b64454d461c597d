using EvraFen.Core.Engine;

namespace EvraFen.App.ViewModels;

/// <summary>Un toast : simple donnée, la présentation se choisit au montage.</summary>
public sealed record Toast(string Title, string Message, Tone Tone, string Glyph = "✓");
