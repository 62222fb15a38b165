// Stand-in for the CY platform's UI layer (namespace CY.Arayuz), the parts around the `Ui` factory:
// page content, navigation requests (forwarded to the main window), record-operation helpers,
// dialogs, and the file helpers (Excel/PDF export, CSV/Excel import, date parsing). DisaAktar,
// ExcelHizmeti and Alan use no WPF type, so they work without a window.
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>What a page returns: its body, a title and subtitle, and buttons for the page's action bar.</summary>
public class SayfaIcerigi
{
    public SayfaIcerigi(UIElement icerik, string? baslik = null)
    {
        Icerik = icerik;
        Baslik = baslik;
    }

    public UIElement Icerik { get; }
    public string Baslik { get; }
    public string AltBaslik { get; set; }
    public List<UIElement> Aksiyonlar { get; } = new();
}

/// <summary>What the main window does on a navigation request; parameters arrive as strings.</summary>
public interface IGezgin
{
    void Ac(string tablo, long id);
    void Liste(string tablo, Dictionary<string, string> filtre);
    void Rapor(string kod, Dictionary<string, string> parametreler);
    void Sayfa(string kod, Dictionary<string, string> parametreler);
    void Yazdir(string tablo, long id, string belgeKod);
    /// <summary>Opens the new-record form with the given field values; the new id, or null when cancelled.</summary>
    long? YeniKayit(string tablo, Dictionary<string, string> alanlar);
    /// <summary>Opens the edit form; true when saved.</summary>
    bool Duzenle(string tablo, long id);
}

/// <summary>Navigation from the screens; forwarded to <see cref="Hedef"/> (the main window), a no-op without it.</summary>
public static class Gezgin
{
    public static IGezgin Hedef { get; set; }

    public static void Ac(string tablo, long id) => Hedef?.Ac(tablo, id);
    public static void Liste(string tablo, object? filtre = null) => Hedef?.Liste(tablo, SayfaBaglami.Parametrele(filtre));
    public static void Rapor(string kod, object? p = null) => Hedef?.Rapor(kod, SayfaBaglami.Parametrele(p));
    public static void Sayfa(string kod, object? p = null) => Hedef?.Sayfa(kod, SayfaBaglami.Parametrele(p));
    public static void Yazdir(string tablo, long id, string belgeKod) => Hedef?.Yazdir(tablo, id, belgeKod);
    public static long? YeniKayit(string tablo, object? p = null) => Hedef?.YeniKayit(tablo, SayfaBaglami.Parametrele(p));
    public static bool Duzenle(string tablo, long id) => Hedef?.Duzenle(tablo, id) ?? false;
}

public static class KayitIslemleri
{
    /// <summary>A table's records changed (id when one record); open views refresh on it.</summary>
    public static event Action<string, long?> Degisti;

    /// <summary>Runs a record operation; a failure (a <see cref="Hata"/> or any other error) is shown and gives false.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try
        {
            islem();
            return true;
        }
        catch (Exception e)
        {
            app.Bildir("hata", e.Message);
            return false;
        }
    }

    public static void Duyur(string tablo, long? id = null) => Degisti?.Invoke(tablo, id);
}

public static class Ileti
{
    /// <summary>A yes/no question with the given button texts; true for <paramref name="evet"/>.</summary>
    public static bool Sor(string mesaj, string baslik, string evet, string hayir)
    {
        var pencere = new Window
        {
            Title = baslik, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        if (Application.Current?.MainWindow is { IsLoaded: true } sahip && sahip != pencere) pencere.Owner = sahip;
        else pencere.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        bool sonuc = false;
        var evetBtn = Ui.Buton(evet, "ana", null, () => { sonuc = true; pencere.Close(); });
        var hayirBtn = Ui.Buton(hayir, "ikincil", null, pencere.Close);
        evetBtn.IsDefault = true;
        hayirBtn.IsCancel = true;
        var butonlar = Ui.Yatay(8, evetBtn, hayirBtn);
        butonlar.HorizontalAlignment = HorizontalAlignment.Right;
        pencere.Content = new Border
        {
            Padding = new Thickness(20),
            Child = Ui.Dikey(18, new TextBlock { Text = mesaj, TextWrapping = TextWrapping.Wrap, MaxWidth = 440, FontSize = 13 }, butonlar),
        };
        pencere.ShowDialog();
        return sonuc;
    }

    /// <summary>An open-file dialog; <paramref name="filtre"/> as in "Ad (*.csv)|*.csv". Null when cancelled.</summary>
    public static string? DosyaSec(string filtre)
    {
        var d = new Microsoft.Win32.OpenFileDialog { Filter = filtre, CheckFileExists = true };
        return d.ShowDialog() == true ? d.FileName : null;
    }
}

/// <summary>Exports into the "disa-aktarim" folder next to the database; the path, or null when writing failed.</summary>
public static class DisaAktar
{
    public static string? Tablo(Uygulama app, string dosya, string sayfa, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar) =>
        Yaz(app, dosya, ".xlsx", yol =>
        {
            using var kitap = new XLWorkbook();
            var ws = kitap.Worksheets.Add(SayfaAdi(sayfa));
            var genislik = basliklar.Select(b => b.Length).ToList();
            for (int i = 0; i < basliklar.Count; i++) ws.Cell(1, i + 1).Value = basliklar[i];
            ws.Row(1).Style.Font.Bold = true;
            int r = 2;
            foreach (var satir in satirlar)
            {
                for (int i = 0; i < satir.Count; i++)
                {
                    ws.Cell(r, i + 1).Value = XLCellValue.FromObject(satir[i], CultureInfo.InvariantCulture);
                    if (i < genislik.Count) genislik[i] = Math.Max(genislik[i], Cevir.Metin(satir[i]).Length);
                }
                r++;
            }
            for (int i = 0; i < genislik.Count; i++) ws.Column(i + 1).Width = Math.Clamp(genislik[i] + 2, 8, 60);
            ws.SheetView.FreezeRows(1);
            kitap.SaveAs(yol);
        });

    public static string? Pdf(Uygulama app, BelgeYazici yazici, string dosya) =>
        Yaz(app, dosya, ".pdf", yol => File.WriteAllBytes(yol, yazici.PdfBaytlari()));

    private static string? Yaz(Uygulama app, string dosya, string uzanti, Action<string> yaz)
    {
        try
        {
            var klasor = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(app.VeritabaniYolu)) ?? ".", "disa-aktarim");
            Directory.CreateDirectory(klasor);
            var ad = Regex.Replace(dosya, "[\\\\/:*?\"<>|\\x00-\\x1F]", "_");
            var yol = Path.Combine(klasor, ad.EndsWith(uzanti, StringComparison.OrdinalIgnoreCase) ? ad : ad + uzanti);
            yaz(yol);
            app.Bildir("basari", "Dosya kaydedildi: " + yol);
            return yol;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            app.Bildir("hata", "Dosya yazılamadı: " + e.Message);
            return null;
        }
    }

    /// <summary>Excel sheet names: at most 31 characters, none of : \ / ? * [ ].</summary>
    private static string SayfaAdi(string ad)
    {
        ad = Regex.Replace(ad ?? "", @"[:\\/?*\[\]]", "_").Trim();
        return ad.Length == 0 ? "Sayfa1" : ad.Length > 31 ? ad[..31] : ad;
    }
}

/// <summary>Reads a table from a .csv or .xlsx file: the first row is the header.</summary>
public static class ExcelHizmeti
{
    public static (List<string> Basliklar, IEnumerable<IEnumerable<string>> Satirlar) DosyaOku(string yol)
    {
        var satirlar = (Path.GetExtension(yol).Equals(".xlsx", StringComparison.OrdinalIgnoreCase) ? XlsxOku(yol) : CsvOku(Metin(yol)))
            .Where(s => s.Any(h => h.Trim().Length > 0)).ToList();
        if (satirlar.Count == 0) throw new Hata("Dosya boş.");
        return (satirlar[0].Select(h => h.Trim()).ToList(), satirlar.Skip(1).ToList());
    }

    /// <summary>For comparing headers: trimmed, Turkish lower case, no diacritics (ı → i), single spaces.</summary>
    public static string Normallestir(string s)
    {
        var b = new StringBuilder();
        foreach (var c in (s ?? "").Trim().ToLower(Tr.Kultur).Replace('ı', 'i').Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                b.Append(c);
        return Regex.Replace(b.ToString(), @"\s+", " ");
    }

    /// <summary>UTF-8 (with or without BOM); otherwise the Turkish Windows code page.</summary>
    private static string Metin(string yol)
    {
        var baytlar = File.ReadAllBytes(yol);
        try
        {
            return new UTF8Encoding(false, true).GetString(baytlar).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1254).GetString(baytlar);
        }
    }

    /// <summary>CSV with ";", "," or tab separators (whichever the first line has most), quotes and doubled quotes.</summary>
    private static List<List<string>> CsvOku(string metin)
    {
        var ilk = metin.Split('\n')[0];
        char ayrac = new[] { ';', ',', '\t' }.OrderByDescending(a => ilk.Count(c => c == a)).First();
        var satirlar = new List<List<string>>();
        var satir = new List<string>();
        var hucre = new StringBuilder();
        bool tirnak = false;
        for (int i = 0; i < metin.Length; i++)
        {
            char c = metin[i];
            if (tirnak)
            {
                if (c != '"') hucre.Append(c);
                else if (i + 1 < metin.Length && metin[i + 1] == '"') { hucre.Append('"'); i++; }
                else tirnak = false;
            }
            else if (c == '"') tirnak = true;
            else if (c == ayrac) { satir.Add(hucre.ToString()); hucre.Clear(); }
            else if (c is '\r' or '\n')
            {
                if (c == '\r' && i + 1 < metin.Length && metin[i + 1] == '\n') i++;
                satir.Add(hucre.ToString());
                hucre.Clear();
                satirlar.Add(satir);
                satir = new List<string>();
            }
            else hucre.Append(c);
        }
        if (hucre.Length > 0 || satir.Count > 0)
        {
            satir.Add(hucre.ToString());
            satirlar.Add(satir);
        }
        return satirlar;
    }

    /// <summary>The first sheet's used range; dates as yyyy-MM-dd, numbers in invariant form.</summary>
    private static List<List<string>> XlsxOku(string yol)
    {
        try
        {
            using var kitap = new XLWorkbook(yol);
            var alan = kitap.Worksheets.First().RangeUsed();
            if (alan == null) return new List<List<string>>();
            int sutun = alan.ColumnCount();
            return alan.Rows().Select(r => Enumerable.Range(1, sutun).Select(i => HucreMetni(r.Cell(i).Value)).ToList()).ToList();
        }
        catch (Exception e) when (e is not IOException)
        {
            throw new Hata("Excel dosyası okunamadı: " + e.Message);
        }
    }

    private static string HucreMetni(XLCellValue v) =>
        v.IsBlank ? ""
        : v.IsDateTime ? v.GetDateTime().ToString(v.GetDateTime().TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
        : v.IsNumber ? v.GetNumber().ToString(CultureInfo.InvariantCulture)
        : v.ToString(CultureInfo.InvariantCulture);
}

public static class Alan
{
    private static readonly string[] Bicimler =
        { "yyyy-MM-dd", "d.M.yyyy", "d/M/yyyy", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "d.M.yyyy HH:mm:ss", "d.M.yyyy HH:mm" };

    /// <summary>A date typed as dd.MM.yyyy, d.M.yyyy, dd/MM/yyyy or yyyy-MM-dd, as "yyyy-MM-dd"; null when it isn't one.</summary>
    public static string? TarihCoz(string? s) =>
        DateTime.TryParseExact((s ?? "").Trim(), Bicimler, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
}
