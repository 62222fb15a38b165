// Stand-in for the CY platform's schema model (namespace CY.Veri): tables, fields, choices,
// document numbers, actions, titles and role rights, read from the sector's JSON schema.
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace CY.Veri;

public class AlanTanimi
{
    public string Ad { get; init; } = "";
    public string Baslik { get; init; } = "";
    /// <summary>metin, uzun_metin, tam, ondalik, tarih, zaman, bool, secim, coklu, ref, dosya.</summary>
    public string Tur { get; init; } = "metin";
    public IReadOnlyDictionary<string, string> Secenekler { get; init; } = new Dictionary<string, string>();
    public string Hedef { get; init; }
    public object Varsayilan { get; init; }
    public string Hesap { get; init; }
    public string Toplam { get; init; }
    public bool Zorunlu { get; init; }
    public int? Basamak { get; init; }

    public string SqlTuru => Tur switch
    {
        "tam" or "bool" or "ref" => "INTEGER",
        "ondalik" => "REAL",
        _ => "TEXT",
    };
}

public class VarlikTanimi
{
    public string Ad { get; init; } = "";
    public string Baslik { get; init; } = "";
    public string Tekil { get; init; } = "";
    public string[] Gorunum { get; init; } = Array.Empty<string>();
    public string Sira { get; init; }
    public string Ust { get; init; }
    public (string Alan, string Onek)? BelgeNo { get; init; }
    public List<(string Ad, string Sayfa)> Islemler { get; init; } = new();
    public Dictionary<string, AlanTanimi> Alanlar { get; } = new(StringComparer.Ordinal);
    /// <summary>The line table of a header, or null.</summary>
    public string KalemTablosu { get; internal set; }
}

public class Sema
{
    public Dictionary<string, VarlikTanimi> Tablolar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Sayfalar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Raporlar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, (string Baslik, string Tablo)> Belgeler { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, (string Ad, HashSet<string> Yaz)> Roller { get; } = new(StringComparer.Ordinal);

    public static Sema Oku(Stream json)
    {
        using var belge = JsonDocument.Parse(json);
        var kok = belge.RootElement;
        var sema = new Sema();
        foreach (var t in kok.GetProperty("tablolar").EnumerateObject())
        {
            var v = t.Value;
            var varlik = new VarlikTanimi
            {
                Ad = t.Name,
                Baslik = Metin(v, "baslik") ?? t.Name,
                Tekil = Metin(v, "tekil") ?? Metin(v, "baslik") ?? t.Name,
                Gorunum = v.TryGetProperty("gorunum", out var g) ? g.EnumerateArray().Select(x => x.GetString()).ToArray() : Array.Empty<string>(),
                Sira = Metin(v, "sira"),
                Ust = Metin(v, "ust"),
                BelgeNo = v.TryGetProperty("belge_no", out var b) ? (Metin(b, "alan"), Metin(b, "onek") ?? "") : null,
                Islemler = v.TryGetProperty("islemler", out var i) ? i.EnumerateArray().Select(x => (Metin(x, "ad"), Metin(x, "sayfa"))).ToList() : new(),
            };
            foreach (var a in v.GetProperty("alanlar").EnumerateArray())
            {
                var ad = Metin(a, "ad");
                var secenekler = new Dictionary<string, string>(StringComparer.Ordinal);
                if (a.TryGetProperty("secenekler", out var s))
                    foreach (var o in s.EnumerateObject())
                        secenekler[o.Name] = o.Value.GetString();
                varlik.Alanlar[ad] = new AlanTanimi
                {
                    Ad = ad,
                    Baslik = Metin(a, "baslik") ?? ad,
                    Tur = Metin(a, "tur") ?? "metin",
                    Secenekler = secenekler,
                    Hedef = Metin(a, "hedef"),
                    Varsayilan = a.TryGetProperty("varsayilan", out var d) ? Deger(d) : null,
                    Hesap = Metin(a, "hesap"),
                    Toplam = Metin(a, "toplam"),
                    Zorunlu = a.TryGetProperty("zorunlu", out var z) && z.ValueKind == JsonValueKind.True,
                    Basamak = a.TryGetProperty("basamak", out var n) ? n.GetInt32() : null,
                };
            }
            sema.Tablolar[t.Name] = varlik;
        }
        foreach (var v in sema.Tablolar.Values.Where(v => v.Ust != null))
            if (sema.Tablolar.TryGetValue(v.Ust, out var ust))
                ust.KalemTablosu = v.Ad;
        if (kok.TryGetProperty("sayfalar", out var sf))
            foreach (var o in sf.EnumerateObject())
                sema.Sayfalar[o.Name] = o.Value.GetString();
        if (kok.TryGetProperty("raporlar", out var rp))
            foreach (var o in rp.EnumerateObject())
                sema.Raporlar[o.Name] = o.Value.GetString();
        if (kok.TryGetProperty("belgeler", out var bl))
            foreach (var o in bl.EnumerateObject())
                sema.Belgeler[o.Name] = (Metin(o.Value, "baslik") ?? o.Name, Metin(o.Value, "tablo"));
        if (kok.TryGetProperty("roller", out var rl))
            foreach (var o in rl.EnumerateObject())
                sema.Roller[o.Name] = (Metin(o.Value, "ad") ?? o.Name,
                    o.Value.TryGetProperty("yaz", out var y) ? y.EnumerateArray().Select(x => x.GetString()).ToHashSet(StringComparer.Ordinal) : new HashSet<string>());
        return sema;
    }

    private static string Metin(JsonElement e, string ad) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static object Deger(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDecimal(),
        JsonValueKind.True => 1L,
        JsonValueKind.False => 0L,
        _ => null,
    };
}

/// <summary>Evaluates a schema formula ("a - b", "(x + y) / z * 100") over one record; an empty operand or a division by zero gives null.</summary>
internal sealed class Formul
{
    private readonly string _s;
    private readonly Kayit _k;
    private int _i;

    private Formul(string s, Kayit k) { _s = s; _k = k; }

    public static decimal? Hesapla(string ifade, Kayit k) => new Formul(ifade, k).Toplam();

    private decimal? Toplam()
    {
        var a = Carpim();
        while (true)
        {
            Bosluk();
            if (_i >= _s.Length || (_s[_i] != '+' && _s[_i] != '-'))
                return a;
            var op = _s[_i++];
            var b = Carpim();
            a = a == null || b == null ? null : op == '+' ? a + b : a - b;
        }
    }

    private decimal? Carpim()
    {
        var a = Oge();
        while (true)
        {
            Bosluk();
            if (_i >= _s.Length || (_s[_i] != '*' && _s[_i] != '/'))
                return a;
            var op = _s[_i++];
            var b = Oge();
            a = a == null || b == null ? null : op == '*' ? a * b : b == 0 ? null : a / b;
        }
    }

    private decimal? Oge()
    {
        Bosluk();
        var c = _s[_i];
        if (c == '(')
        {
            _i++;
            var v = Toplam();
            Bosluk();
            _i++; // ')'
            return v;
        }
        var bas = _i;
        if (char.IsDigit(c) || c == '.')
        {
            while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.'))
                _i++;
            return decimal.Parse(_s[bas.._i], CultureInfo.InvariantCulture);
        }
        while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_'))
            _i++;
        var deger = _k[_s[bas.._i]];
        return Cevir.SayisalMi(deger) ? Cevir.Ondalik(deger) : null;
    }

    private void Bosluk()
    {
        while (_i < _s.Length && char.IsWhiteSpace(_s[_i]))
            _i++;
    }
}
