namespace EvraFen.App.ViewModels;

/// Um item do menu de navegação.
public sealed record NavItem(string Key, string Label, string Icon, IPage Page);
