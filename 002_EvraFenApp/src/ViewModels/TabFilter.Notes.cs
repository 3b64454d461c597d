using EvraFen.App.Mvvm;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Une tab d’un jeu de filtres mutuellement exclusifs : cocher l’une décoche les autres.
/// *Key* identifie la tab, ou « » pour *All*.
/// </summary>
public sealed partial class TabFilter : ObservableObject
{
}
