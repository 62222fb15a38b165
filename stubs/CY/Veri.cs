// Stand-in for the CY platform's data types (namespace CY.Veri): records, conditions, conversions,
// Turkish formats and demo values. The real platform is not in this repository; this file holds
// only the members the program calls, written from its callers.
using System.Globalization;
using System.Net;
using System.Text;

namespace CY.Veri;

/// <summary>A record: field → value. A missing field reads as null.</summary>
public class Kayit
{
    private readonly Dictionary<string, object> _d = new(StringComparer.Ordinal);

    public object this[string alan]
    {
        get => _d.TryGetValue(alan, out var v) ? v : null;
        set => _d[alan] = value;
    }

    public long Id { get => Cevir.Tam(this["id"]); set => this["id"] = value; }
    public IEnumerable<string> Alanlar => _d.Keys;

    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public string MetinVeyaNull(string alan) => Cevir.Bos(this[alan]) ? null : Cevir.Metin(this[alan]);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public decimal? OndalikVeyaNull(string alan) => Cevir.SayisalMi(this[alan]) ? Cevir.Ondalik(this[alan]) : null;
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public long? TamVeyaNull(string alan) => Cevir.SayisalMi(this[alan]) ? Cevir.Tam(this[alan]) : null;
    public bool Bool(string alan) => Cevir.Bool(this[alan]);

    /// <summary>A new record holding only the given fields (those present here).</summary>
    public Kayit Sec(IEnumerable<string> alanlar)
    {
        var k = new Kayit();
        foreach (var a in alanlar)
            if (_d.TryGetValue(a, out var v))
                k[a] = v;
        return k;
    }

    public Kayit Kopya()
    {
        var k = new Kayit();
        foreach (var (a, v) in _d)
            k[a] = v;
        return k;
    }
}

/// <summary>Listing condition: "alan" or "alan op" (op: != &gt;= &lt;= &gt; &lt; "not in" "ara") → value; string[] = IN, null = IS NULL.</summary>
public class Kosul : Dictionary<string, object>
{
    public Kosul() : base(StringComparer.Ordinal) { }
}

/// <summary>A rule failure; its message reaches the user, and a save throwing it is rolled back.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Save options: Sessiz keeps the save's messages and log entry back; Denetim checks rights and required fields.</summary>
public class KaydetSecenek
{
    public bool Sessiz { get; set; }
    public bool Denetim { get; set; } = true;
    public static KaydetSecenek SessizSecenek => new() { Sessiz = true };
    public static KaydetSecenek DenetimsizSecenek => new() { Denetim = false };
}

public static class Cevir
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");

    public static bool Bos(this object x) => x is null || x is DBNull || (x is string s && string.IsNullOrWhiteSpace(s));
    public static bool NullVeyaBos(object x) => Bos(x);

    public static bool SayisalMi(this object x) => x switch
    {
        null or DBNull => false,
        bool => false,
        string s => SayiOku(s).HasValue,
        IConvertible => x is not DateTime && x is not char,
        _ => false,
    };

    public static long Tam(this object x) => x switch
    {
        null or DBNull => 0,
        long l => l,
        int i => i,
        bool b => b ? 1 : 0,
        string s => SayiOku(s) is { } d ? (long)Math.Round(d, MidpointRounding.AwayFromZero) : 0,
        decimal d => (long)Math.Round(d, MidpointRounding.AwayFromZero),
        double d => double.IsFinite(d) ? (long)Math.Round(d, MidpointRounding.AwayFromZero) : 0,
        float f => (long)Math.Round(f, MidpointRounding.AwayFromZero),
        IConvertible c when x is not DateTime => Convert.ToInt64(c, Inv),
        _ => 0,
    };

    public static decimal Ondalik(object x) => x switch
    {
        null or DBNull => 0m,
        decimal d => d,
        long l => l,
        int i => i,
        bool b => b ? 1 : 0,
        double d => double.IsFinite(d) && Math.Abs(d) < 7.9e27 ? (decimal)d : 0m,
        float f => float.IsFinite(f) ? (decimal)f : 0m,
        string s => SayiOku(s) ?? 0m,
        IConvertible c when x is not DateTime => Convert.ToDecimal(c, Inv),
        _ => 0m,
    };

    public static double Double(object x) => x is double d ? d : (double)Ondalik(x);

    public static bool Bool(object x) => x switch
    {
        null or DBNull => false,
        bool b => b,
        string s => s.Trim() is "1" or "true" or "True" or "evet" or "on",
        _ => SayisalMi(x) && Ondalik(x) != 0,
    };

    public static string Metin(object x) => x switch
    {
        null or DBNull => "",
        string s => s,
        bool b => b ? "1" : "0",
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd", Inv) : t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        decimal d => d.ToString(Inv),
        double d => d.ToString("R", Inv),
        float f => f.ToString("R", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => x.ToString() ?? "",
    };

    private static readonly string[] Bicimler =
    {
        "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm",
        "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd HH:mm:ss.fff",
    };

    public static DateTime? Tarih(object x)
    {
        switch (x)
        {
            case null or DBNull: return null;
            case DateTime t: return t;
            case DateTimeOffset o: return o.DateTime;
        }
        var s = Metin(x).Trim();
        if (s.Length == 0)
            return null;
        if (DateTime.TryParseExact(s, Bicimler, Inv, DateTimeStyles.None, out var sonuc))
            return sonuc;
        return DateTime.TryParse(s, Inv, DateTimeStyles.None, out sonuc) ? sonuc : null;
    }

    /// <summary>Reads "1234.5" (invariant) or "1.234,5" (Turkish) as a number.</summary>
    internal static decimal? SayiOku(string s)
    {
        s = (s ?? "").Trim().Replace(" ", "").Replace("%", "").Replace("₺", "");
        if (s.Length == 0)
            return null;
        if (decimal.TryParse(s, NumberStyles.Float, Inv, out var d))
            return d;
        if (decimal.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, TrKultur, out d))
            return d;
        return null;
    }
}

public static class Saat
{
    public static DateTime Bugun => DateTime.Today;
    public static DateTime Simdi => DateTime.Now;
}

/// <summary>Turkish formats: dates dd.MM.yyyy, numbers with a decimal comma and dot thousands.</summary>
public static class Tr
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static readonly CultureInfo Kultur = CultureInfo.GetCultureInfo("tr-TR");

    private static readonly string[] Aylar =
        { "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık" };

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    public static string AyBasi() => new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).ToString("yyyy-MM-dd", Inv);
    public static string AyAdi(int ay) => Aylar[((ay - 1) % 12 + 12) % 12];

    /// <summary>Adds <paramref name="n"/> days; "day" is the only unit the program uses.</summary>
    public static string TarihEkle(object tarih, int n, string birim = "day")
    {
        var sonuc = (Cevir.Tarih(tarih) ?? Saat.Bugun).AddDays(n);
        return Cevir.Metin(tarih).Length > 10 || sonuc.TimeOfDay != TimeSpan.Zero
            ? sonuc.ToString("yyyy-MM-dd HH:mm:ss", Inv)
            : sonuc.ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>Days from a to b (b − a), by calendar date.</summary>
    public static int GunFarki(object a, object b)
    {
        var x = Cevir.Tarih(a);
        var y = Cevir.Tarih(b);
        return x == null || y == null ? 0 : (int)(y.Value.Date - x.Value.Date).TotalDays;
    }

    public static string TarihBicim(object x) => Cevir.Tarih(x) is { } t ? t.ToString("dd.MM.yyyy", Inv) : "";
    public static string TarihSaatBicim(object x) => Cevir.Tarih(x) is { } t ? t.ToString("dd.MM.yyyy HH:mm", Inv) : "";

    public static string SayiBicim(object x, int basamak = 0)
    {
        if (Cevir.Bos(x))
            return "";
        var d = Math.Round(Cevir.Ondalik(x), Math.Max(0, basamak), MidpointRounding.AwayFromZero);
        return d.ToString("N" + Math.Max(0, basamak), Kultur);
    }

    public static string ParaBicim(object x, string birim = "₺")
    {
        var s = Cevir.Ondalik(x).ToString("N2", Kultur);
        return string.IsNullOrEmpty(birim) ? s : s + " " + birim;
    }

    private static readonly string[] Birler = { "", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz" };
    private static readonly string[] Onlar = { "", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan" };
    private static readonly string[] Binler = { "", "bin", "milyon", "milyar", "trilyon" };

    /// <summary>An amount in Turkish words: 1250,50 → "bin iki yüz elli Türk lirası elli kuruş".</summary>
    public static string Yaziyla(object x)
    {
        var tutar = Math.Round(Math.Abs(Cevir.Ondalik(x)), 2, MidpointRounding.AwayFromZero);
        var lira = (long)Math.Floor(tutar);
        var kurus = (int)((tutar - lira) * 100);
        var s = (lira == 0 ? "sıfır" : SayiYazi(lira)) + " Türk lirası";
        if (kurus > 0)
            s += " " + SayiYazi(kurus) + " kuruş";
        return s;
    }

    private static string SayiYazi(long n)
    {
        var parcalar = new List<string>();
        for (var grup = 0; n > 0 && grup < Binler.Length; grup++, n /= 1000)
        {
            var uc = (int)(n % 1000);
            if (uc == 0)
                continue;
            var yuz = uc / 100;
            var metin = (yuz > 1 ? Birler[yuz] + " " : "") + (yuz > 0 ? "yüz " : "") + Onlar[uc % 100 / 10] + " " + Birler[uc % 10];
            metin = grup == 1 && uc == 1 ? "" : metin.Trim();
            parcalar.Insert(0, (metin + " " + Binler[grup]).Trim());
        }
        return string.Join(" ", parcalar.Where(p => p.Length > 0)).Replace("  ", " ");
    }

    public static string Kisalt(string s, int n)
    {
        s ??= "";
        return s.Length <= n ? s : n <= 1 ? s[..Math.Max(0, n)] : s[..(n - 1)] + "…";
    }

    public static string TrBuyuk(string s) => (s ?? "").ToUpper(Kultur);
    public static string TrKucuk(string s) => (s ?? "").ToLower(Kultur);
    public static decimal? SayiCoz(string s)
    {
        s = (s ?? "").Trim().Replace(" ", "").Replace("₺", "").Replace("%", "");
        if (s.Length == 0)
            return null;
        // A comma means the Turkish form (1.234,5); otherwise the dot is the decimal point.
        if (s.Contains(',') && decimal.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, Kultur, out var tr))
            return tr;
        return decimal.TryParse(s, NumberStyles.Float, Inv, out var d) ? d : null;
    }

    public static string H(string s) => WebUtility.HtmlEncode(s ?? "");
}

/// <summary>Random sample values of a valid form for the demo loader.</summary>
public static class Demo
{
    private static readonly Random R = new();
    private static readonly string[] Adlar = { "Ahmet", "Mehmet", "Ayşe", "Fatma", "Mustafa", "Emine", "Ali", "Hüseyin", "Zeynep", "İbrahim", "Hatice", "Murat", "Elif", "Ömer", "Şule", "Yusuf" };
    private static readonly string[] Soyadlar = { "Yılmaz", "Kaya", "Demir", "Şahin", "Çelik", "Yıldız", "Öztürk", "Aydın", "Özdemir", "Arslan", "Doğan", "Kılıç", "Aslan", "Çetin", "Koç", "Kurt" };
    private static readonly string[] Mahalleler = { "Fevziçakmak", "Büyükkayacık", "Horozluhan", "Sancak", "Karatay", "Yazır", "Beyhekim", "Hocacihan" };
    private static readonly string[] Caddeler = { "Atatürk", "Cumhuriyet", "İstiklal", "Sanayi", "Gazi", "Fatih", "Mevlana", "Ankara" };

    public static T Sec<T>(params T[] secenekler) => secenekler[R.Next(secenekler.Length)];
    public static long Sayi(long min, long max) => max <= min ? min : R.NextInt64(min, max + 1);
    public static decimal Ondalik(decimal min, decimal max, int ondalik) =>
        Math.Round(min + (max - min) * (decimal)R.NextDouble(), ondalik, MidpointRounding.AwayFromZero);
    public static bool Olasilik(int yuzde) => R.Next(100) < yuzde;

    public static string AdSoyad() => Sec(Adlar) + " " + Sec(Soyadlar);
    public static string Telefon() => "05" + Sayi(30, 55) + Sayi(1000000, 9999999);
    public static string Adres(string il) => Sec(Mahalleler) + " Mah. " + Sec(Caddeler) + " Cad. No:" + Sayi(1, 180) + " " + il;
    public static string Plaka(string ilKodu)
    {
        const string Harfler = "ABCDEFGHJKLMNPRSTUVYZ";
        var harf = new string(Enumerable.Range(0, (int)Sayi(1, 3)).Select(_ => Harfler[R.Next(Harfler.Length)]).ToArray());
        return ilKodu + " " + harf + " " + Sayi(harf.Length == 3 ? 10 : 100, harf.Length == 1 ? 9999 : 999);
    }

    /// <summary>10-digit tax number with the check digit of the VKN algorithm.</summary>
    public static string Vkn()
    {
        var h = Enumerable.Range(0, 9).Select(i => (int)(i == 0 ? Sayi(1, 9) : Sayi(0, 9))).ToArray();
        var toplam = 0;
        for (var i = 0; i < 9; i++)
        {
            var t = (h[i] + 9 - i) % 10;
            var p = t == 0 ? 0 : (int)(t * (long)Math.Pow(2, 9 - i) % 9);
            if (t != 0 && p == 0)
                p = 9;
            toplam += p;
        }
        return string.Concat(h) + ((10 - toplam % 10) % 10);
    }

    /// <summary>11-digit identity number with both check digits.</summary>
    public static string Tckn()
    {
        var h = Enumerable.Range(0, 9).Select(i => (int)(i == 0 ? Sayi(1, 9) : Sayi(0, 9))).ToList();
        var tek = h[0] + h[2] + h[4] + h[6] + h[8];
        var cift = h[1] + h[3] + h[5] + h[7];
        h.Add(((tek * 7 - cift) % 10 + 10) % 10);
        h.Add(h.Sum() % 10);
        return string.Concat(h);
    }

    /// <summary>A TR IBAN with valid mod-97 check digits.</summary>
    public static string Iban()
    {
        var bban = Sayi(10000, 99999).ToString(CultureInfo.InvariantCulture) + "0" + string.Concat(Enumerable.Range(0, 16).Select(_ => R.Next(10)));
        var sayisal = bban + "2927" + "00"; // T=29, R=27
        var kalan = 0;
        foreach (var c in sayisal)
            kalan = (kalan * 10 + (c - '0')) % 97;
        return "TR" + (98 - kalan).ToString("00", CultureInfo.InvariantCulture) + bban;
    }
}
