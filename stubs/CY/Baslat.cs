// Stand-in for the CY platform's start (namespace CY.Arayuz): the sector base class, its brand,
// screen scenarios, and Baslat, which opens the database, loads the schema, runs the sector's
// registrations and then shows the main window.
using System.IO;
using CY.Veri;

namespace CY.Arayuz;

public class Marka
{
    public string Ad { get; set; } = "";
    public string AsciiAd { get; set; } = "";
    public string UrunKodu { get; set; } = "";
    public string Sektor { get; set; } = "";
    public string Slogan { get; set; } = "";
    public string Renk { get; set; } = "#1f2937";
    public string Ikon { get; set; } = "";
    public string Surum { get; set; } = "";
    /// <summary>The sector's main points as "ikon|metin" lines: an icon and a short text each.</summary>
    public string[] GirisMaddeleri { get; set; } = Array.Empty<string>();
}

/// <summary>A screen the sector offers as a worked example: target "s:&lt;page&gt;" or "r:&lt;report&gt;" with its parameters.</summary>
public record EkranSenaryosu(string Ad, string Hedef, object Parametreler);

public abstract class ArayuzSektoru
{
    public abstract Marka Marka { get; }
    public virtual string GirisBasligi => "";
    public virtual string SektorSatiri => "";
    public virtual string FirmaEtiketi => "Firma";
    public virtual string FirmaOrnegi => "";
    public virtual string DemoFirmaAdi => "";
    public virtual void Davranislar(Davranis d) { }
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => Enumerable.Empty<EkranSenaryosu>();
}

public static class Baslat
{
    /// <summary>
    /// Everything before the window: the database (path from the arguments, else the user's
    /// application-data folder named after the brand), the schema shipped with the sector as an
    /// embedded "*.sema.json" resource, and the sector's registrations.
    /// </summary>
    public static Uygulama Hazirla(ArayuzSektoru sektor, string[] args)
    {
        var yol = args?.FirstOrDefault(a => !a.StartsWith('-'))
                  ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), sektor.Marka.AsciiAd, sektor.Marka.AsciiAd + ".db");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(yol))!);
        var derleme = sektor.GetType().Assembly;
        var kaynak = derleme.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".sema.json", StringComparison.Ordinal))
                     ?? throw new InvalidOperationException(sektor.Marka.Ad + ": şema kaynağı (*.sema.json) bulunamadı.");
        Sema sema;
        using (var akis = derleme.GetManifestResourceStream(kaynak)!)
            sema = Sema.Oku(akis);
        var d = new Davranis();
        sektor.Davranislar(d);
        return new Uygulama(yol, sema, d);
    }

    /// <summary>Prepares the program, then shows the main window until it is closed.</summary>
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        var app = Hazirla(sektor, args);
        var wpfUygulamasi = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose };
        // An error no screen caught becomes a message instead of closing the program.
        wpfUygulamasi.DispatcherUnhandledException += (_, e) =>
        {
            app.Bildir("hata", e.Exception.Message);
            e.Handled = true;
        };
        wpfUygulamasi.Run(new AnaPencere(sektor, app));
        app.Dispose();
        return 0;
    }
}
