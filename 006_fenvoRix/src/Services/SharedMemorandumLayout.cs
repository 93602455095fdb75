/*
 * Decodes image bytes into a frozen WPF bitmap and wraps it in a centred, top-aligned Image whose
 * size depends on the layout mode. The width percentage and maximum height are clamped first. The
 * target width is derived from the available width, and the pixel aspect ratio drives the
 * proportional modes.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
namespace FinansWpf.Services;
public static class SharedMemorandumLayout
{
    public static Image CreateImage(byte[] data,int nacin,int sirinaPct,int maxVisina,bool zadrziProporcije,double raspolozivaSirina)
    {
        var bmp=new BitmapImage();
        // OnLoad caching reads the whole stream during EndInit, so the MemoryStream can be
        // disposed right after. Freeze makes the bitmap read-only and usable from other threads.
        using(var ms=new MemoryStream(data)){bmp.BeginInit();bmp.CacheOption=BitmapCacheOption.OnLoad;bmp.StreamSource=ms;bmp.EndInit();bmp.Freeze();}
        sirinaPct=Math.Clamp(sirinaPct,30,100);maxVisina=Math.Clamp(maxVisina,30,500);
        // Example: 600 available at 50% gives 300, and the result never drops below 80.
        var targetWidth=Math.Max(80,raspolozivaSirina*sirinaPct/100.0);
        // When a pixel dimension is zero, a height-to-width ratio of 0.25 is assumed.
        var ratio=bmp.PixelWidth>0&&bmp.PixelHeight>0?(double)bmp.PixelHeight/bmp.PixelWidth:.25;
        var img=new Image{Source=bmp,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=System.Windows.VerticalAlignment.Top};
        switch(nacin)
        {
            // Fit unutar print visine, proporcionalno skaliranje.
            case 0:
            img.MaxWidth=targetWidth;img.MaxHeight=maxVisina;img.Stretch=System.Windows.Media.Stretch.Uniform;break;
            // Prisilna visina.
            case 2:
            img.Width=targetWidth;img.Height=maxVisina;img.Stretch=System.Windows.Media.Stretch.Fill;break;
            // Prisilna sirina. Proporcije mogu pratiti očekivanu visinu iz odnosa originalnih dimenzija.
            case 3:
            img.Width=targetWidth;
            if(zadrziProporcije)
            {
                var h=targetWidth*ratio;
                // Math.Max(ratio, .01) keeps the width division finite when the ratio is tiny.
                if(h>maxVisina){h=maxVisina;img.Width=maxVisina/Math.Max(ratio,.01);}
                img.Height=h;img.Stretch=System.Windows.Media.Stretch.Uniform;
            }
            else
            {
                img.Height=maxVisina;img.Stretch=System.Windows.Media.Stretch.Fill;
            }
            break;
            // Default (1): proporcionalno, ograničeno na visinu bloka.
            default:
            var visina=targetWidth*ratio;
            // Example: a 400 width at ratio 0.5 needs 200 height. With a maximum of 150, the
            // height becomes 150 and the width 300, so proportions stay intact.
            if(visina>maxVisina){visina=maxVisina;targetWidth=maxVisina/Math.Max(ratio,.01);}
            img.Width=targetWidth;img.Height=visina;img.Stretch=System.Windows.Media.Stretch.Uniform;break;
        }
        return img;
    }
}
