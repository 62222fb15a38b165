// Stand-in for the CY platform's registry (namespace CY.Arayuz): stores what a sector registers —
// record hooks, defaults, virtual fields, row colours, action conditions, detail panels, dashboards,
// reports, pages, documents, the demo and the self-checks — for Uygulama and the main window.
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

public class Davranis
{
    public Dictionary<string, List<Func<Kayit, Kayit, Uygulama, List<Kayit>, Kayit>>> OnceKancalari { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, List<Action<Kayit, Kayit, Uygulama, List<Kayit>>>> SonraKancalari { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceKancalari { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilSonraKancalari { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, List<(string Alan, Func<Kayit, Uygulama, object> Hesap)>> Sanallar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, List<(string Alan, Func<Uygulama, object> Deger)>> Varsayilanlar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Func<Kayit, Uygulama, object>> Detaylar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Func<Kayit, Uygulama, string>> SatirRenkleri { get; } = new(StringComparer.Ordinal);
    public Dictionary<(string Tablo, int Sira), Func<Kayit, Uygulama, bool>> IslemKosullari { get; } = new();
    public Dictionary<string, string> IslemAdlari { get; } = new(StringComparer.Ordinal);
    public SortedDictionary<int, Func<Uygulama, object>> Panolar { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Raporlar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Sayfalar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> Belgeler { get; } = new(StringComparer.Ordinal);
    public List<(string Ad, Func<Uygulama, bool> Kontrol)> Testler { get; } = new();
    public Action<Uygulama> DemoYukle { get; private set; }

    private static void Ekle<T>(Dictionary<string, List<T>> d, string tablo, T x)
    {
        if (!d.TryGetValue(tablo, out var l))
            d[tablo] = l = new List<T>();
        l.Add(x);
    }

    public void Sanal(string tablo, string alan, Func<Kayit, Uygulama, object> hesap) => Ekle(Sanallar, tablo, (alan, hesap));
    public void KaydetOnce(string tablo, Func<Kayit, Kayit, Uygulama, List<Kayit>, Kayit> kanca) => Ekle(OnceKancalari, tablo, kanca);
    public void KaydetSonra(string tablo, Action<Kayit, Kayit, Uygulama, List<Kayit>> kanca) => Ekle(SonraKancalari, tablo, kanca);
    public void SilOnce(string tablo, Action<Kayit, Uygulama> kanca) => Ekle(SilOnceKancalari, tablo, kanca);
    public void SilSonra(string tablo, Action<Kayit, Uygulama> kanca) => Ekle(SilSonraKancalari, tablo, kanca);
    /// <summary>The detail panel under a record; the function returns a WPF UIElement.</summary>
    public void DetayEk(string tablo, Func<Kayit, Uygulama, object> panel) => Detaylar[tablo] = panel;
    /// <summary>Row colour: "kirmizi", "sari", "gri", "yesil" or null.</summary>
    public void SatirRengi(string tablo, Func<Kayit, Uygulama, string> renk) => SatirRenkleri[tablo] = renk;
    public void Varsayilan(string tablo, string alan, Func<Uygulama, object> deger) => Ekle(Varsayilanlar, tablo, (alan, deger));
    public void IslemKosulu(string tablo, int sira, Func<Kayit, Uygulama, bool> kosul) => IslemKosullari[(tablo, sira)] = kosul;
    public void IslemAdi(string kod, string ad) => IslemAdlari[kod] = ad;
    public void PanoOzel(int sira, Func<Uygulama, object> pano) => Panolar[sira] = pano;
    public void Rapor(string kod, Func<Uygulama, SayfaBaglami, object> rapor) => Raporlar[kod] = rapor;
    public void Sayfa(string kod, Func<Uygulama, SayfaBaglami, object> sayfa) => Sayfalar[kod] = sayfa;
    public void BelgeKosulu(string kod, Func<Kayit, Uygulama, bool> kosul) => BelgeKosullari[kod] = kosul;
    public void Belge(string kod, Action<BelgeYazici, Kayit, Uygulama> yaz) => Belgeler[kod] = yaz;
    public void Demo(Action<Uygulama> yukle) => DemoYukle = yukle;
    /// <summary>A named self-check of the sector; true = passed.</summary>
    public void Test(string ad, Func<Uygulama, bool> kontrol) => Testler.Add((ad, kontrol));

    /// <summary>Virtual field values of a record, in registration order.</summary>
    public IEnumerable<(string Alan, object Deger)> SanalDegerler(string tablo, Kayit k, Uygulama app) =>
        Sanallar.TryGetValue(tablo, out var l) ? l.Select(s => (s.Alan, s.Hesap(k, app))) : Enumerable.Empty<(string, object)>();

    public string Renk(string tablo, Kayit k, Uygulama app) => SatirRenkleri.TryGetValue(tablo, out var f) ? f(k, app) : null;

    /// <summary>An action with no registered condition is always offered.</summary>
    public bool IslemUygun(string tablo, int sira, Kayit k, Uygulama app) =>
        !IslemKosullari.TryGetValue((tablo, sira), out var f) || f(k, app);

    public bool BelgeUygun(string kod, Kayit k, Uygulama app) =>
        !BelgeKosullari.TryGetValue(kod, out var f) || f(k, app);
}
