/*
 * Converts a WPF FlowDocument to PDF bytes. Each paginated page is rasterized at 300 DPI, encoded
 * as PNG, and stretched over a PdfSharp page of the same physical size. Export works only on an
 * STA thread, so CreateOnStaAsync starts a dedicated background STA thread that builds and exports
 * the document and returns the result or exception through a Task.
 */
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace talriNix.Shared.Invoices;

public static class InvoicePdf
{
    public static byte[] Export(FlowDocument document)
    {
        // WPF pagination and rendering need an STA thread, so the method fails here rather than
        // partway through.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            throw new InvalidOperationException("PDF prikaz se mora pripremiti na STA niti.");
        var paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
        // Paginates at the document's own page size, so the page count follows PageWidth and
        // PageHeight.
        paginator.PageSize = new Size(document.PageWidth, document.PageHeight);
        paginator.ComputePageCount();
        using var pdf = new PdfDocument();
        pdf.Info.Creator = "talriNix / fenvoRix";
        for (int i = 0; i < paginator.PageCount; i++)
        {
            var page = paginator.GetPage(i);
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // Painting white first gives transparent parts of the page a white background in
                // the PNG.
                dc.DrawRectangle(Brushes.White, null, new Rect(page.Size));
                dc.DrawRectangle(new VisualBrush(page.Visual) { Stretch = Stretch.Fill }, null, new Rect(page.Size));
            }
            // Pixel size is DIPs × 300/96, rounded up; an A4 width of 793.7 DIP gives 2481 px.
            var bmp = new RenderTargetBitmap(
                (int)Math.Ceiling(page.Size.Width * 300.0 / 96.0),
                (int)Math.Ceiling(page.Size.Height * 300.0 / 96.0), 300, 300, PixelFormats.Pbgra32);
            bmp.Render(visual);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using var imageStream = new MemoryStream();
            encoder.Save(imageStream);
            imageStream.Position = 0;
            PdfPage outPage = pdf.AddPage();
            // A DIP is 1/96 inch and a PDF point is 1/72 inch, so 793.7 DIP becomes 595.3 pt and
            // the page keeps its physical size.
            outPage.Width = XUnit.FromPoint(page.Size.Width * 72.0 / 96.0);
            outPage.Height = XUnit.FromPoint(page.Size.Height * 72.0 / 96.0);
            using var graphics = XGraphics.FromPdfPage(outPage);
            using var image = XImage.FromStream(imageStream);
            graphics.DrawImage(image, 0, 0, outPage.Width.Point, outPage.Height.Point);
            page.Dispose();
        }
        using var output = new MemoryStream();
        // false leaves the stream open; ToArray reads the whole buffer either way.
        pdf.Save(output, false);
        return output.ToArray();
    }

    // Poziv iz WPF-a nikad ne ide blokirajuce na UI nit; render je STA.
    public static Task<byte[]> CreateOnStaAsync(Func<FlowDocument> build)
    {
        // RunContinuationsAsynchronously stops awaiting code from running inline on the render
        // thread.
        var result = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // build() runs on the new thread, so the FlowDocument is created on the same thread that
        // renders it. Exceptions from either building or exporting fault the task, and
        // IsBackground means the thread does not keep the process alive.
        var thread = new Thread(() =>
        {
            try
            {
                result.SetResult(Export(build()));
            }
            catch (Exception ex)
            {
                result.SetException(ex);
            }
        })
        { IsBackground = true, Name = "talriNix PDF" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return result.Task;
    }
}
