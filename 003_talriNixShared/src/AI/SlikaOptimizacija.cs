/*
 * Turns large images into smaller temporary JPEG files and leaves PDFs, small files and missing
 * files as they are. OptimizirajAkoTreba decodes the image once, then SnimiPokusaj encodes it with
 * each size and quality pair in turn. Only the smallest result is kept; BrisiTiho deletes the
 * others. The loop stops at the first result that is small enough, and any exception returns the
 * original path unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace talriNix.Shared.AI;

/// <summary>
/// Ulazi i izlazi su putanje datoteka.
/// </summary>
public static class SlikaOptimizacija{
    /// <summary>
    /// Pairs are tried in order, each smaller and of lower quality; for example, a 4000x3000 photo
    /// becomes 1800x1350 at quality 75 on the first try.
    /// </summary>
    private static readonly (int MaxStrana, int Kvalitet)[] Pokusaji={
        (1800,75),(1400,65),(1100,55),(900,45)};
    /// <summary>
    /// Files under 900,000 bytes are skipped, and a result of at most 1,500,000 bytes ends the
    /// loop.
    /// </summary>
    private const long CiljanaVelicina=1_500_000,PragZaPokusaj=900_000;

    public static string OptimizirajAkoTreba(string putanja){
        try{
            if(Path.GetExtension(putanja).ToLowerInvariant()==".pdf")return putanja;
            var info=new FileInfo(putanja);
            if(!info.Exists||info.Length<PragZaPokusaj)return putanja;
            var izvor=new BitmapImage();
            // OnLoad reads the whole image at EndInit, so later encoding does not depend on the
            // source file staying readable.
            izvor.BeginInit();izvor.CacheOption=BitmapCacheOption.OnLoad;
            izvor.UriSource=new Uri(putanja,UriKind.Absolute);izvor.EndInit();izvor.Freeze();
            string? naj=null;long najVel=long.MaxValue;
            foreach(var (maxStrana,kval) in Pokusaji){
                var izlaz=SnimiPokusaj(izvor,maxStrana,kval);
                var vel=new FileInfo(izlaz).Length;
                // A new result replaces the current best only if it is strictly smaller, so at
                // most one temporary file survives and that file is not deleted here.
                if(vel<najVel){if(naj!=null)BrisiTiho(naj);naj=izlaz;najVel=vel;}
                else BrisiTiho(izlaz);
                if(vel<=CiljanaVelicina)break;
            }
            return naj??putanja;
        }catch{return putanja;}
    }

    private static string SnimiPokusaj(BitmapSource izvor,int maxStrana,int kvalitet){
        var najveca=Math.Max(izvor.PixelWidth,izvor.PixelHeight);
        BitmapSource slika=izvor;
        // Images are only ever scaled down; a longest side of 1200 under a limit of 1400 is
        // re-encoded at full size.
        if(najveca>maxStrana){var mjera=(double)maxStrana/najveca;
            slika=new TransformedBitmap(izvor,new ScaleTransform(mjera,mjera));}
        var enc=new JpegBitmapEncoder{QualityLevel=kvalitet};
        enc.Frames.Add(BitmapFrame.Create(slika));
        // A GUID name keeps parallel calls from overwriting each other's files.
        var putanja=Path.Combine(Path.GetTempPath(),$"talrinix_ai_{Guid.NewGuid():N}.jpg");
        using var f=File.Create(putanja);enc.Save(f);return putanja;
    }

    private static void BrisiTiho(string putanja){try{File.Delete(putanja);}catch{}}

    public static System.Collections.Generic.List<string> OptimizirajListu(System.Collections.Generic.IEnumerable<string> putanje)=>
        putanje.Select(OptimizirajAkoTreba).ToList();
}
