/*
 * Renders a FlowDocument page by page into frozen bitmaps and shows them as zoomable page images,
 * with fit-to-width, fit-to-page and manual zoom. The constructor fixes the page geometry, and
 * Loaded renders once and then fits. Zoom changes only rebuild the Image controls from _pageImages
 * and never repaginate. Printing temporarily reflows the same document to the printer's printable
 * area and then restores the preview geometry.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace talriNix.Views;

public partial class PrintPreviewWindow : Window
{
    private readonly FlowDocument _document;
    private readonly string _description;
    private readonly List<BitmapSource> _pageImages = new();

    // Internal A4 geometry.
    private const double A4Width = 793.7;
    private const double A4Height = 1122.5;
    /// <summary>
    /// Bitmaps are rendered at 1.75 times the page size, so zooming in up to about that factor
    /// stays sharp.
    /// </summary>
    private const double RenderScale = 1.75;

    private readonly double _pageWidth;
    private readonly double _pageHeight;
    private double _zoom = 1.0;
    private bool _automaticFit = true;
    private FitMode _fitMode = FitMode.Width;

    public PrintPreviewWindow(FlowDocument document, string description)
    {
        InitializeComponent();
        _document = document;
        _description = description;
        // A page size that is unset (NaN), infinite or 100 or less falls back to the A4 constants.
        _pageWidth = double.IsFinite(document.PageWidth) && document.PageWidth > 100 ? document.PageWidth : A4Width;
        _pageHeight = double.IsFinite(document.PageHeight) && document.PageHeight > 100 ? document.PageHeight : A4Height;
        txtOpis.Text = description;
        SetA4Preview();
    }

    private void SetA4Preview()
    {
        _document.PageWidth = _pageWidth;
        _document.PageHeight = _pageHeight;
        _document.PagePadding = new Thickness(45);
        // An infinite column width keeps the text in a single column across the page instead of
        // splitting it into columns.
        _document.ColumnWidth = double.PositiveInfinity;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        RenderPages();
        // The fit is deferred to Loaded priority so that previewScroll has a real size. Without
        // that, ApplyFit would see zero and return.
        Dispatcher.BeginInvoke(new Action(() => ApplyFit(FitMode.Width)), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void RenderPages()
    {
        _pageImages.Clear();
        pagesPanel.Children.Clear();

        var paginator = ((IDocumentPaginatorSource)_document).DocumentPaginator;
        paginator.PageSize = new Size(_pageWidth, _pageHeight);
        // Forces full pagination so that PageCount is final before the loop.
        paginator.ComputePageCount();

        for (int index = 0; index < paginator.PageCount; index++)
        {
            DocumentPage page = paginator.GetPage(index);
            // Missing pages are skipped, so _pageImages can hold fewer entries than PageCount.
            if (page == DocumentPage.Missing || page.Visual == null)
                continue;

            // For A4 this is ceil(793.7 × 1.75) = 1389 by ceil(1122.5 × 1.75) = 1965 pixels at 168
            // DPI.
            int width = Math.Max(1, (int)Math.Ceiling(_pageWidth * RenderScale));
            int height = Math.Max(1, (int)Math.Ceiling(_pageHeight * RenderScale));
            double dpi = 96.0 * RenderScale;
            var bitmap = new RenderTargetBitmap(width, height, dpi, dpi, PixelFormats.Pbgra32);
            bitmap.Render(page.Visual);
            // Frozen bitmaps are immutable and are reused by every later rebuild without rendering
            // again.
            bitmap.Freeze();
            _pageImages.Add(bitmap);
        }

        RebuildPageViews();
    }

    private void RebuildPageViews()
    {
        pagesPanel.Children.Clear();
        foreach (BitmapSource bitmap in _pageImages)
        {
            var image = new Image
            {
                Source = bitmap,
                Width = _pageWidth * _zoom,
                Height = _pageHeight * _zoom,
                Stretch = Stretch.Fill,
                SnapsToDevicePixels = true
            };

            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            var border = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(180, 188, 200)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(8, 8, 8, 18),
                Child = image,
                HorizontalAlignment = HorizontalAlignment.Center,
                Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 2, Opacity = 0.22 }
            };

            pagesPanel.Children.Add(border);
        }

        txtZoom.Text = $"{_zoom * 100:0}%";
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Once the user has zoomed manually, resizing no longer refits.
        if (!_automaticFit || !IsLoaded || _pageImages.Count == 0)
            return;
        // Background priority lets layout settle so that ActualWidth reflects the new size.
        Dispatcher.BeginInvoke(new Action(() => ApplyFit(_fitMode)), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void ApplyFit(FitMode mode)
    {
        if (previewScroll.ActualWidth <= 0 || previewScroll.ActualHeight <= 0)
            return;

        // Fixed allowances are subtracted from the viewport, with a floor of 300 so small windows
        // still give a usable zoom.
        double availableWidth = Math.Max(300, previewScroll.ActualWidth - 75);
        double availableHeight = Math.Max(300, previewScroll.ActualHeight - 65);
        double widthFit = availableWidth / _pageWidth;
        double pageFit = Math.Min(widthFit, availableHeight / _pageHeight);
        // Page fit takes the smaller of the width and height ratios and is capped at 2.5. Width
        // fit is capped at 3.5, and both have a floor of 0.35.
        _zoom = Math.Clamp(mode == FitMode.Page ? pageFit : widthFit, 0.35, mode == FitMode.Page ? 2.5 : 3.5);
        // Rounds to 0.05 steps. A 1000-wide viewport gives 925 / 793.7 ≈ 1.1654, then 23.31 rounds
        // to 23, so the zoom is 1.15.
        _zoom = Math.Round(_zoom * 20) / 20.0;
        _fitMode = mode;
        // Choosing a fit mode turns automatic refitting back on after any manual zoom.
        _automaticFit = true;
        RebuildPageViews();
        previewScroll.ScrollToTop();
        previewScroll.ScrollToHorizontalOffset(0);
    }

    private void SetManualZoom(double zoom)
    {
        _automaticFit = false;
        _fitMode = FitMode.Manual;
        // The manual range is wider than the fit range. Zooming out from 0.35 gives 0.10, which
        // clamps to 0.25.
        _zoom = Math.Clamp(zoom, 0.25, 5.0);
        RebuildPageViews();
    }

    private void FitPage_Click(object sender, RoutedEventArgs e) => ApplyFit(FitMode.Page);
    private void FitWidth_Click(object sender, RoutedEventArgs e) => ApplyFit(FitMode.Width);
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => SetManualZoom(_zoom + 0.25);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => SetManualZoom(_zoom - 0.25);

    private void Window_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Only Ctrl+wheel zooms. Plain wheel input goes on to the scroll viewer.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
            return;
        SetManualZoom(_zoom + (e.Delta > 0 ? 0.25 : -0.25));
        // Marking the event handled stops the scroll viewer from also scrolling.
        e.Handled = true;
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.PrintTicket != null)
            dialog.PrintTicket.PageOrientation = _pageWidth > _pageHeight
                ? System.Printing.PageOrientation.Landscape
                : System.Printing.PageOrientation.Portrait;

        if (dialog.ShowDialog() != true)
            return;

        double oldWidth = _document.PageWidth;
        double oldHeight = _document.PageHeight;
        double oldColumnWidth = _document.ColumnWidth;
        Thickness oldPadding = _document.PagePadding;
        try
        {
            _document.PageHeight = dialog.PrintableAreaHeight;
            _document.PageWidth = dialog.PrintableAreaWidth;
            // Column width matches the printable width, so printed text stays in one column.
            _document.ColumnWidth = dialog.PrintableAreaWidth;
            dialog.PrintDocument(((IDocumentPaginatorSource)_document).DocumentPaginator, _description);
        }
        finally
        {
            // Restoring in finally keeps the preview geometry intact even if printing throws. The
            // preview bitmaps themselves are not re-rendered.
            _document.PageWidth = oldWidth;
            _document.PageHeight = oldHeight;
            _document.ColumnWidth = oldColumnWidth;
            _document.PagePadding = oldPadding;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Manual marks a zoom set by the user, as opposed to one of the two fit modes.
    /// </summary>
    private enum FitMode
    {
        Width,
        Page,
        Manual
    }
}
