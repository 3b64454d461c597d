using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvraFen.App.Views;

/// <summary>
/// The strongest affordance in the game list: the border answers the pointer, so the mouse arriving over a card
/// reads as the card picking the mouse up.
/// </summary>
public static partial class CardHover
{
}
