/*
 * Shows the upgrade offer for the given model and plays an entrance when loaded. The offer fades
 * in while sliding 30 px sideways into place. After 160 ms the panel fades in while rising 36 px.
 * Any choice the model reports through Closed closes the window.
 */
using EvraFen.App.ViewModels;
using System;
using System.Windows;
using System.Windows.Media;

namespace EvraFen.App.Views;

// The upgrade window's introduction: the offer sentence, then the card
// rising from below.
public partial class UpgradeWindow : Window
{
    public UpgradeWindow(UpgradeViewModel model)
    {
        InitializeComponent();
        DataContext = model;
        // The model can end the window; its handler is dropped once the
        // window has closed.
        model.Closed += OnChoice;
        Closed += (_, _) => model.Closed -= OnChoice;
        Loaded += (_, _) => Intro();
    }

    /// <summary>
    /// The choice itself is ignored here; whatever it is, the window closes.
    /// </summary>
    private void OnChoice(UpgradeChoice choice) => Close();

    private void Intro()
    {
        Rise(Offer, OfferOffset, 0, 30, vertical: false);
        Rise(Panel, PanelOffset, 160, 36, vertical: true);
    }

    private static void Rise(UIElement element, TranslateTransform offset,
        int delayMs, double distance, bool vertical)
    {
        // Opacity and slide share this delay, so they start together, and the 580 ms slide ends
        // 100 ms after the 480 ms fade.
        var begin = TimeSpan.FromMilliseconds(delayMs);
        Motion.ForceAnimate(element, OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(480)) { BeginTime = begin });
        Motion.ForceAnimate(offset, vertical ? TranslateTransform.YProperty : TranslateTransform.XProperty,
            new System.Windows.Media.Animation.DoubleAnimation(distance, 0, TimeSpan.FromMilliseconds(580))
            {
                BeginTime = begin,
                EasingFunction = Motion.EaseOut,
            });
    }

}
