// Stand-in for the CY platform's document writer (namespace CY.Belge): lays out a real PDF with
// PdfSharpCore — company header from the settings, boxes, definition tables, tables with wrapping
// cells, right-aligned columns and totals, notes, signatures, **bold** markup, A4 or A6 — and runs
// a sector's registered document writers for a record. Only the members the program calls.
using System.Globalization;
using System.IO;
using CY.Arayuz;
using CY.Veri;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace CY.Belge
{
    /// <summary>
    /// Builds a PDF with PdfSharpCore and runs a sector's registered document writers for one
    /// record. BelgeServisi creates a top-level BelgeYazici, and each block method calls Basla to
    /// open the first page, breaks its text with Satirlar into lines of same-weight pieces, and
    /// takes vertical space through Al. Al calls Sigdir, which opens a new page when the block
    /// doesn't fit. Drawing goes through Ciz, which draws at once on the top-level writer. Nested
    /// writers made by Kutu and IkiSutun share the root's page size and measuring context through
    /// _kok, and record their drawing as closures that Yerlestir replays at the final position once
    /// the block's height is known. PdfBaytlari is called last: it adds "Sayfa i / n" to each page
    /// when there are two or more pages and caches the bytes, and any later block that reaches
    /// Sigdir throws.
    /// </summary>
    public enum SayfaBoyutu { A4, A6 }

    public enum Hiza { Sol, Orta, Sag }

    /// <summary>One of the side-by-side boxes of <see cref="BelgeYazici.Kutular"/>; lines may hold **bold** markup.</summary>
    public record KutuIcerigi(string Baslik, string[] Satirlar);

    /// <summary>A signature place: its title and, when known, the signer's name (plain text).</summary>
    public record Imza(string Baslik, string? Ad = null);

    public static class BelgeBicim
    {
        /// <summary>Escapes markup, so "**" (and "\") in user data print literally.</summary>
        public static string Kacis(string metin) => (metin ?? "").Replace("\\", "\\\\").Replace("*", "\\*");

        /// <summary>Characters with their weight: "**" toggles bold, "\*" and "\\" are literal; plain text is taken as is.</summary>
        internal static List<(char C, bool Kalin)> Coz(string metin, bool isaretli, bool kalin)
        {
            var l = new List<(char, bool)>();
            var s = (metin ?? "").Replace("\r\n", "\n").Replace('\t', ' ');
            for (int i = 0; i < s.Length; i++)
            {
                if (isaretli && s[i] == '\\' && i + 1 < s.Length && s[i + 1] is '*' or '\\')
                    l.Add((s[++i], kalin));
                else if (isaretli && s[i] == '*' && i + 1 < s.Length && s[i + 1] == '*')
                { kalin = !kalin; i++; }
                else
                    l.Add((s[i], kalin));
            }
            return l;
        }
    }

    public class BelgeYazici
    {
        private sealed record Parca(string Metin, bool Kalin, double En);
        private sealed record Satir(List<Parca> Parcalar, double En);

        private static readonly Dictionary<(double, bool), XFont> Fontlar = new();
        private static readonly XBrush Siyah = XBrushes.Black, Gri = new XSolidBrush(XColor.FromArgb(85, 85, 85));
        private static readonly XPen Cerceve = new(XColor.FromArgb(150, 150, 150), 0.5), Ince = new(XColor.FromArgb(215, 215, 215), 0.5);
        private static readonly XBrush BaslikZemini = new XSolidBrush(XColor.FromArgb(232, 232, 232)), ToplamZemini = new XSolidBrush(XColor.FromArgb(244, 244, 244));

        private readonly BelgeYazici _kok;
        private readonly Uygulama _app;
        private readonly string _baslik, _altBaslik, _belgeNo;
        private readonly DateTime _tarih;
        // A nested writer (IkiSutun, Kutu) records its drawing relative to its own top; the caller
        // places the block once its height is known.
        private readonly List<Action<XGraphics, double>> _kayit;
        private PdfDocument _belge;
        private PdfPage _sayfa;
        private XGraphics _g, _olcu;
        private double _x, _w, _y, _ustY, _sonBosluk;
        private bool _yeniSayfa;
        private byte[] _bayt;

        public SayfaBoyutu SayfaBoyutu { get; set; }

        internal BelgeYazici(Uygulama app, string baslik, string altBaslik, string belgeNo, DateTime tarih)
        {
            _kok = this;
            (_app, _baslik, _altBaslik, _belgeNo, _tarih) = (app, baslik ?? "", altBaslik ?? "", belgeNo, tarih);
            _belge = new PdfDocument();
            _belge.Info.Title = _baslik;
        }

        private BelgeYazici(BelgeYazici ust, double x, double w)
        {
            _kok = ust._kok;
            _kayit = new();
            (_x, _w) = (x, w);
        }

        // ------------------------------------------------------------------ page and flow
        private double S => _kok.SayfaBoyutu == SayfaBoyutu.A6 ? 0.78 : 1;
        private double Kenar => _kok.SayfaBoyutu == SayfaBoyutu.A6 ? XUnit.FromMillimeter(6).Point : XUnit.FromMillimeter(15).Point;
        private double Alt => _sayfa.Height.Point - Kenar - 10 * S;
        private double Yukseklik => _y - _sonBosluk;

        private void SayfaAc()
        {
            _g?.Dispose();
            bool ilk = _sayfa == null;
            _sayfa = _belge.AddPage();
            bool a6 = SayfaBoyutu == SayfaBoyutu.A6;
            _sayfa.Width = XUnit.FromMillimeter(a6 ? 105 : 210);
            _sayfa.Height = XUnit.FromMillimeter(a6 ? 148 : 297);
            _g = XGraphics.FromPdfPage(_sayfa);
            _yeniSayfa = false;
            (_x, _w, _y) = (Kenar, _sayfa.Width.Point - 2 * Kenar, Kenar);
            string firma = _app?.Ayar("firma_adi", "") ?? "";
            if (ilk)
            {
                // Company on the left, the document's title, subtitle, number and date on the right.
                string Ayar(string a) => _app?.Ayar(a, "") ?? "";
                string Birlestir(params string[] p) => string.Join(" · ", p.Where(x => !string.IsNullOrWhiteSpace(x)));
                var solW = _w * 0.55;
                var sol = Satirlar(firma, false, 11 * S, true, solW);
                if (firma.Length == 0) sol.Clear();
                var bilgi = new[] { Ayar("firma_adres"),
                    Birlestir(Ayar("firma_telefon").Length > 0 ? "Tel: " + Ayar("firma_telefon") : "", Ayar("firma_eposta").Length > 0 ? "E-posta: " + Ayar("firma_eposta") : ""),
                    Birlestir(Ayar("firma_vergi_dairesi").Length > 0 ? "Vergi dairesi: " + Ayar("firma_vergi_dairesi") : "", Ayar("firma_vergi_no").Length > 0 ? "Vergi no: " + Ayar("firma_vergi_no") : "") };
                double hs = SatirlariCiz(sol, _x, _y, solW, Hiza.Sol, 11 * S, Siyah);
                foreach (var b in bilgi.Where(b => b.Length > 0))
                    hs += SatirlariCiz(Satirlar(b, false, 7.5 * S, false, solW), _x, _y + hs, solW, Hiza.Sol, 7.5 * S, Gri);
                double sagX = _x + solW + 10 * S, sagW = _w - solW - 10 * S, hd = 0;
                hd += SatirlariCiz(Satirlar(_baslik, false, 14 * S, true, sagW), sagX, _y, sagW, Hiza.Sag, 14 * S, Siyah);
                if (_altBaslik.Length > 0) hd += SatirlariCiz(Satirlar(_altBaslik, false, 9 * S, false, sagW), sagX, _y + hd, sagW, Hiza.Sag, 9 * S, Siyah);
                if (!string.IsNullOrEmpty(_belgeNo)) hd += SatirlariCiz(Satirlar("No: " + _belgeNo, false, 8.5 * S, false, sagW), sagX, _y + hd, sagW, Hiza.Sag, 8.5 * S, Siyah);
                hd += SatirlariCiz(Satirlar("Tarih: " + _tarih.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), false, 8.5 * S, false, sagW), sagX, _y + hd, sagW, Hiza.Sag, 8.5 * S, Gri);
                _y += Math.Max(hs, hd) + 4 * S;
            }
            else
            {
                var h = SatirlariCiz(Satirlar(string.Join(" — ", new[] { firma, _baslik }.Where(x => x.Length > 0)), false, 7.5 * S, false, _w * 0.7), _x, _y, _w * 0.7, Hiza.Sol, 7.5 * S, Gri);
                SatirlariCiz(Satirlar(_tarih.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), false, 7.5 * S, false, _w * 0.3), _x + _w * 0.7, _y, _w * 0.3, Hiza.Sag, 7.5 * S, Gri);
                _y += h + 2 * S;
            }
            _g.DrawLine(Cerceve, _x, _y, _x + _w, _y);
            _y += 8 * S;
            _ustY = _y;
        }

        /// <summary>Makes sure a block of height h fits below the current position: a new page otherwise (top level only).</summary>
        private void Sigdir(double h)
        {
            if (_kayit != null) return;
            if (_bayt != null) throw new InvalidOperationException("Belge tamamlandı; PdfBaytlari sonrasında yazılamaz.");
            if (_sayfa == null || _yeniSayfa || (_y + h > Alt && _y > _ustY + 0.5))
                SayfaAc();
        }

        /// <summary>Opens the first (or the pending) page before a block is laid out, so the width is known.</summary>
        private void Basla()
        {
            if (_kayit == null && (_sayfa == null || _yeniSayfa)) Sigdir(0);
        }

        private bool Sigar(double h) => _kayit != null || (_sayfa != null && !_yeniSayfa && _y + h <= Alt);

        /// <summary>Takes h points of the flow and returns their top.</summary>
        private double Al(double h)
        {
            Sigdir(h);
            var y = _y;
            _y += h;
            _sonBosluk = 0;
            return y;
        }

        private void Bosluk(double h) { _y += h; _sonBosluk = h; }

        private void Ciz(Action<XGraphics, double> ciz)
        {
            if (_kayit != null) _kayit.Add(ciz);
            else ciz(_g, 0);
        }

        /// <summary>Places a nested writer's recorded drawing with its top at y.</summary>
        private void Yerlestir(BelgeYazici ic, double y)
        {
            foreach (var c in ic._kayit)
                Ciz((g, dy) => c(g, dy + y));
        }

        // ------------------------------------------------------------------ text
        private static XFont Font(double pt, bool kalin)
        {
            lock (Fontlar)
            {
                if (!Fontlar.TryGetValue((pt, kalin), out var f))
                    Fontlar[(pt, kalin)] = f = new XFont("DejaVu Sans", pt, kalin ? XFontStyle.Bold : XFontStyle.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
                return f;
            }
        }

        private static double SatirAraligi(double pt) => pt * 1.22;

        private double En(string s, double pt, bool kalin) =>
            (_kok._olcu ??= XGraphics.CreateMeasureContext(new XSize(4000, 4000), XGraphicsUnit.Point, XPageDirection.Downwards)).MeasureString(s, Font(pt, kalin)).Width;

        /// <summary>
        /// Breaks text into lines no wider than w: at spaces, at "\n", and inside a word only when
        /// the word alone is wider than w. Each line is a list of same-weight pieces.
        /// </summary>
        private List<Satir> Satirlar(string metin, bool isaretli, double pt, bool kalin, double w)
        {
            var harfler = BelgeBicim.Coz(metin, isaretli, kalin);
            var sonuc = new List<Satir>();
            var satir = new List<(char C, bool Kalin)>();
            var bosluk = new List<(char C, bool Kalin)>();
            double en = 0;
            double Olc(List<(char C, bool Kalin)> l) => Gruplar(l).Sum(p => p.En);
            List<Parca> Gruplar(List<(char C, bool Kalin)> l)
            {
                var p = new List<Parca>();
                for (int i = 0; i < l.Count;)
                {
                    int j = i;
                    while (j < l.Count && l[j].Kalin == l[i].Kalin) j++;
                    var s = new string(l.Skip(i).Take(j - i).Select(x => x.C).ToArray());
                    p.Add(new Parca(s, l[i].Kalin, En(s, pt, l[i].Kalin)));
                    i = j;
                }
                return p;
            }
            void Bitir()
            {
                var p = Gruplar(satir);
                sonuc.Add(new Satir(p, p.Sum(x => x.En)));
                satir.Clear(); bosluk.Clear(); en = 0;
            }
            for (int i = 0; i < harfler.Count;)
            {
                var c = harfler[i].C;
                if (c == '\n') { Bitir(); i++; continue; }
                if (c == ' ') { if (satir.Count > 0) bosluk.Add(harfler[i]); i++; continue; }
                int j = i;
                while (j < harfler.Count && harfler[j].C is not (' ' or '\n')) j++;
                var kelime = harfler.GetRange(i, j - i);
                i = j;
                double ke = Olc(kelime), be = Olc(bosluk);
                if (satir.Count > 0 && en + be + ke > w) { Bitir(); be = 0; }
                if (satir.Count == 0 && ke > w)
                {
                    // A word wider than the line is cut where it reaches the edge.
                    foreach (var h in kelime)
                    {
                        if (satir.Count > 0 && Olc(satir.Append(h).ToList()) > w) Bitir();
                        satir.Add(h);
                    }
                    en = Olc(satir);
                    continue;
                }
                satir.AddRange(bosluk); satir.AddRange(kelime);
                bosluk.Clear();
                en += be + ke;
            }
            if (satir.Count > 0 || sonuc.Count == 0) Bitir();
            return sonuc;
        }

        /// <summary>Draws lines from top y in a column of width w; one DrawString per same-weight piece. Returns the height.</summary>
        private double SatirlariCiz(List<Satir> satirlar, double x, double y, double w, Hiza hiza, double pt, XBrush renk)
        {
            double lh = SatirAraligi(pt);
            foreach (var s in satirlar)
            {
                double lx = x + (hiza == Hiza.Sol ? 0 : hiza == Hiza.Orta ? (w - s.En) / 2 : w - s.En);
                foreach (var p in s.Parcalar)
                {
                    var (metin, font, px, py) = (p.Metin, Font(pt, p.Kalin), lx, y);
                    Ciz((g, dy) => g.DrawString(metin, font, renk, px, py + dy, XStringFormats.TopLeft));
                    lx += p.En;
                }
                y += lh;
            }
            return satirlar.Count * lh;
        }

        /// <summary>Running text: line by line, so a long text continues on the next page.</summary>
        private void Akis(string metin, bool isaretli, double pt, bool kalin, Hiza hiza, XBrush renk)
        {
            foreach (var s in Satirlar(metin, isaretli, pt, kalin, _w))
                SatirlariCiz(new List<Satir> { s }, _x, Al(SatirAraligi(pt)), _w, hiza, pt, renk);
        }

        // ------------------------------------------------------------------ blocks
        public void Paragraf(string metin, Hiza align = Hiza.Sol, double punto = 10)
        {
            Basla();
            Akis(metin, true, punto, false, align, Siyah);
            Bosluk(punto * 0.5);
        }

        public void Bolum(string baslik)
        {
            Basla();
            double pt = 10.5 * S, lh = SatirAraligi(pt);
            Bosluk(4 * S);
            // A heading is not left alone at the bottom of a page.
            Sigdir(lh + 40 * S);
            var y = Al(lh + 2 * S);
            SatirlariCiz(Satirlar(baslik, false, pt, true, _w), _x, y, _w, Hiza.Sol, pt, Siyah);
            var (x, w) = (_x, _w);
            Ciz((g, dy) => g.DrawLine(Cerceve, x, y + lh + 1 * S + dy, x + w, y + lh + 1 * S + dy));
            Bosluk(5 * S);
        }

        public void Not(string metin)
        {
            Basla();
            Akis(metin, true, 8 * S, false, Hiza.Sol, Gri);
            Bosluk(5 * S);
        }

        /// <summary>A titled free text; the text is taken as is (no markup).</summary>
        public void UzunMetin(string baslik, string metin)
        {
            Basla();
            Sigdir(SatirAraligi(9 * S) * 2);
            SatirlariCiz(Satirlar(baslik, false, 9 * S, true, _w), _x, Al(SatirAraligi(9 * S)), _w, Hiza.Sol, 9 * S, Siyah);
            Akis(metin, false, 9 * S, false, Hiza.Sol, Siyah);
            Bosluk(6 * S);
        }

        public void SayfaSonu()
        {
            if (_kayit == null && _sayfa != null) _yeniSayfa = true;
        }

        public void Kutular(params KutuIcerigi[] kutular)
        {
            Basla();
            if (kutular.Length == 0) return;
            double ara = 8 * S, pad = 5 * S, kw = (_w - ara * (kutular.Length - 1)) / kutular.Length, tpt = 7.5 * S, pt = 9 * S;
            var icerik = kutular.Select(k => (Baslik: Satirlar(k.Baslik, true, tpt, true, kw - 2 * pad),
                Satirlar: (k.Satirlar ?? Array.Empty<string>()).SelectMany(s => Satirlar(s, true, pt, false, kw - 2 * pad)).ToList())).ToList();
            double h = icerik.Max(k => k.Baslik.Count * SatirAraligi(tpt) + 2 * S + k.Satirlar.Count * SatirAraligi(pt)) + 2 * pad;
            var y = Al(h);
            for (int i = 0; i < icerik.Count; i++)
            {
                double x = _x + i * (kw + ara);
                Ciz((g, dy) => g.DrawRectangle(Cerceve, x, y + dy, kw, h));
                var hb = SatirlariCiz(icerik[i].Baslik, x + pad, y + pad, kw - 2 * pad, Hiza.Sol, tpt, Gri);
                SatirlariCiz(icerik[i].Satirlar, x + pad, y + pad + hb + 2 * S, kw - 2 * pad, Hiza.Sol, pt, Siyah);
            }
            Bosluk(8 * S);
        }

        public void Kutu(string baslik, string metin) => Kutu(baslik, k => k.Akis(metin, true, 9 * S, false, Hiza.Sol, Siyah));

        public void Kutu(string baslik, Action<BelgeYazici> icerik)
        {
            Basla();
            double pad = 5 * S, tpt = 7.5 * S;
            var ic = new BelgeYazici(this, _x + pad, _w - 2 * pad);
            icerik(ic);
            var bas = Satirlar(baslik, true, tpt, true, _w - 2 * pad);
            double hb = bas.Count * SatirAraligi(tpt) + 2 * S, h = hb + ic.Yukseklik + 2 * pad;
            var (x, w) = (_x, _w);
            var y = Al(h);
            Ciz((g, dy) => g.DrawRectangle(Cerceve, x, y + dy, w, h));
            SatirlariCiz(bas, x + pad, y + pad, w - 2 * pad, Hiza.Sol, tpt, Gri);
            Yerlestir(ic, y + pad + hb);
            Bosluk(8 * S);
        }

        public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag)
        {
            Basla();
            double ara = 12 * S, sw = (_w - ara) / 2;
            var a = new BelgeYazici(this, _x, sw);
            var b = new BelgeYazici(this, _x + sw + ara, sw);
            sol(a);
            sag(b);
            var y = Al(Math.Max(a.Yukseklik, b.Yukseklik));
            Yerlestir(a, y);
            Yerlestir(b, y);
            Bosluk(8 * S);
        }

        /// <summary>Label–value pairs, <paramref name="sutun"/> pairs per row; a null or blank value prints "—".</summary>
        public void TanimTablosu((string, string?)[] satirlar, int sutun)
        {
            Basla();
            sutun = Math.Max(1, sutun);
            double ara = 10 * S, pad = 2.5 * S, pt = 9 * S, lpt = 8 * S, cw = (_w - ara * (sutun - 1)) / sutun, lw = cw * 0.4, vw = cw - lw - 4 * S;
            for (int i = 0; i < satirlar.Length; i += sutun)
            {
                var grup = satirlar.Skip(i).Take(sutun).Select(p => (Etiket: Satirlar(p.Item1, true, lpt, false, lw),
                    Deger: Satirlar(string.IsNullOrWhiteSpace(p.Item2) ? "—" : p.Item2, true, pt, false, vw))).ToList();
                double h = grup.Max(p => Math.Max(p.Etiket.Count * SatirAraligi(lpt), p.Deger.Count * SatirAraligi(pt))) + 2 * pad;
                var y = Al(h);
                for (int j = 0; j < grup.Count; j++)
                {
                    double x = _x + j * (cw + ara);
                    SatirlariCiz(grup[j].Etiket, x, y + pad + (pt - lpt) * 0.6, lw, Hiza.Sol, lpt, Gri);
                    SatirlariCiz(grup[j].Deger, x + lw + 4 * S, y + pad, vw, Hiza.Sol, pt, Siyah);
                    Ciz((g, dy) => g.DrawLine(Ince, x, y + h + dy, x + cw, y + h + dy));
                }
            }
            Bosluk(8 * S);
        }

        /// <summary>
        /// A table across the width: column widths follow the content (or the given proportions),
        /// cells wrap, the listed columns are right-aligned, the optional totals row is bold. A row
        /// that doesn't fit starts a new page, where the header row is repeated. The rows are
        /// enumerated once.
        /// </summary>
        public void Tablo(string[] basliklar, IEnumerable<string[]> satirlar, int[]? sagaYasli = null, string?[]? toplamSatiri = null, double[]? sutunOranlari = null, float satirYuksekligi = 18f)
        {
            Basla();
            int n = basliklar.Length;
            if (n == 0) return;
            double pt = 8.5 * S, pad = 3 * S;
            string[] Tam(IReadOnlyList<string> r) => Enumerable.Range(0, n).Select(i => r != null && i < r.Count ? r[i] ?? "" : "").ToArray();
            var govde = (satirlar ?? Enumerable.Empty<string[]>()).Select(r => Tam(r)).ToList();
            var toplam = toplamSatiri == null ? null : Tam(toplamSatiri);
            var sag = new HashSet<int>(sagaYasli ?? Array.Empty<int>());

            // Widths: each column's unwrapped width is wanted, its longest word is the least.
            var gw = new double[n];
            if (sutunOranlari is { Length: > 0 } o && o.Length == n && o.Sum() > 0)
                for (int i = 0; i < n; i++) gw[i] = _w * o[i] / o.Sum();
            else
            {
                double[] iste = new double[n], enAz = new double[n];
                void Olc(string metin, int i, bool kalin)
                {
                    foreach (var satir in metin.Split('\n'))
                    {
                        var ss = Satirlar(satir, true, pt, kalin, double.MaxValue);
                        iste[i] = Math.Max(iste[i], ss[0].En + 2 * pad);
                        foreach (var k in satir.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                            enAz[i] = Math.Max(enAz[i], Satirlar(k, true, pt, kalin, double.MaxValue)[0].En + 2 * pad);
                    }
                }
                for (int i = 0; i < n; i++)
                {
                    Olc(basliklar[i] ?? "", i, true);
                    foreach (var r in govde) Olc(r[i], i, false);
                    if (toplam != null) Olc(toplam[i], i, true);
                    iste[i] = Math.Max(iste[i], 14 * S);
                    enAz[i] = Math.Max(enAz[i], 14 * S);
                }
                double ti = iste.Sum(), ta = enAz.Sum();
                for (int i = 0; i < n; i++)
                    gw[i] = ti <= _w ? iste[i] * _w / ti
                        : ta <= _w ? enAz[i] + (_w - ta) * (iste[i] - enAz[i]) / Math.Max(ti - ta, 1e-9)
                        : enAz[i] * _w / ta;
            }

            List<Satir>[] Hucreler(string[] r, bool kalin) => r.Select((m, i) => Satirlar(m, true, pt, kalin, gw[i] - 2 * pad)).ToArray();
            double Yuk(List<Satir>[] h, double enAzH) => Math.Max(enAzH, h.Max(c => c.Count) * SatirAraligi(pt) + 2 * pad);
            void SatirCiz(List<Satir>[] h, double yuk, XBrush zemin)
            {
                var y = Al(yuk);
                double x = _x;
                for (int i = 0; i < n; i++)
                {
                    var (cx, cw) = (x, gw[i]);
                    if (zemin != null) Ciz((g, dy) => g.DrawRectangle(zemin, cx, y + dy, cw, yuk));
                    Ciz((g, dy) => g.DrawRectangle(Cerceve, cx, y + dy, cw, yuk));
                    double th = h[i].Count * SatirAraligi(pt);
                    SatirlariCiz(h[i], cx + pad, y + (yuk - th) / 2, cw - 2 * pad, sag.Contains(i) ? Hiza.Sag : Hiza.Sol, pt, Siyah);
                    x += cw;
                }
            }

            var bas = Hucreler(basliklar, true);
            double bh = Yuk(bas, 0);
            var satirH = govde.Select(r => Hucreler(r, false)).ToList();
            Sigdir(bh + (satirH.Count > 0 ? Yuk(satirH[0], satirYuksekligi) : 0));
            SatirCiz(bas, bh, BaslikZemini);
            foreach (var h in satirH)
            {
                var yuk = Yuk(h, satirYuksekligi);
                if (!Sigar(yuk)) { SayfaAc(); SatirCiz(bas, bh, BaslikZemini); }
                SatirCiz(h, yuk, null);
            }
            if (toplam != null)
            {
                var h = Hucreler(toplam, true);
                var yuk = Yuk(h, satirYuksekligi);
                if (!Sigar(yuk)) { SayfaAc(); SatirCiz(bas, bh, BaslikZemini); }
                SatirCiz(h, yuk, ToplamZemini);
            }
            Bosluk(8 * S);
        }

        public void Toplamlar(params (string, string)[] satirlar) => Toplamlar((IEnumerable<(string, string)>)satirlar);

        /// <summary>Label–amount rows at the right; the last one (the grand total) is bold under a line.</summary>
        public void Toplamlar(IEnumerable<(string, string)> satirlar)
        {
            Basla();
            var l = satirlar.ToList();
            if (l.Count == 0) return;
            double pt = 9 * S, bw = Math.Max(_w * 0.45, Math.Min(_w, 220 * S)), x = _x + _w - bw, lw = bw * 0.62, vw = bw - lw;
            var hazir = l.Select((s, i) => (Etiket: Satirlar(s.Item1, true, pt, i == l.Count - 1, lw - 4 * S), Deger: Satirlar(s.Item2, true, pt, i == l.Count - 1, vw))).ToList();
            Sigdir(hazir.Sum(s => Math.Max(s.Etiket.Count, s.Deger.Count) * SatirAraligi(pt) + 4 * S));
            for (int i = 0; i < hazir.Count; i++)
            {
                double h = Math.Max(hazir[i].Etiket.Count, hazir[i].Deger.Count) * SatirAraligi(pt) + 4 * S;
                var y = Al(h);
                if (i == hazir.Count - 1 && hazir.Count > 1) Ciz((g, dy) => g.DrawLine(Cerceve, x, y + dy, x + bw, y + dy));
                SatirlariCiz(hazir[i].Etiket, x, y + 2 * S, lw - 4 * S, Hiza.Sol, pt, Siyah);
                SatirlariCiz(hazir[i].Deger, x + lw, y + 2 * S, vw, Hiza.Sag, pt, Siyah);
            }
            Bosluk(8 * S);
        }

        public void Imzalar(params string[] basliklar) => Imzalar(basliklar.Select(b => new Imza(b)).ToArray());

        /// <summary>Signature places side by side: title, name (plain text) and a line to sign on.</summary>
        public void Imzalar(params Imza[] imzalar)
        {
            Basla();
            if (imzalar.Length == 0) return;
            double pt = 8.5 * S, ara = 12 * S, cw = (_w - ara * (imzalar.Length - 1)) / imzalar.Length;
            var hazir = imzalar.Select(i => (Baslik: Satirlar(i.Baslik, false, pt, true, cw), Ad: Satirlar(i.Ad ?? "", false, pt, false, cw))).ToList();
            double h = hazir.Max(i => (i.Baslik.Count + i.Ad.Count) * SatirAraligi(pt)) + 34 * S;
            Bosluk(10 * S);
            var y = Al(h);
            for (int i = 0; i < hazir.Count; i++)
            {
                double x = _x + i * (cw + ara);
                var hb = SatirlariCiz(hazir[i].Baslik, x, y, cw, Hiza.Orta, pt, Siyah);
                SatirlariCiz(hazir[i].Ad, x, y + hb, cw, Hiza.Orta, pt, Siyah);
                Ciz((g, dy) => g.DrawLine(Cerceve, x + cw * 0.1, y + h + dy, x + cw * 0.9, y + h + dy));
            }
            Bosluk(8 * S);
        }

        // ------------------------------------------------------------------ output
        /// <summary>The finished PDF; page numbers are added when there is more than one page. Nothing can be written afterwards.</summary>
        public byte[] PdfBaytlari()
        {
            if (_kok != this) return _kok.PdfBaytlari();
            if (_bayt != null) return _bayt;
            if (_sayfa == null) SayfaAc();
            _g.Dispose();
            _g = null;
            int n = _belge.PageCount;
            if (n > 1)
                for (int i = 0; i < n; i++)
                {
                    var p = _belge.Pages[i];
                    using var g = XGraphics.FromPdfPage(p, XGraphicsPdfPageOptions.Append);
                    double k = p.Width.Point < 400 ? XUnit.FromMillimeter(6).Point : XUnit.FromMillimeter(15).Point, pt = p.Width.Point < 400 ? 6 : 7.5;
                    var metin = "Sayfa " + (i + 1) + " / " + n;
                    g.DrawString(metin, Font(pt, false), Gri, p.Width.Point - k - En(metin, pt, false), p.Height.Point - k - pt * 1.3, XStringFormats.TopLeft);
                }
            using var ms = new MemoryStream();
            _belge.Save(ms, false);
            return _bayt = ms.ToArray();
        }
    }

    public static class BelgeServisi
    {
        public static BelgeYazici Yazici(Uygulama app, string baslik, string altBaslik, string? belgeNo, DateTime tarih) =>
            new(app, baslik, altBaslik, belgeNo, tarih);

        /// <summary>Runs the document writer registered under kod for one record; the title comes from the schema.</summary>
        public static BelgeYazici Uret(Uygulama app, string tablo, long id, string kod)
        {
            var kayit = app.Bul(tablo, id) ?? throw new Hata("Belge için kayıt bulunamadı: " + tablo + " #" + id);
            if (!app.Davranis.Belgeler.TryGetValue(kod, out var yaz))
                throw new Hata("Tanımsız belge: " + kod);
            var baslik = app.Sema.Belgeler.TryGetValue(kod, out var b) && !string.IsNullOrWhiteSpace(b.Baslik) ? b.Baslik : kod;
            var yazici = Yazici(app, baslik, app.GorunumAdi(tablo, id), null, Saat.Bugun);
            yaz(yazici, kayit, app);
            return yazici;
        }

        /// <summary>A table whose columns holding only numbers (and ranges, %, "—") are right-aligned.</summary>
        public static void TabloYaz(BelgeYazici b, List<string> basliklar, List<string[]> satirlar)
        {
            static string Duz(string s) => new string(BelgeBicim.Coz(s, true, false).Select(x => x.C).ToArray()).Trim();
            static bool Sayi(string s) => s.Any(char.IsDigit) && s.All(c => char.IsDigit(c) || " .,%+-–−".Contains(c));
            var sag = Enumerable.Range(0, basliklar.Count).Where(i =>
            {
                var h = satirlar.Select(r => i < r.Length ? Duz(r[i] ?? "") : "").Where(s => s.Length > 0 && s != "—").ToList();
                return h.Count > 0 && h.All(Sayi);
            }).ToArray();
            b.Tablo(basliklar.ToArray(), satirlar, sag);
        }
    }
}

namespace CY.Arayuz
{
    using CY.Belge;

    public static class ArayuzUzantilari
    {
        public static void BelgeYaz(this Davranis d, string kod, Action<BelgeYazici, Kayit, Uygulama> yaz) => d.Belge(kod, yaz);
    }
}
