// Stand-in for the CY platform's UI layer (namespace CY.Arayuz): the `Ui` factory the screens are
// built with, and its controls (tables, inputs, charts). Plain WPF controls made in code, no XAML.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>A table column; <c>Genislik</c> is a grid width: "Auto", "*", "2*" or pixels ("34").</summary>
public record TabloSutunu(string Baslik, bool Sayisal = false, string Genislik = "Auto");

public record SecimOgesi(string Deger, string Metin);

/// <summary>A form field's width; the value is its span of the form's 12 columns.</summary>
public enum AlanGenisligi { Ceyrek = 3, Ucte = 4, Yarim = 6, IkiUcte = 8 }

public static class Ui
{
    // ------------------------------------------------------------------ colours and icons
    private static readonly Dictionary<string, Color> Renkler = new(StringComparer.Ordinal)
    {
        ["ana"] = Renk("#1D4ED8"), ["mavi"] = Renk("#2563EB"), ["bilgi"] = Renk("#2563EB"),
        ["yesil"] = Renk("#15803D"), ["basari"] = Renk("#15803D"), ["kirmizi"] = Renk("#DC2626"),
        ["hata"] = Renk("#DC2626"), ["DangerBrush"] = Renk("#DC2626"), ["sari"] = Renk("#CA8A04"),
        ["uyari"] = Renk("#D97706"), ["turuncu"] = Renk("#EA580C"), ["mor"] = Renk("#7C3AED"),
        ["turkuaz"] = Renk("#0D9488"), ["gri"] = Renk("#6B7280"), ["MutedBrush"] = Renk("#6B7280"),
        ["cizgi"] = Renk("#E5E7EB"), ["acik"] = Renk("#F3F4F6"),
    };

    private static readonly Dictionary<string, string> Ikonlar = new(StringComparer.Ordinal)
    {
        ["onay"] = "✔", ["hesap"] = "∑", ["yazdir"] = "⎙", ["kaydet"] = "💾", ["excel"] = "▦", ["ekle"] = "+",
        ["alev"] = "🔥", ["liste"] = "☰", ["kapat"] = "✖", ["sepet"] = "🛒", ["posta"] = "✉", ["pdf"] = "📄",
        ["belge"] = "📄", ["kamyon"] = "🚚", ["indir"] = "⬇", ["ileri"] = "→", ["geri"] = "←", ["grafik"] = "📊",
        ["gonder"] = "➤", ["filtre"] = "⚲", ["etiket"] = "🏷", ["duzenle"] = "✎", ["arsiv"] = "🗄", ["alet"] = "🔧",
        ["uyari"] = "⚠", ["saat"] = "⏱", ["takvim"] = "📅", ["para"] = "₺", ["yuzde"] = "%", ["kutu"] = "📦",
        ["damla"] = "💧", ["laboratuvar"] = "⚗", ["olcu"] = "📏", ["artis"] = "📈",
    };

    private static Color Renk(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    internal static SolidColorBrush Firca(string? renk, byte alfa = 255)
    {
        var c = renk != null && Renkler.TryGetValue(renk, out var r) ? r : Renkler["gri"];
        var f = new SolidColorBrush(Color.FromArgb(alfa, c.R, c.G, c.B));
        f.Freeze();
        return f;
    }

    internal static readonly Brush Soluk = Firca("gri"), Cizgi = Firca("cizgi"), Zemin = Brushes.White;

    private static string Ikon(string? ad) => ad != null && Ikonlar.TryGetValue(ad, out var i) ? i : "";

    // ------------------------------------------------------------------ layout
    public static StackPanel Dikey(double aralik, params UIElement?[] ogeler) => Yigin(Orientation.Vertical, aralik, ogeler);
    public static StackPanel Yatay(double aralik, params UIElement?[] ogeler) => Yigin(Orientation.Horizontal, aralik, ogeler);

    private static StackPanel Yigin(Orientation yon, double aralik, UIElement?[] ogeler)
    {
        var p = new AralikliYigin { Orientation = yon, Aralik = aralik };
        foreach (var o in ogeler)
            if (o != null)
                p.Children.Add(o);
        return p;
    }

    /// <summary>Items in <paramref name="sutun"/> equal columns; with a minimum width, fewer columns when narrow.</summary>
    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun, double aralik = 12, double minGenislik = 0) =>
        IzgaraKur(ogeler, sutun, aralik, minGenislik, false);

    /// <summary>Like <see cref="Izgara"/>, but the rows are balanced (5 items in 4 columns → 3 + 2).</summary>
    public static UIElement DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun, double aralik, double minGenislik) =>
        IzgaraKur(ogeler, sutun, aralik, minGenislik, true);

    public static UIElement DengeliIzgara(params UIElement[] ogeler) => IzgaraKur(ogeler, ogeler.Length, 12, 180, true);

    private static UIElement IzgaraKur(IEnumerable<UIElement> ogeler, int sutun, double aralik, double minGenislik, bool dengeli)
    {
        var p = new IzgaraPaneli { Sutun = Math.Max(1, sutun), Aralik = aralik, MinGenislik = minGenislik, Dengeli = dengeli };
        foreach (var o in ogeler)
            if (o != null)
                p.Children.Add(o);
        return p;
    }

    public static FrameworkElement Kart(UIElement? icerik, string? baslik = null, UIElement? sagUst = null, string? aciklama = null)
    {
        var govde = Dikey(12);
        if (baslik != null || sagUst != null || aciklama != null)
        {
            var ust = new Grid();
            ust.ColumnDefinitions.Add(new ColumnDefinition());
            ust.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ust.Children.Add(Dikey(2, baslik == null ? null : Yazi(baslik, false, 15, true, true),
                aciklama == null ? null : Yazi(aciklama, true, 12, false, true)));
            if (sagUst != null)
            {
                Grid.SetColumn(sagUst, 1);
                if (sagUst is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Top;
                ust.Children.Add(sagUst);
            }
            govde.Children.Add(ust);
        }
        if (icerik != null) govde.Children.Add(icerik);
        return new Border
        {
            Background = Zemin, BorderBrush = Cizgi, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16), Child = govde,
        };
    }

    public static UIElement Bolum(string baslik, UIElement icerik) => Dikey(8, UstBaslik(baslik), icerik);

    public static UIElement Form(params (UIElement Alan, AlanGenisligi Genislik)[] alanlar) =>
        Form(alanlar.Select(a => (a.Alan, (int)a.Genislik)).ToArray());

    /// <summary>Fields laid left to right on a 12-column grid; <c>int</c> = columns spanned.</summary>
    public static UIElement Form(params (UIElement Alan, int Genislik)[] alanlar)
    {
        var g = new Grid();
        for (int i = 0; i < 12; i++) g.ColumnDefinitions.Add(new ColumnDefinition());
        int satir = -1, sutun = 12;
        foreach (var (alan, genislik) in alanlar)
        {
            int kapla = Math.Clamp(genislik, 1, 12);
            if (sutun + kapla > 12)
            {
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                satir++;
                sutun = 0;
            }
            var kap = new Border { Padding = new Thickness(0, 0, 12, 10), Child = alan };
            Grid.SetRow(kap, satir);
            Grid.SetColumn(kap, sutun);
            Grid.SetColumnSpan(kap, kapla);
            g.Children.Add(kap);
            sutun += kapla;
        }
        return g;
    }

    // ------------------------------------------------------------------ text and badges
    public static TextBlock Yazi(string metin, bool soluk = false, double punto = 13, bool kalin = false, bool sar = false) => new()
    {
        Text = metin, FontSize = punto, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = soluk ? Soluk : Brushes.Black, TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap,
    };

    public static UIElement Kalin(string metin) => Yazi(metin, false, 13, true);

    public static UIElement UstBaslik(string metin)
    {
        var y = Yazi(metin, false, 15, true, true);
        y.Margin = new Thickness(0, 6, 0, 0);
        return y;
    }

    public static UIElement Ipucu(string metin) => Yazi(metin, true, 12, false, true);

    /// <summary>A notice box; <paramref name="tur"/> is basari, uyari, hata or bilgi.</summary>
    public static UIElement Uyari(string metin, string tur = "uyari") => new Border
    {
        Background = Firca(tur, 0x1F), BorderBrush = Firca(tur), BorderThickness = new Thickness(3, 0, 0, 0),
        CornerRadius = new CornerRadius(4), Padding = new Thickness(12, 8, 12, 8), Child = Yazi(metin, false, 13, false, true),
    };

    public static UIElement IkiSatir(string ust, string alt, bool kalin = false, string? renk = null)
    {
        var a = Yazi(alt, renk == null, 11.5, false, true);
        if (renk != null) a.Foreground = Firca(renk);
        return Dikey(1, Yazi(ust, false, 13, kalin, true), a);
    }

    public static UIElement Rozet(string metin, string renk, bool dolu = false) => new Border
    {
        Background = dolu ? Firca(renk) : Firca(renk, 0x22), CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 2),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = metin, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = dolu ? Brushes.White : Firca(renk) },
    };

    /// <summary>A badge showing a choice field's label; the colour follows the value's meaning.</summary>
    public static UIElement SecimRozeti(Uygulama app, string tablo, string alan, object deger)
    {
        var d = Cevir.Metin(deger);
        var renk = d.Length == 0 ? "gri"
            : new[] { "red", "iptal", "degil", "hurda", "gecik", "hata" }.Any(d.Contains) ? "kirmizi"
            : new[] { "uygun", "kabul", "onay", "tamam", "kapandi", "teslim", "gonderildi" }.Any(d.Contains) ? "yesil"
            : new[] { "bekl", "hazir", "duzelt", "taslak", "plan", "temizle" }.Any(d.Contains) ? "sari" : "mavi";
        var metin = app.Goster(tablo, alan, deger);
        return Rozet(metin.Length == 0 ? "—" : metin, renk);
    }

    public static UIElement Baglanti(string metin, Action tikla)
    {
        var h = new Hyperlink(new Run(metin));
        h.Click += (_, _) => tikla();
        return new TextBlock(h) { FontSize = 13 };
    }

    public static UIElement Bos(string mesaj, string? icon = null, UIElement? content = null)
    {
        var p = Dikey(10, icon == null ? null : new TextBlock { Text = Ikon(icon), FontSize = 28, Foreground = Soluk, HorizontalAlignment = HorizontalAlignment.Center },
            new TextBlock { Text = mesaj, FontSize = 13, Foreground = Soluk, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 520 },
            content);
        if (content is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Center;
        p.HorizontalAlignment = HorizontalAlignment.Center;
        p.Margin = new Thickness(16, 20, 16, 20);
        return p;
    }

    public static UIElement Istatistik(string baslik, string deger, string? icon = null, string? renk = null, string? aciklama = null, Action? tikla = null)
    {
        var simge = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(20), Background = Firca(renk ?? "ana", 0x22), VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 12, 0), Visibility = icon == null ? Visibility.Collapsed : Visibility.Visible,
            Child = new TextBlock { Text = Ikon(icon), FontSize = 18, Foreground = Firca(renk ?? "ana"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        var yazilar = Dikey(2, Yazi(baslik, true, 12, false, true), Yazi(deger, false, 20, true, true),
            aciklama == null ? null : Yazi(aciklama, true, 11.5, false, true));
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(yazilar, 1);
        g.Children.Add(simge);
        g.Children.Add(yazilar);
        var kart = new Border { Background = Zemin, BorderBrush = Cizgi, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14), Child = g };
        Tiklanir(kart, tikla);
        return kart;
    }

    private static void Tiklanir(Border b, Action? tikla, Brush? normal = null)
    {
        if (tikla == null) return;
        normal ??= b.Background;
        var uzerinde = Firca("acik");
        b.Cursor = Cursors.Hand;
        b.MouseEnter += (_, _) => b.Background = uzerinde;
        b.MouseLeave += (_, _) => b.Background = normal;
        b.MouseLeftButtonUp += (_, _) => tikla();
    }

    /// <summary>Label/value pairs; a value is text or a UIElement.</summary>
    public static UIElement TanimListesi(params (string Etiket, object? Deger)[] satirlar)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < satirlar.Length; i++)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var etiket = Yazi(satirlar[i].Etiket, true, 12.5);
            etiket.Margin = new Thickness(0, 3, 16, 3);
            var deger = satirlar[i].Deger as UIElement ?? Yazi(Cevir.Bos(satirlar[i].Deger) ? "—" : Cevir.Metin(satirlar[i].Deger), false, 13, false, true);
            var kap = new Border { Padding = new Thickness(0, 3, 0, 3), Child = deger };
            Grid.SetRow(etiket, i);
            Grid.SetRow(kap, i);
            Grid.SetColumn(kap, 1);
            g.Children.Add(etiket);
            g.Children.Add(kap);
        }
        return g;
    }

    public static UIElement ListeOgesi(string baslik, string alt, string renk, string sag, Action tikla)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var yazi = Dikey(2, Yazi(baslik, false, 13, true, true), Yazi(alt, true, 12, false, true));
        yazi.Margin = new Thickness(10, 0, 8, 0);
        var sagYazi = Yazi(sag, true, 11.5);
        Grid.SetColumn(yazi, 1);
        Grid.SetColumn(sagYazi, 2);
        g.Children.Add(new Border { Background = Firca(renk), CornerRadius = new CornerRadius(2) });
        g.Children.Add(yazi);
        g.Children.Add(sagYazi);
        var b = new Border { Background = Zemin, Padding = new Thickness(6, 8, 8, 8), CornerRadius = new CornerRadius(6), Child = g };
        Tiklanir(b, tikla);
        return b;
    }

    public static UIElement IlerlemeCubugu(double oran, string renk, double yukseklik)
    {
        oran = double.IsFinite(oran) ? Math.Clamp(oran, 0, 1) : 0;
        var g = new Grid { Height = yukseklik };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(oran, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - oran, GridUnitType.Star) });
        var iz = new Border { Background = Cizgi, CornerRadius = new CornerRadius(yukseklik / 2) };
        Grid.SetColumnSpan(iz, 2);
        g.Children.Add(iz);
        g.Children.Add(new Border { Background = Firca(renk), CornerRadius = new CornerRadius(yukseklik / 2) });
        return g;
    }

    /// <summary>A row of mutually exclusive buttons; the selected one is highlighted.</summary>
    public static UIElement Segment(IEnumerable<(string Metin, bool Secili, Action Tikla)> secenekler) =>
        Yatay(4, secenekler.Select(s => (UIElement)Buton(s.Metin, s.Secili ? "ana" : "ikincil", null, s.Tikla)).ToArray());

    // ------------------------------------------------------------------ charts
    /// <summary>A bar chart; <paramref name="bicim"/> formats values: sayi, para or yuzde.</summary>
    public static UIElement CubukGrafik(IEnumerable<(string, double)> veri, string bicim, double yukseklik, string? renk = null) =>
        new GrafikTuvali(veri.ToList(), bicim, renk ?? "ana", false) { Height = yukseklik };

    public static UIElement AlanGrafik(IEnumerable<(string, double)> veri, string bicim, double yukseklik, string? renk = null) =>
        new GrafikTuvali(veri.ToList(), bicim, renk ?? "ana", true) { Height = yukseklik };

    // ------------------------------------------------------------------ table
    /// <summary>
    /// A table. Cells are text or UIElements; <paramref name="altSatir"/> is a totals row; <paramref name="satirTik"/>
    /// gets the clicked row's index; <paramref name="bos"/> shows when there are no rows; <paramref name="dolgula"/>
    /// shades every other row; <paramref name="vurgula"/> (a row index) highlights a row; <paramref name="sikisik"/>
    /// makes the rows tighter.
    /// </summary>
    public static TabloGorunumu Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar,
        IReadOnlyList<object?>? altSatir = null, Action<int>? satirTik = null, string? bos = null,
        bool dolgula = false, object? vurgula = null, bool sikisik = false) =>
        new(sutunlar.ToList(), satirlar.Select(s => s.ToList()).ToList(), altSatir, satirTik, bos, dolgula, vurgula as int?, sikisik);

    // ------------------------------------------------------------------ buttons and inputs
    /// <summary>A button; <paramref name="stil"/> is ana, ikincil, hayalet or basari.</summary>
    public static Button Buton(string metin, string stil, string? icon, Action tikla)
    {
        (Brush zemin, Brush yazi, Brush kenar) = stil switch
        {
            "ana" or "basari" => (Firca(stil), Brushes.White, Firca(stil)),
            "hayalet" => (Brushes.Transparent, Firca("ana"), Brushes.Transparent),
            _ => (Firca("acik"), Brushes.Black, Cizgi),
        };
        var b = new Button
        {
            Content = Yatay(6, Ikon(icon) is { Length: > 0 } i ? new TextBlock { Text = i } : null, new TextBlock { Text = metin }),
            Background = zemin, Foreground = yazi, BorderBrush = kenar, Padding = new Thickness(12, 6, 12, 6),
            Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        };
        b.Click += (_, _) => tikla();
        return b;
    }

    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili = null, string? bos = null) =>
        new(etiket, ogeler, secili, bos);

    public static SecimAlani Secim(string? etiket, IEnumerable<KeyValuePair<string, string>> ogeler, string? secili = null, string? bos = null) =>
        new(etiket, ogeler.Select(o => new SecimOgesi(o.Key, o.Value)), secili, bos);

    /// <summary>
    /// A number input: <paramref name="basamak"/> decimals, a unit after the box, a placeholder hint, bounds,
    /// and <paramref name="varsayilan"/> when <paramref name="deger"/> is empty (read from a record as 0).
    /// </summary>
    public static SayiAlani Sayi(string? etiket, decimal? deger, int basamak = 0, string? birim = null, bool zorunlu = false,
        string? ipucu = null, decimal? enAz = null, decimal? varsayilan = null, decimal? enCok = null) =>
        new(etiket, deger is null or 0 ? varsayilan ?? deger : deger, basamak, birim, zorunlu, ipucu, enAz, enCok);

    public static MetinAlani Metin(string? etiket, string? deger, string? ipucu = null) => new(etiket, deger, ipucu);

    public static TarihAlani Tarih(string? etiket = null, DateTime? varsayilan = null) => new(etiket, varsayilan);

    public static ParaAlani Para(string? etiket, decimal? deger) => new(etiket, deger);

    public static OnayKutusu OnayKutusu(string? etiket, bool deger = false, string? ipucu = null) => new(etiket, deger, ipucu);

    /// <summary>A labelled field: label above, the input, the unit to its right.</summary>
    internal static UIElement Etiketli(string? etiket, UIElement girdi, string? birim = null)
    {
        if (birim != null)
        {
            var d = new DockPanel();
            var b = Yazi(birim, true, 12.5);
            b.Margin = new Thickness(6, 0, 0, 0);
            b.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(b, Dock.Right);
            d.Children.Add(b);
            d.Children.Add(girdi);
            girdi = d;
        }
        if (etiket == null) return girdi;
        var e = Yazi(etiket, true, 12);
        e.Margin = new Thickness(0, 0, 0, 4);
        return Dikey(0, e, girdi);
    }

    /// <summary>A text box with a grey placeholder shown while it is empty.</summary>
    internal static UIElement YerTutucu(TextBox kutu, string? ipucu)
    {
        kutu.Padding = new Thickness(4, 3, 4, 3);
        if (string.IsNullOrEmpty(ipucu)) return kutu;
        kutu.ToolTip = ipucu;
        var yer = new TextBlock
        {
            Text = ipucu, Foreground = Soluk, FontSize = 12, IsHitTestVisible = false, Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            Visibility = kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed,
        };
        kutu.TextChanged += (_, _) => yer.Visibility = kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var g = new Grid();
        g.Children.Add(kutu);
        g.Children.Add(yer);
        return g;
    }
}

/// <summary>A stack panel that leaves <see cref="Aralik"/> between its visible children.</summary>
internal sealed class AralikliYigin : StackPanel
{
    public double Aralik { get; set; }

    protected override Size MeasureOverride(Size alan)
    {
        bool dikey = Orientation == Orientation.Vertical;
        var sinir = dikey ? new Size(alan.Width, double.PositiveInfinity) : new Size(double.PositiveInfinity, alan.Height);
        double ana = 0, capraz = 0;
        int n = 0;
        foreach (UIElement c in InternalChildren)
        {
            c.Measure(sinir);
            if (c.Visibility == Visibility.Collapsed) continue;
            ana += (n++ > 0 ? Aralik : 0) + (dikey ? c.DesiredSize.Height : c.DesiredSize.Width);
            capraz = Math.Max(capraz, dikey ? c.DesiredSize.Width : c.DesiredSize.Height);
        }
        return dikey ? new Size(capraz, ana) : new Size(ana, capraz);
    }

    protected override Size ArrangeOverride(Size boyut)
    {
        bool dikey = Orientation == Orientation.Vertical;
        double konum = 0;
        int n = 0;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            if (n++ > 0) konum += Aralik;
            var d = c.DesiredSize;
            c.Arrange(dikey ? new Rect(0, konum, boyut.Width, d.Height) : new Rect(konum, 0, d.Width, boyut.Height));
            konum += dikey ? d.Height : d.Width;
        }
        return boyut;
    }
}

/// <summary>Equal-width cells, row by row; with <see cref="MinGenislik"/> the column count drops when narrow.</summary>
internal sealed class IzgaraPaneli : Panel
{
    public int Sutun { get; set; } = 1;
    public double Aralik { get; set; }
    public double MinGenislik { get; set; }
    public bool Dengeli { get; set; }

    private List<UIElement> Gorunen => InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();

    private int Kolon(double genislik, int adet)
    {
        int n = Sutun;
        if (MinGenislik > 0 && double.IsFinite(genislik))
            n = Math.Clamp((int)((genislik + Aralik) / (MinGenislik + Aralik)), 1, Sutun);
        if (Dengeli && adet > 0)
        {
            int satir = (adet + n - 1) / n;
            n = (adet + satir - 1) / satir;
        }
        return Math.Max(1, n);
    }

    private double Hucre(double genislik, int n) => Math.Max(0, (genislik - (n - 1) * Aralik) / n);

    protected override Size MeasureOverride(Size alan)
    {
        var ogeler = Gorunen;
        int n = Kolon(alan.Width, ogeler.Count);
        double w = double.IsFinite(alan.Width) ? Hucre(alan.Width, n) : double.PositiveInfinity, yukseklik = 0, enGenis = 0;
        foreach (UIElement c in InternalChildren) c.Measure(new Size(w, double.PositiveInfinity));
        for (int i = 0; i < ogeler.Count; i += n)
            yukseklik += (i > 0 ? Aralik : 0) + ogeler.Skip(i).Take(n).Max(c => c.DesiredSize.Height);
        foreach (var c in ogeler) enGenis = Math.Max(enGenis, c.DesiredSize.Width);
        return new Size(double.IsFinite(alan.Width) ? alan.Width : enGenis * n + (n - 1) * Aralik, yukseklik);
    }

    protected override Size ArrangeOverride(Size boyut)
    {
        var ogeler = Gorunen;
        int n = Kolon(boyut.Width, ogeler.Count);
        double w = Hucre(boyut.Width, n), y = 0;
        for (int i = 0; i < ogeler.Count; i += n)
        {
            var satir = ogeler.Skip(i).Take(n).ToList();
            double h = satir.Max(c => c.DesiredSize.Height);
            for (int j = 0; j < satir.Count; j++) satir[j].Arrange(new Rect(j * (w + Aralik), y, w, h));
            y += h + Aralik;
        }
        return boyut;
    }
}

/// <summary>A bar or area chart drawn on a canvas, redrawn when its size changes.</summary>
internal sealed class GrafikTuvali : Canvas
{
    private readonly List<(string Etiket, double Deger)> _veri;
    private readonly string _bicim, _renk;
    private readonly bool _alan;

    public GrafikTuvali(List<(string, double)> veri, string bicim, string renk, bool alan)
    {
        _veri = veri;
        _bicim = bicim;
        _renk = renk;
        _alan = alan;
        MinWidth = 160;
        ClipToBounds = true;
    }

    private string Bicimle(double v) => _bicim switch
    {
        "para" => Tr.ParaBicim((decimal)v),
        "yuzde" => "%" + Tr.SayiBicim(v, 1),
        _ => Tr.SayiBicim(v, Math.Abs(v) < 10 && v % 1 != 0 ? 1 : 0),
    };

    private void Yaz(string metin, double x, double y, double genislik, TextAlignment hiza = TextAlignment.Center)
    {
        var t = new TextBlock { Text = metin, FontSize = 10.5, Foreground = Ui.Soluk, Width = genislik, TextAlignment = hiza, TextTrimming = TextTrimming.CharacterEllipsis };
        SetLeft(t, x);
        SetTop(t, y);
        Children.Add(t);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo bilgi)
    {
        base.OnRenderSizeChanged(bilgi);
        Children.Clear();
        double w = ActualWidth, h = ActualHeight, ust = 16, alt = 18, cizim = Math.Max(1, h - ust - alt);
        if (_veri.Count == 0 || w <= 0) return;
        double enBuyuk = Math.Max(_veri.Max(v => v.Deger), 1e-9);
        double Y(double v) => ust + cizim * (1 - Math.Max(0, v) / enBuyuk);
        if (!_alan)
        {
            double dilim = w / _veri.Count, cubuk = Math.Min(48, dilim * 0.6);
            for (int i = 0; i < _veri.Count; i++)
            {
                var (etiket, deger) = _veri[i];
                var r = new Rectangle { Width = cubuk, Height = Math.Max(0, h - alt - Y(deger)), Fill = Ui.Firca(_renk), RadiusX = 3, RadiusY = 3 };
                SetLeft(r, i * dilim + (dilim - cubuk) / 2);
                SetTop(r, Y(deger));
                Children.Add(r);
                Yaz(Bicimle(deger), i * dilim, Y(deger) - 15, dilim);
                Yaz(etiket, i * dilim, h - alt + 3, dilim);
            }
            return;
        }
        double adim = _veri.Count > 1 ? w / (_veri.Count - 1) : 0;
        var noktalar = new PointCollection(_veri.Select((v, i) => new Point(_veri.Count > 1 ? i * adim : w / 2, Y(v.Deger))));
        var dolgu = new PointCollection(noktalar) { new Point(noktalar[^1].X, h - alt), new Point(noktalar[0].X, h - alt) };
        Children.Add(new Polygon { Points = dolgu, Fill = Ui.Firca(_renk, 0x33) });
        Children.Add(new Polyline { Points = noktalar, Stroke = Ui.Firca(_renk), StrokeThickness = 2 });
        Yaz(Bicimle(enBuyuk), 0, 0, w, TextAlignment.Left);
        foreach (var i in new[] { 0, _veri.Count / 2, _veri.Count - 1 }.Distinct())
            Yaz(_veri[i].Etiket, i == 0 ? 0 : i == _veri.Count - 1 ? w - 120 : noktalar[i].X - 60, h - alt + 3, 120,
                i == 0 ? TextAlignment.Left : i == _veri.Count - 1 ? TextAlignment.Right : TextAlignment.Center);
    }
}

/// <summary>The table made by <see cref="Ui.Tablo"/>: a header, one grid per row sharing column widths.</summary>
public sealed class TabloGorunumu : Border
{
    private static readonly GridLengthConverter Cevirici = new();

    internal TabloGorunumu(List<TabloSutunu> sutunlar, List<List<object?>> satirlar, IReadOnlyList<object?>? altSatir,
        Action<int>? satirTik, string? bos, bool dolgula, int? vurgula, bool sikisik)
    {
        var govde = new StackPanel();
        Grid.SetIsSharedSizeScope(govde, true);
        Child = govde;
        double dolgu = sikisik ? 3 : 6;
        var baslik = Satir(sutunlar, sutunlar.Select(s => (object?)s.Baslik).ToList(), dolgu, true);
        baslik.BorderThickness = new Thickness(0, 0, 0, 1);
        govde.Children.Add(baslik);
        for (int i = 0; i < satirlar.Count; i++)
        {
            var satir = Satir(sutunlar, satirlar[i], dolgu, false);
            satir.Background = vurgula == i ? Ui.Firca("sari", 0x2A) : dolgula && i % 2 == 1 ? Ui.Firca("acik", 0x99) : Brushes.Transparent;
            int sira = i;
            if (satirTik != null)
            {
                var normal = satir.Background;
                satir.Cursor = Cursors.Hand;
                satir.MouseEnter += (_, _) => satir.Background = Ui.Firca("ana", 0x14);
                satir.MouseLeave += (_, _) => satir.Background = normal;
                satir.MouseLeftButtonUp += (_, _) => satirTik(sira);
            }
            govde.Children.Add(satir);
        }
        if (satirlar.Count == 0)
            govde.Children.Add(new TextBlock { Text = bos ?? "Kayıt yok.", Foreground = Ui.Soluk, FontSize = 12.5, Margin = new Thickness(8, 12, 8, 12) });
        if (altSatir != null)
        {
            var toplam = Satir(sutunlar, altSatir, dolgu, true);
            toplam.BorderThickness = new Thickness(0, 2, 0, 0);
            toplam.BorderBrush = Ui.Soluk;
            govde.Children.Add(toplam);
        }
    }

    private static Border Satir(List<TabloSutunu> sutunlar, IReadOnlyList<object?> hucreler, double dolgu, bool kalin)
    {
        var g = new Grid();
        for (int i = 0; i < sutunlar.Count; i++)
        {
            var genislik = Genislik(sutunlar[i].Genislik);
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = genislik, SharedSizeGroup = genislik.IsAuto ? "S" + i : null });
            var x = i < hucreler.Count ? hucreler[i] : null;
            UIElement oge;
            if (x is UIElement u)
            {
                oge = u;
                if (u is FrameworkElement fe && sutunlar[i].Sayisal) fe.HorizontalAlignment = HorizontalAlignment.Right;
            }
            else
                oge = new TextBlock
                {
                    Text = x is IFormattable f && x is not DateTime ? f.ToString("#,##0.##", Tr.Kultur) : Cevir.Metin(x),
                    FontSize = kalin ? 12.5 : 13, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = kalin ? Brushes.DimGray : Brushes.Black, TextWrapping = TextWrapping.Wrap,
                    TextAlignment = sutunlar[i].Sayisal ? TextAlignment.Right : TextAlignment.Left,
                };
            var kap = new Border { Padding = new Thickness(8, dolgu, 8, dolgu), Child = oge, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(kap, i);
            g.Children.Add(kap);
        }
        return new Border { Child = g, BorderBrush = Ui.Cizgi, BorderThickness = new Thickness(0, 0, 0, 1) };
    }

    private static GridLength Genislik(string? s)
    {
        try { return string.IsNullOrWhiteSpace(s) ? GridLength.Auto : (GridLength)Cevirici.ConvertFromInvariantString(s)!; }
        catch (FormatException) { return GridLength.Auto; }
    }
}

// ---------------------------------------------------------------------- inputs
public class SecimAlani : ContentControl
{
    private readonly ComboBox _kutu = new() { DisplayMemberPath = nameof(SecimOgesi.Metin), Padding = new Thickness(6, 3, 6, 3) };

    internal SecimAlani(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili, string? bos)
    {
        var liste = ogeler.ToList();
        if (bos != null) liste.Insert(0, new SecimOgesi(null, bos));
        _kutu.ItemsSource = liste;
        int i = liste.FindIndex(o => o.Deger != null && o.Deger == secili);
        _kutu.SelectedIndex = i >= 0 ? i : liste.Count > 0 ? 0 : -1;
        _kutu.SelectionChanged += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
        Content = Ui.Etiketli(etiket, _kutu);
    }

    /// <summary>The chosen option's value; null for the empty option.</summary>
    public string SeciliDeger => (_kutu.SelectedItem as SecimOgesi)?.Deger;
    public event EventHandler Degisti;
}

public class SayiAlani : ContentControl
{
    private readonly TextBox _kutu = new() { TextAlignment = TextAlignment.Right };
    private readonly int _basamak;
    private readonly decimal? _enAz, _enCok;
    private bool _sabit = true;

    internal SayiAlani(string? etiket, decimal? deger, int basamak, string? birim, bool zorunlu, string? ipucu, decimal? enAz, decimal? enCok)
    {
        _basamak = Math.Max(0, basamak);
        _enAz = enAz;
        _enCok = enCok;
        Deger = deger;
        _kutu.TextChanged += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
        _kutu.LostFocus += (_, _) => { if (Deger is { } d) Deger = d; };
        Content = Ui.Etiketli(etiket == null ? null : zorunlu ? etiket + " *" : etiket, Ui.YerTutucu(_kutu, ipucu), birim);
    }

    /// <summary>True: always show all decimals ("12,0"); false: only those needed ("12").</summary>
    public bool SabitBasamak
    {
        get => _sabit;
        set { _sabit = value; Deger = Deger; }
    }

    /// <summary>The entered number, within the bounds; null when empty or unreadable.</summary>
    public decimal? Deger
    {
        get
        {
            if (Oku(_kutu.Text) is not { } d) return null;
            if (_enAz is { } a && d < a) d = a;
            if (_enCok is { } c && d > c) d = c;
            return Math.Round(d, _basamak, MidpointRounding.AwayFromZero);
        }
        set => _kutu.Text = value is { } d
            ? d.ToString(_sabit ? "N" + _basamak : "#,##0" + (_basamak > 0 ? "." + new string('#', _basamak) : ""), Tr.Kultur)
            : "";
    }

    public event EventHandler Degisti;

    /// <summary>Reads Turkish "1.234,5", a grouped "1.234", or a plain "12.5".</summary>
    private static decimal? Oku(string s)
    {
        s = (s ?? "").Trim().Replace(" ", "");
        if (s.Length == 0) return null;
        bool turkce = s.Contains(',') || Regex.IsMatch(s, @"^-?\d{1,3}(\.\d{3})+$");
        return decimal.TryParse(s, NumberStyles.Number, turkce ? Tr.Kultur : CultureInfo.InvariantCulture, out var d) ? d : null;
    }
}

public class ParaAlani : SayiAlani
{
    internal ParaAlani(string? etiket, decimal? deger) : base(etiket, deger, 2, "₺", false, null, null, null) { }
}

public class MetinAlani : ContentControl
{
    private readonly TextBox _kutu = new();

    internal MetinAlani(string? etiket, string? deger, string? ipucu)
    {
        _kutu.Text = deger ?? "";
        Content = Ui.Etiketli(etiket, Ui.YerTutucu(_kutu, ipucu));
    }

    /// <summary>The trimmed text; null when empty.</summary>
    public string Deger => string.IsNullOrWhiteSpace(_kutu.Text) ? null : _kutu.Text.Trim();
}

public class TarihAlani : ContentControl
{
    private readonly DatePicker _secici = new();

    internal TarihAlani(string? etiket, DateTime? varsayilan)
    {
        _secici.SelectedDate = varsayilan?.Date;
        Content = Ui.Etiketli(etiket, _secici);
    }

    public DateTime? Deger => _secici.SelectedDate;
}

public class OnayKutusu : CheckBox
{
    internal OnayKutusu(string? etiket, bool deger, string? ipucu)
    {
        IsChecked = deger;
        VerticalAlignment = VerticalAlignment.Center;
        if (etiket != null || ipucu != null)
            Content = Ui.Dikey(2, etiket == null ? null : new TextBlock { Text = etiket, TextWrapping = TextWrapping.Wrap },
                ipucu == null ? null : Ui.Yazi(ipucu, true, 11.5, false, true));
    }

    public bool Deger => IsChecked == true;
}
