namespace EvraFen.App.ViewModels;

/// Um item do menu de navegação.
public sealed partial record NavItem;
