// Stand-in for the CY platform's main window (namespace CY.Arayuz): a plain WPF window built in code.
// Left: navigation (home, pages, reports, record lists, demo data, self-checks, screen scenarios,
// sign-in); middle: the current view; bottom: the latest Bildir messages. It is Gezgin's target and
// draws record lists, record views and edit forms straight from the schema and the sector's registry.
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

public class AnaPencere : Window, IGezgin
{
    private const int ListeSiniri = 500, SecimSiniri = 300, MesajSayisi = 4;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly ArayuzSektoru _sektor;
    private readonly Uygulama _app;
    private readonly Border _govde = new() { Background = Ui.Firca("acik", 0x80) };
    private readonly ScrollViewer _kaydirici = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly StackPanel _mesajlar = new();
    private readonly TextBlock _kullanici = new() { Foreground = Brushes.White, Opacity = 0.7, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(14, 16, 14, 14) };
    private readonly Stack<Gorunum> _gecmis = new();
    private Gorunum _simdiki;

    /// <summary>A view: how to draw it, the table it shows (redrawn when that table changes), whether it scrolls as a whole.</summary>
    private sealed record Gorunum(Func<UIElement> Ciz, string Tablo, bool Kaydir);

    /// <summary>A row of a record list (bound by the DataGrid).</summary>
    public sealed record ListeSatiri(long Id, string[] Hucreler, string Renk);

    public AnaPencere(ArayuzSektoru sektor, Uygulama app)
    {
        _sektor = sektor;
        _app = app;
        Title = sektor.Marka.Ad + (string.IsNullOrEmpty(sektor.Marka.Surum) ? "" : " " + sektor.Marka.Surum);
        (Width, Height, WindowStartupLocation) = (1360, 880, WindowStartupLocation.CenterScreen);
        var kok = new DockPanel();
        var sol = new Border { Width = 240, Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Gezinti() } };
        try { sol.Background = (Brush)new BrushConverter().ConvertFromString(sektor.Marka.Renk); }
        catch (Exception) { sol.Background = Brushes.DimGray; }
        (Resources["CardAltBrush"], Resources["LineBrush"]) = (Ui.Firca("acik"), Ui.Cizgi);
        DockPanel.SetDock(sol, Dock.Left);
        kok.Children.Add(sol);
        var alt = new Border { Child = _mesajlar, BorderBrush = Ui.Cizgi, BorderThickness = new Thickness(0, 1, 0, 0), Background = Brushes.White };
        DockPanel.SetDock(alt, Dock.Bottom);
        kok.Children.Add(alt);
        kok.Children.Add(_govde);
        Content = kok;
        Gezgin.Hedef = this;
        _app.Bildirildi += BildirimGeldi;
        KayitIslemleri.Degisti += KayitDegisti;
        Closed += (_, _) => { _app.Bildirildi -= BildirimGeldi; KayitIslemleri.Degisti -= KayitDegisti; Gezgin.Hedef = null; };
        KullaniciYaz();
        Goster(new Gorunum(AnaSayfa, null, true));
    }

    // ------------------------------------------------------------------ navigation requests (IGezgin)
    public void Ac(string tablo, long id) => Goster(new Gorunum(() => KayitGorunumu(tablo, id), tablo, true));
    public void Liste(string tablo, Dictionary<string, string> filtre) => Goster(new Gorunum(() => KayitListesi(tablo, filtre), tablo, false));
    public void Rapor(string kod, Dictionary<string, string> parametreler) => SayfaAc(kod, parametreler, true);
    public void Sayfa(string kod, Dictionary<string, string> parametreler) => SayfaAc(kod, parametreler, false);
    public long? YeniKayit(string tablo, Dictionary<string, string> alanlar) => FormAc(tablo, null, alanlar);
    public bool Duzenle(string tablo, long id) => FormAc(tablo, id, null) != null;

    /// <summary>Writes the document's PDF into the export folder and opens it with the shell.</summary>
    public void Yazdir(string tablo, long id, string belgeKod)
    {
        string yol = null;
        Mouse.OverrideCursor = Cursors.Wait;
        try { KayitIslemleri.Dene(_app, () => yol = DisaAktar.Pdf(_app, BelgeServisi.Uret(_app, tablo, id, belgeKod), belgeKod + "-" + _app.GorunumAdi(tablo, id))); }
        finally { Mouse.OverrideCursor = null; }
        if (yol == null) return;
        try { Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true }); }
        catch (Exception e) { _app.Bildir("uyari", "PDF açılamadı: " + e.Message); }
    }

    // ------------------------------------------------------------------ frame
    private UIElement Gezinti()
    {
        var p = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        var m = _sektor.Marka;
        p.Children.Add(new TextBlock { Text = m.Ad, Foreground = Brushes.White, FontSize = 19, FontWeight = FontWeights.Bold, Margin = new Thickness(14, 18, 14, 2) });
        if (!string.IsNullOrEmpty(m.Slogan))
            p.Children.Add(new TextBlock { Text = m.Slogan, Foreground = Brushes.White, Opacity = 0.7, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(14, 0, 14, 6) });
        void Grup(string ad) => p.Children.Add(new TextBlock { Text = ad.ToUpper(Tr.Kultur), Foreground = Brushes.White, Opacity = 0.55, FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(14, 14, 14, 4) });
        void Oge(string ad, Action tikla)
        {
            var b = new Border
            {
                Padding = new Thickness(14, 5, 14, 5), Background = Brushes.Transparent, Cursor = Cursors.Hand,
                Child = new TextBlock { Text = ad, Foreground = Brushes.White, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis },
            };
            var uzerinde = new SolidColorBrush(Color.FromArgb(0x33, 255, 255, 255));
            b.MouseEnter += (_, _) => b.Background = uzerinde;
            b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
            b.MouseLeftButtonUp += (_, _) => tikla();
            p.Children.Add(b);
        }
        Oge("Ana sayfa", () => Goster(new Gorunum(AnaSayfa, null, true)));
        if (_app.Davranis.Sayfalar.Count > 0) Grup("Sayfalar");
        foreach (var kod in _app.Davranis.Sayfalar.Keys)
            Oge(_app.Sema.Sayfalar.GetValueOrDefault(kod, kod), () => Sayfa(kod, null));
        if (_app.Davranis.Raporlar.Count > 0) Grup("Raporlar");
        foreach (var kod in _app.Davranis.Raporlar.Keys)
            Oge(_app.Sema.Raporlar.GetValueOrDefault(kod, kod), () => Rapor(kod, null));
        Grup("Kayıtlar");
        foreach (var t in _app.Sema.Tablolar.Values.Where(t => t.Ust == null))
            Oge(t.Baslik, () => Liste(t.Ad, null));
        Grup("Araçlar");
        Oge("Örnek veri yükle", DemoYukle);
        Oge("Öz denetimler", () => Goster(new Gorunum(Denetimler, null, true)));
        Oge("Ekran senaryoları", () => Goster(new Gorunum(Senaryolar, null, true)));
        Oge("Ayarlar", () => Goster(new Gorunum(Ayarlar, null, true)));
        Oge("Giriş", () => Goster(new Gorunum(GirisEkrani, null, true)));
        p.Children.Add(_kullanici);
        return p;
    }

    private void Goster(Gorunum g)
    {
        if (_simdiki != null) _gecmis.Push(_simdiki);
        _simdiki = g;
        Ciz();
        _kaydirici.ScrollToTop();
    }

    private void Geri()
    {
        _simdiki = _gecmis.Pop();
        Ciz();
    }

    /// <summary>Draws the current view again; an error shows in its place.</summary>
    private void Ciz()
    {
        if (_simdiki == null) return;
        UIElement u;
        try { u = _simdiki.Ciz(); }
        catch (Exception e) { u = Ui.Dikey(0, Baslik("Ekran açılamadı", null, null), Ui.Uyari(e.Message, "hata")); }
        var kap = new Border { Padding = new Thickness(24, 18, 24, 18), Child = u };
        if (_simdiki.Kaydir) _kaydirici.Content = kap;
        _govde.Child = _simdiki.Kaydir ? _kaydirici : kap;
    }

    /// <summary>A view's header: back button, title and subtitle, the action buttons on the right.</summary>
    private UIElement Baslik(string baslik, string alt, IEnumerable<UIElement> aksiyonlar)
    {
        var d = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        var sag = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var a in aksiyonlar ?? Enumerable.Empty<UIElement>())
        {
            if (a is FrameworkElement fe) fe.Margin = new Thickness(8, 2, 0, 2);
            sag.Children.Add(a);
        }
        DockPanel.SetDock(sag, Dock.Right);
        d.Children.Add(sag);
        if (_gecmis.Count > 0)
        {
            var geri = Ui.Buton("Geri", "hayalet", "geri", Geri);
            geri.Margin = new Thickness(0, 0, 12, 0);
            DockPanel.SetDock(geri, Dock.Left);
            d.Children.Add(geri);
        }
        d.Children.Add(Ui.Dikey(2, Ui.Yazi(baslik ?? "", false, 20, true, true), string.IsNullOrEmpty(alt) ? null : Ui.Yazi(alt, true, 12.5, false, true)));
        return d;
    }

    /// <summary>What a panel, detail or page function returned: a UIElement as it is, a SayfaIcerigi in a card, null = nothing.</summary>
    private static UIElement Parca(object o) => o is SayfaIcerigi s
        ? Ui.Kart(s.Icerik, s.Baslik, s.Aksiyonlar.Count > 0 ? Ui.Yatay(6, s.Aksiyonlar.ToArray()) : null, s.AltBaslik)
        : o as UIElement;

    private static UIElement Guvenli(Func<object> uret, string ne)
    {
        try { return Parca(uret()); }
        catch (Exception e) { return Ui.Uyari(ne + " çizilemedi: " + e.Message, "hata"); }
    }

    private void BildirimGeldi(string tur, string mesaj)
    {
        _mesajlar.Children.Insert(0, new Border
        {
            Background = Ui.Firca(tur, 0x22), BorderBrush = Ui.Firca(tur), BorderThickness = new Thickness(4, 0, 0, 0), Padding = new Thickness(10, 4, 10, 4),
            Child = new TextBlock { Text = DateTime.Now.ToString("HH:mm:ss", Inv) + "   " + mesaj, TextWrapping = TextWrapping.Wrap, FontSize = 12.5 },
        });
        while (_mesajlar.Children.Count > MesajSayisi) _mesajlar.Children.RemoveAt(_mesajlar.Children.Count - 1);
    }

    /// <summary>KayitIslemleri.Duyur: the current view is redrawn when it shows that table (or its lines).</summary>
    private void KayitDegisti(string tablo, long? id)
    {
        if (_simdiki?.Tablo is { } t && (t == tablo || _app.Sema.Tablolar.GetValueOrDefault(t)?.KalemTablosu == tablo))
            Ciz();
    }

    private void KullaniciYaz() => _kullanici.Text = _app.Kimlik.KullaniciId == null
        ? "Oturum açılmadı (tam yetki)"
        : "Oturum: " + _app.Kimlik.KullaniciAdSoyad + " (" + (_app.Sema.Roller.TryGetValue(_app.Kimlik.Rol ?? "", out var r) ? r.Ad : _app.Kimlik.Rol) + ")";

    // ------------------------------------------------------------------ home, pages, reports
    private UIElement AnaSayfa()
    {
        var panolar = new List<UIElement>();
        foreach (var (sira, pano) in _app.Davranis.Panolar)
            if (Guvenli(() => pano(_app), "Pano " + sira) is { } u)
                panolar.Add(u);
        return Ui.Dikey(0, Baslik(_sektor.Marka.Ad, _sektor.Marka.Slogan, null),
            panolar.Count == 0 ? Ui.Bos("Gösterilecek pano yok.") : Ui.Izgara(panolar, 2, 16, 440));
    }

    /// <summary>A registered page or report; its context redraws it (with its current parameters) on Yenile.</summary>
    private void SayfaAc(string kod, Dictionary<string, string> p, bool rapor)
    {
        var kayitli = rapor ? _app.Davranis.Raporlar : _app.Davranis.Sayfalar;
        if (!kayitli.TryGetValue(kod ?? "", out var f)) { _app.Bildir("hata", (rapor ? "Tanımsız rapor: " : "Tanımsız sayfa: ") + kod); return; }
        var baslik = (rapor ? _app.Sema.Raporlar : _app.Sema.Sayfalar).GetValueOrDefault(kod, kod);
        Gorunum g = null;
        var b = new SayfaBaglami(kod, p, _ => { if (ReferenceEquals(_simdiki, g)) Ciz(); });
        g = new Gorunum(() => SayfaIcerik(() => f(_app, b), baslik), null, true);
        Goster(g);
    }

    private UIElement SayfaIcerik(Func<object> uret, string baslik)
    {
        object sonuc;
        try { sonuc = uret(); }
        catch (Exception e) { return Ui.Dikey(0, Baslik(baslik, null, null), Ui.Uyari("Bu ekran çizilemedi: " + e.Message, "hata")); }
        var s = sonuc as SayfaIcerigi;
        return Ui.Dikey(0, Baslik(s?.Baslik ?? baslik, s?.AltBaslik, s?.Aksiyonlar),
            s?.Icerik ?? sonuc as UIElement ?? Ui.Bos("Gösterilecek içerik yok."));
    }

    // ------------------------------------------------------------------ record list
    private UIElement KayitListesi(string tablo, Dictionary<string, string> filtre)
    {
        var t = _app.Varlik(tablo);
        var kosul = new Kosul();
        foreach (var (a, v) in filtre ?? new Dictionary<string, string>())
            // A comma list on a choice field lists any of its values.
            kosul[a] = v != null && v.Contains(',') && t.Alanlar.TryGetValue(a, out var f) && f.Tur == "secim" ? v.Split(',') : Tipli(t, a, v);
        var kayitlar = _app.Listele(tablo, kosul, null, ListeSiniri);
        var toplam = _app.Say(tablo, kosul);
        var alanlar = t.Alanlar.Values.ToList();
        var sanallar = _app.Davranis.Sanallar.TryGetValue(tablo, out var sl) ? sl.Select(s => s.Alan).ToList() : new List<string>();
        var grid = new DataGrid
        {
            IsReadOnly = true, AutoGenerateColumns = false, CanUserSortColumns = false, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, HorizontalGridLinesBrush = Ui.Cizgi,
            Background = Brushes.White, BorderBrush = Ui.Cizgi, RowBackground = Brushes.White, Cursor = Cursors.Hand,
        };
        var sagaYasli = new Style(typeof(TextBlock));
        sagaYasli.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        for (int i = 0; i < alanlar.Count + sanallar.Count; i++)
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = i < alanlar.Count ? alanlar[i].Baslik : SanalBaslik(sanallar[i - alanlar.Count]),
                Binding = new Binding("Hucreler[" + i + "]"), MaxWidth = 320,
                ElementStyle = i < alanlar.Count && alanlar[i].Tur is "tam" or "ondalik" ? sagaYasli : null,
            });
        grid.ItemsSource = kayitlar.Select(k => new ListeSatiri(k.Id,
            alanlar.Select(a => _app.Goster(tablo, a.Ad, k[a.Ad])).Concat(_app.Davranis.SanalDegerler(tablo, k, _app).Select(s => Hucre(s.Deger))).ToArray(),
            _app.Davranis.Renk(tablo, k, _app))).ToList();
        grid.LoadingRow += (_, e) => e.Row.Background = e.Row.Item is ListeSatiri { Renk: { Length: > 0 } r } ? Ui.Firca(r, 0x2E) : Brushes.White;
        grid.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject o && ItemsControl.ContainerFromElement(grid, o) is DataGridRow { Item: ListeSatiri s })
                Ac(tablo, s.Id);
        };
        var alt = toplam > kayitlar.Count ? $"İlk {kayitlar.Count} kayıt gösteriliyor (toplam {toplam})." : $"{toplam} kayıt";
        var aks = new List<UIElement> { Ui.Buton("Yeni", "ana", "ekle", () => { if (FormAc(tablo, null, null) is { } y) Ac(tablo, y); }) };
        if (filtre is { Count: > 0 })
        {
            alt = "Süzgeç: " + string.Join(", ", filtre.Select(f => (t.Alanlar.TryGetValue(f.Key, out var a) ? a.Baslik : f.Key) + " = " + _app.Goster(tablo, f.Key, Tipli(t, f.Key, f.Value)))) + " · " + alt;
            aks.Insert(0, Ui.Buton("Tümünü göster", "ikincil", "filtre", () => Liste(tablo, null)));
        }
        var d = new DockPanel();
        var ust = Baslik(t.Baslik, alt, aks);
        DockPanel.SetDock(ust, Dock.Top);
        d.Children.Add(ust);
        d.Children.Add(kayitlar.Count == 0 ? Ui.Bos("Kayıt yok.") : grid);
        return d;
    }

    /// <summary>A string parameter as the field's stored type (INTEGER → long, REAL → decimal).</summary>
    private static object Tipli(VarlikTanimi t, string alan, string v) =>
        v == null || !t.Alanlar.TryGetValue(alan, out var a) ? v : a.SqlTuru == "INTEGER" ? Cevir.Tam(v) : a.SqlTuru == "REAL" ? Cevir.Ondalik(v) : v;

    private static string Hucre(object x) => x is IFormattable f and not DateTime && Cevir.SayisalMi(x) ? f.ToString("#,##0.##", Tr.Kultur) : Cevir.Metin(x);

    private static string SanalBaslik(string alan) => alan.Length == 0 ? alan : char.ToUpper(alan[0], Tr.Kultur) + alan[1..].Replace('_', ' ');

    // ------------------------------------------------------------------ record view
    private UIElement KayitGorunumu(string tablo, long id)
    {
        var t = _app.Varlik(tablo);
        var k = _app.Bul(tablo, id);
        if (k == null) return Ui.Dikey(0, Baslik(t.Tekil, null, null), Ui.Bos(t.Tekil + " kaydı bulunamadı (#" + id + ")."));
        var aks = new List<UIElement>();
        if (t.Islemler.Count > 0 && _app.Davranis.IslemUygun(tablo, 0, k, _app))
            aks.Add(Ui.Buton(t.Islemler[0].Ad, "ana", "ileri", () => Sayfa(t.Islemler[0].Sayfa, new() { ["v"] = tablo, ["id"] = id.ToString(Inv) })));
        foreach (var (kod, (baslik, belgeTablosu)) in _app.Sema.Belgeler)
            if (belgeTablosu == tablo && _app.Davranis.Belgeler.ContainsKey(kod) && _app.Davranis.BelgeUygun(kod, k, _app))
                aks.Add(Ui.Buton(baslik, "ikincil", "yazdir", () => Yazdir(tablo, id, kod)));
        aks.Add(Ui.Buton("Düzenle", "ikincil", "duzenle", () => Duzenle(tablo, id)));
        aks.Add(Ui.Buton("Sil", "ikincil", "kapat", () => KayitSil(tablo, id)));

        var satirlar = t.Alanlar.Values.Select(a => (a.Baslik, (object)_app.Goster(tablo, a.Ad, k[a.Ad])))
            .Concat(_app.Davranis.SanalDegerler(tablo, k, _app).Select(s => (SanalBaslik(s.Alan), s.Deger as UIElement ?? (object)Hucre(s.Deger)))).ToArray();
        int yari = (satirlar.Length + 1) / 2;
        var p = Ui.Dikey(16, Baslik(t.Tekil + " — " + _app.GorunumAdi(tablo, id), t.Baslik + " #" + id, aks),
            Ui.Kart(Ui.Izgara(new[] { Ui.TanimListesi(satirlar[..yari]), Ui.TanimListesi(satirlar[yari..]) }, 2, 32, 340)));
        if (t.KalemTablosu is { } kt)
        {
            var kalemVarligi = _app.Varlik(kt);
            var kalemler = _app.Kalemler(tablo, id);
            var kalemGorunumu = Ui.Tablo(kalemVarligi.Alanlar.Values.Select(a => new TabloSutunu(a.Baslik, a.Tur is "tam" or "ondalik")),
                kalemler.Select(s => kalemVarligi.Alanlar.Values.Select(a => (object)_app.Goster(kt, a.Ad, s[a.Ad]))), null, null, "Kalem yok.", true, null, true);
            p.Children.Add(Ui.Kart(new ScrollViewer { Content = kalemGorunumu, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled }, kalemVarligi.Baslik));
        }
        if (_app.Davranis.Detaylar.TryGetValue(tablo, out var detay) && Guvenli(() => detay(k, _app), "Ayrıntı paneli") is { } u)
            p.Children.Add(u);
        return p;
    }

    private void KayitSil(string tablo, long id)
    {
        var t = _app.Varlik(tablo);
        if (!Ileti.Sor(t.Tekil + " \"" + _app.GorunumAdi(tablo, id) + "\" silinsin mi? Bu işlem geri alınamaz.", t.Tekil + " sil", "Sil", "Vazgeç")) return;
        if (!KayitIslemleri.Dene(_app, () => _app.Sil(tablo, id))) return;
        _app.Bildir("basari", t.Tekil + " silindi.");
        _simdiki = null;
        Liste(tablo, null);
        KayitIslemleri.Duyur(tablo, id);
    }

    // ------------------------------------------------------------------ edit form
    /// <summary>The new/edit form in a modal window; the saved record's id, or null when cancelled.</summary>
    private long? FormAc(string tablo, long? id, Dictionary<string, string> alanlar)
    {
        var t = _app.Varlik(tablo);
        Kayit k;
        if (id is { } mevcut)
        {
            k = _app.Bul(tablo, mevcut);
            if (k == null) { _app.Bildir("hata", t.Tekil + " kaydı bulunamadı."); return null; }
        }
        else
        {
            k = Varsayilanli(tablo);
            foreach (var (a, d) in alanlar ?? new Dictionary<string, string>())
                k[a] = d;
        }
        var refler = new Dictionary<string, List<SecimOgesi>>(StringComparer.Ordinal);
        var okuyucular = new List<(string Alan, Func<object> Oku)>();
        var ogeler = new List<(UIElement, int)>();
        foreach (var a in t.Alanlar.Values)
        {
            var (kutu, oku) = Girdi(tablo, a, k[a.Ad], a.Hesap != null || a.Toplam != null || t.BelgeNo?.Alan == a.Ad, refler);
            if (oku != null) okuyucular.Add((a.Ad, oku));
            ogeler.Add((Ui.Etiketli(a.Zorunlu ? a.Baslik + " *" : a.Baslik, kutu), a.Tur is "uzun_metin" or "coklu" ? 12 : 4));
        }
        var govde = Ui.Dikey(16, Ui.Form(ogeler.ToArray()));
        Func<List<Kayit>> kalemOku = null;
        if (t.KalemTablosu is { } kt)
        {
            (var panel, kalemOku) = KalemDuzenleyici(kt, id is { } i ? _app.Kalemler(tablo, i) : new List<Kayit>(), refler);
            govde.Children.Add(Ui.Bolum(_app.Varlik(kt).Baslik, panel));
        }

        var pencere = new Window
        {
            Title = id == null ? "Yeni " + t.Tekil.ToLower(Tr.Kultur) : t.Tekil + " düzenle — " + _app.GorunumAdi(tablo, id.Value),
            Width = 1000, Height = 760, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        if (IsLoaded) pencere.Owner = this;
        var hata = new ContentControl { Margin = new Thickness(0, 0, 0, 8) };
        long? sonuc = null;
        var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", () =>
        {
            var once = _app.Bildirimler.Count;
            long yeni = 0;
            if (KayitIslemleri.Dene(_app, () =>
            {
                var kayit = new Kayit();
                foreach (var (a, d) in alanlar ?? new Dictionary<string, string>())
                    if (!t.Alanlar.ContainsKey(a)) kayit[a] = d;
                foreach (var (a, oku) in okuyucular)
                    kayit[a] = oku();
                yeni = _app.Kaydet(tablo, kayit, id, kalemOku?.Invoke());
            }))
            { sonuc = yeni; pencere.Close(); }
            else
                hata.Content = Ui.Uyari(_app.Bildirimler.Count > once ? _app.Bildirimler[^1].Mesaj : "Kaydedilemedi.", "hata");
        });
        kaydet.IsDefault = true;
        var vazgec = Ui.Buton("Vazgeç", "ikincil", null, pencere.Close);
        vazgec.IsCancel = true;
        var alt = new Border
        {
            Padding = new Thickness(20, 10, 20, 12), BorderBrush = Ui.Cizgi, BorderThickness = new Thickness(0, 1, 0, 0),
            Child = Ui.Dikey(0, hata, Ui.Yatay(8, kaydet, vazgec)),
        };
        var kok = new DockPanel();
        DockPanel.SetDock(alt, Dock.Bottom);
        kok.Children.Add(alt);
        kok.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new Border { Padding = new Thickness(20), Child = govde } });
        pencere.Content = kok;
        pencere.ShowDialog();
        if (sonuc == null) return null;
        _app.Bildir("basari", t.Tekil + " kaydedildi.");
        KayitIslemleri.Duyur(tablo, sonuc);
        return sonuc;
    }

    /// <summary>A new record with the schema defaults and the registered defaults.</summary>
    private Kayit Varsayilanli(string tablo)
    {
        var k = new Kayit();
        foreach (var a in _app.Varlik(tablo).Alanlar.Values.Where(a => a.Varsayilan != null))
            k[a.Ad] = a.Varsayilan;
        if (_app.Davranis.Varsayilanlar.TryGetValue(tablo, out var l))
            foreach (var (alan, deger) in l)
                k[alan] = deger(_app);
        return k;
    }

    /// <summary>Lines as a simple editable table: one row of inputs per line, "Sil" per row, "Satır ekle".</summary>
    private (UIElement, Func<List<Kayit>>) KalemDuzenleyici(string kt, List<Kayit> kalemler, Dictionary<string, List<SecimOgesi>> refler)
    {
        var alanlar = _app.Varlik(kt).Alanlar.Values.ToList();
        var satirlar = new List<(Grid Satir, List<(string Alan, Func<object> Oku)> Okuyucular)>();
        var govde = new StackPanel();
        Grid.SetIsSharedSizeScope(govde, true);
        static Grid Satir(List<UIElement> hucreler)
        {
            var g = new Grid();
            for (int i = 0; i < hucreler.Count; i++)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "K" + i });
                if (hucreler[i] is FrameworkElement fe) fe.Margin = new Thickness(0, 2, 6, 2);
                Grid.SetColumn(hucreler[i], i);
                g.Children.Add(hucreler[i]);
            }
            return g;
        }
        govde.Children.Add(Satir(alanlar.Select(a => (UIElement)Ui.Yazi(a.Baslik, true, 12, true)).Append(new TextBlock()).ToList()));
        void Ekle(Kayit s)
        {
            var okuyucu = new List<(string, Func<object>)>();
            var hucreler = new List<UIElement>();
            foreach (var a in alanlar)
            {
                var (kutu, oku) = Girdi(kt, a, s[a.Ad], a.Hesap != null || a.Toplam != null, refler);
                if (kutu is TextBox { AcceptsReturn: true } tb) { tb.AcceptsReturn = false; tb.MinHeight = 0; }
                hucreler.Add(kutu);
                if (oku != null) okuyucu.Add((a.Ad, oku));
            }
            Grid g = null;
            hucreler.Add(Ui.Buton("Sil", "hayalet", "kapat", () => { govde.Children.Remove(g); satirlar.RemoveAll(x => x.Satir == g); }));
            g = Satir(hucreler);
            satirlar.Add((g, okuyucu));
            govde.Children.Add(g);
        }
        kalemler.ForEach(Ekle);
        var panel = Ui.Dikey(8,
            new ScrollViewer { Content = govde, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled },
            Ui.Buton("Satır ekle", "ikincil", "ekle", () => Ekle(Varsayilanli(kt))));
        // A row whose fields without a default (bools aside) are all empty is left out.
        var dolu = alanlar.Where(a => a.Tur != "bool" && a.Varsayilan == null && a.Hesap == null).Select(a => a.Ad).ToList();
        return (panel, () => satirlar.Select(s =>
        {
            var k = new Kayit();
            foreach (var (a, oku) in s.Okuyucular) k[a] = oku();
            return k;
        }).Where(k => dolu.Count == 0 || dolu.Any(a => !Cevir.Bos(k[a]))).ToList());
    }

    /// <summary>One input for a field and how to read it back (null reader = read-only, not saved).</summary>
    private (FrameworkElement Kutu, Func<object> Oku) Girdi(string tablo, AlanTanimi a, object deger, bool salt, Dictionary<string, List<SecimOgesi>> refler)
    {
        if (salt)
            return (new TextBox { Text = _app.Goster(tablo, a.Ad, deger), IsReadOnly = true, Background = Ui.Firca("acik"), Padding = new Thickness(4, 3, 4, 3), MinWidth = 80 }, null);
        switch (a.Tur)
        {
            case "secim":
            case "ref" when a.Hedef != null:
            {
                var secili = Cevir.Bos(deger) ? null : a.Tur == "ref" ? Cevir.Tam(deger).ToString(Inv) : Cevir.Metin(deger);
                var liste = new List<SecimOgesi> { new(null, "—") };
                liste.AddRange(a.Tur == "secim" ? a.Secenekler.Select(s => new SecimOgesi(s.Key, s.Value)) : RefOgeleri(a.Hedef, refler));
                if (secili != null && liste.All(o => o.Deger != secili))
                    liste.Add(new SecimOgesi(secili, a.Tur == "ref" ? _app.GorunumAdi(a.Hedef, Cevir.Tam(deger)) : secili));
                var cb = new ComboBox { ItemsSource = liste, DisplayMemberPath = nameof(SecimOgesi.Metin), MinWidth = 150, Padding = new Thickness(6, 3, 6, 3) };
                TextSearch.SetTextPath(cb, nameof(SecimOgesi.Metin));
                cb.SelectedIndex = Math.Max(0, liste.FindIndex(o => o.Deger == secili));
                return (cb, () => cb.SelectedItem is SecimOgesi { Deger: { } d } ? a.Tur == "ref" ? Cevir.Tam(d) : d : null);
            }
            case "coklu" when a.Secenekler.Count > 0:
            {
                var secilen = Cevir.Metin(deger).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                var kutular = a.Secenekler.Select(s => (s.Key, s.Value)).Concat(secilen.Where(x => !a.Secenekler.ContainsKey(x)).Select(x => (x, x)))
                    .Select(s => new CheckBox { Content = s.Item2, Tag = s.Item1, IsChecked = secilen.Contains(s.Item1), Margin = new Thickness(0, 3, 14, 3) }).ToList();
                var wp = new WrapPanel();
                kutular.ForEach(c => wp.Children.Add(c));
                return (wp, () => kutular.Any(c => c.IsChecked == true) ? string.Join(",", kutular.Where(c => c.IsChecked == true).Select(c => (string)c.Tag)) : null);
            }
            case "bool":
            {
                var cb = new CheckBox { IsChecked = Cevir.Bool(deger), VerticalAlignment = VerticalAlignment.Center };
                return (cb, () => cb.IsChecked == true ? 1L : 0L);
            }
            case "tarih":
            {
                var dp = new DatePicker { SelectedDate = Cevir.Tarih(deger)?.Date, MinWidth = 120 };
                return (dp, () => dp.SelectedDate?.ToString("yyyy-MM-dd", Inv));
            }
        }
        var kutu = new TextBox { Padding = new Thickness(4, 3, 4, 3), MinWidth = 80 };
        switch (a.Tur)
        {
            case "zaman":
                kutu.Text = Cevir.Tarih(deger)?.ToString("yyyy-MM-dd HH:mm", Inv) ?? "";
                kutu.ToolTip = "yyyy-AA-gg SS:dd";
                return (kutu, () => string.IsNullOrWhiteSpace(kutu.Text) ? null
                    : (Cevir.Tarih(kutu.Text) ?? throw new Hata(a.Baslik + ": tarih-saat okunamadı (" + kutu.Text + ").")).ToString("yyyy-MM-dd HH:mm:ss", Inv));
            case "tam":
            case "ondalik":
                kutu.Text = Cevir.SayisalMi(deger) ? Cevir.Ondalik(deger).ToString("0.##########", Tr.Kultur) : "";
                kutu.TextAlignment = TextAlignment.Right;
                return (kutu, () =>
                {
                    if (string.IsNullOrWhiteSpace(kutu.Text)) return null;
                    var d = Tr.SayiCoz(kutu.Text) ?? throw new Hata(a.Baslik + ": sayı okunamadı (" + kutu.Text + ").");
                    return a.Tur == "tam" ? (object)(long)Math.Round(d, MidpointRounding.AwayFromZero) : d;
                });
            case "uzun_metin":
                kutu.AcceptsReturn = true;
                kutu.TextWrapping = TextWrapping.Wrap;
                kutu.MinHeight = 60;
                break;
        }
        kutu.Text = Cevir.Metin(deger);
        return (kutu, () => string.IsNullOrWhiteSpace(kutu.Text) ? null : kutu.Text.Trim());
    }

    /// <summary>The target table's records (first 300) by display name; one list per form.</summary>
    private List<SecimOgesi> RefOgeleri(string hedef, Dictionary<string, List<SecimOgesi>> refler)
    {
        if (!refler.TryGetValue(hedef, out var l))
            refler[hedef] = l = _app.Listele(hedef, null, null, SecimSiniri).Select(r => new SecimOgesi(r.Id.ToString(Inv), _app.GorunumAdi(hedef, r.Id))).ToList();
        return l;
    }

    // ------------------------------------------------------------------ tools
    private void DemoYukle()
    {
        var yukle = _app.Davranis.DemoYukle;
        if (yukle == null) { _app.Bildir("uyari", "Bu sektör için örnek veri tanımlı değil."); return; }
        if (_app.Sema.Tablolar.Keys.Any(t => _app.Say(t, null) > 0)) { _app.Bildir("uyari", "Örnek veri yalnızca boş bir veritabanına yüklenebilir; bu veritabanında kayıt var."); return; }
        bool ok;
        Mouse.OverrideCursor = Cursors.Wait;
        try { ok = KayitIslemleri.Dene(_app, () => _app.Db.Islem(() => yukle(_app))); }
        finally { Mouse.OverrideCursor = null; }
        if (!ok) return;
        _app.Bildir("basari", "Örnek veri yüklendi.");
        Goster(new Gorunum(AnaSayfa, null, true));
    }

    private UIElement Denetimler()
    {
        var satirlar = new List<object[]>();
        int gecti = 0;
        foreach (var (ad, kontrol) in _app.Davranis.Testler)
        {
            bool ok;
            string not = "";
            try { ok = kontrol(_app); }
            catch (Exception e) { ok = false; not = e.Message; }
            if (ok) gecti++;
            satirlar.Add(new object[] { ad, Ui.Rozet(ok ? "geçti" : "kaldı", ok ? "yesil" : "kirmizi"), not });
        }
        return Ui.Dikey(0, Baslik("Öz denetimler", gecti + " / " + satirlar.Count + " geçti", new[] { Ui.Buton("Yeniden çalıştır", "ikincil", "onay", Ciz) }),
            Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Denetim", false, "*"), new TabloSutunu("Sonuç"), new TabloSutunu("Açıklama", false, "*") },
                satirlar, null, null, "Kayıtlı öz denetim yok.")));
    }

    private UIElement Senaryolar()
    {
        var p = Ui.Dikey(10);
        foreach (var s in _sektor.EkranSenaryolari(_app))
        {
            var hedef = s.Hedef ?? "";
            var rapor = hedef.StartsWith("r:", StringComparison.Ordinal);
            var kod = hedef.Length > 2 && hedef[1] == ':' ? hedef[2..] : hedef;
            var prm = SayfaBaglami.Parametrele(s.Parametreler);
            var ad = (rapor ? _app.Sema.Raporlar : _app.Sema.Sayfalar).GetValueOrDefault(kod, kod);
            var btn = Ui.Buton(s.Ad, "ikincil", "ileri", () => { if (rapor) Rapor(kod, prm); else Sayfa(kod, prm); });
            p.Children.Add(Ui.Yatay(12, btn, Ui.Yazi((rapor ? "Rapor: " : "Sayfa: ") + ad + (prm.Count > 0 ? "  (" + string.Join(", ", prm.Select(x => x.Key + "=" + x.Value)) + ")" : ""), true)));
        }
        return Ui.Dikey(0, Baslik("Ekran senaryoları", "Sektörün örnek ekranları, parametreleriyle", null),
            p.Children.Count == 0 ? Ui.Bos("Senaryo yok (örnek veri yüklü mü?).") : Ui.Kart(p));
    }

    /// <summary>The mail settings that Posta reads and the company details printed on every document's header.</summary>
    private UIElement Ayarlar()
    {
        var kutular = new Dictionary<string, TextBox>();
        UIElement Kisim(string baslik, params (string Anahtar, string Etiket)[] alanlar)
        {
            var p = Ui.Dikey(4);
            foreach (var (anahtar, etiket) in alanlar)
            {
                kutular[anahtar] = new TextBox { Text = _app.Ayar(anahtar, ""), Padding = new Thickness(4, 3, 4, 3), Width = 360, HorizontalAlignment = HorizontalAlignment.Left };
                p.Children.Add(Ui.Etiketli(etiket, kutular[anahtar]));
            }
            return Ui.Kart(p, baslik);
        }
        var eposta = Kisim("E-posta", ("smtp_sunucu", "SMTP sunucusu"), ("smtp_port", "Port"), ("smtp_kullanici", "Kullanıcı adı"),
            ("smtp_sifre", "Şifre"), ("smtp_gonderen", "Gönderen adresi"), ("smtp_ssl", "SSL (1 / 0)"));
        var firma = Kisim("Firma", ("firma_adi", "Firma adı"), ("firma_adres", "Adres"), ("firma_telefon", "Telefon"),
            ("firma_eposta", "E-posta"), ("firma_vergi_dairesi", "Vergi dairesi"), ("firma_vergi_no", "Vergi no"));
        var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", () =>
        {
            foreach (var (anahtar, kutu) in kutular)
                _app.AyarYaz(anahtar, kutu.Text.Trim());
            _app.Bildir("basari", "Ayarlar kaydedildi.");
        });
        return Ui.Dikey(0, Baslik("Ayarlar", "E-posta ve firma bilgileri", new[] { kaydet }), Ui.Dikey(16, eposta, firma));
    }

    private UIElement GirisEkrani()
    {
        var kim = _app.Kimlik;
        if (kim.KullaniciId != null)
        {
            var cikis = Ui.Buton("Çıkış yap", "ikincil", "kapat", () => { kim.Cikis(); KullaniciYaz(); _app.Bildir("bilgi", "Oturum kapatıldı."); Ciz(); });
            return Ui.Dikey(0, Baslik("Giriş", "Oturum açık", null),
                Ui.Kart(Ui.Dikey(14, Ui.TanimListesi(("Kullanıcı", kim.KullaniciAdSoyad), ("Rol", kim.Rol)), cikis)));
        }
        var eposta = new TextBox { Padding = new Thickness(4, 3, 4, 3), Width = 300, HorizontalAlignment = HorizontalAlignment.Left };
        var sifre = new PasswordBox { Padding = new Thickness(4, 3, 4, 3), Width = 300, HorizontalAlignment = HorizontalAlignment.Left };
        var giris = Ui.Buton("Giriş yap", "ana", null, () =>
        {
            if (!kim.GirisYap(eposta.Text.Trim(), sifre.Password)) { _app.Bildir("hata", "E-posta ya da şifre hatalı."); return; }
            KullaniciYaz();
            _app.Bildir("basari", "Hoş geldiniz, " + kim.KullaniciAdSoyad + ".");
            Ciz();
        });
        giris.IsDefault = true;
        return Ui.Dikey(0, Baslik("Giriş", "Oturum açılmadığında program tam yetkiyle çalışır.", null),
            Ui.Kart(Ui.Dikey(12, Ui.Etiketli("E-posta", eposta), Ui.Etiketli("Şifre", sifre), giris)));
    }
}
