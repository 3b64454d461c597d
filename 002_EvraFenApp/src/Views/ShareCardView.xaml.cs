/*
 * Shows a card with bundled artwork. It can also render a new instance, bound to a card model,
 * into a frozen bitmap without putting it in any window.
 */
using EvraFen.App.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EvraFen.App.Views;

public partial class ShareCardView : UserControl
{
    public ShareCardView()
    {
        InitializeComponent();
        var art = new BitmapImage();
        art.BeginInit();
        art.UriSource = new System.Uri("pack://application:,,,/EvraFen;component/Assets/welcome.jpg");
        // OnLoad decodes the whole image during EndInit, and Freeze makes it read-only and
        // shareable across threads.
        art.CacheOption = BitmapCacheOption.OnLoad;
        art.EndInit();
        art.Freeze();
        Art.Source = art;
    }

    // The card, laid out at its own size and rasterised.
    public static BitmapSource Render(ShareCardModel card)
    {
        var view = new ShareCardView { DataContext = card };
        var size = new Size(view.Width, view.Height);
        // Layout is run by hand because the view is never hosted, so no layout pass would
        // otherwise size it.
        view.Measure(size);
        view.Arrange(new Rect(size));
        view.UpdateLayout();
        // At 96 DPI one device-independent unit is one pixel, so the bitmap matches the view's
        // size.
        var bitmap = new RenderTargetBitmap(
            (int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(view);
        bitmap.Freeze();
        return bitmap;
    }
}
