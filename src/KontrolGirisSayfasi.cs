/*
 * Builds the page for entering inspection results on cast lots. A left card lists up to 40 lots
 * with status "dokuldu" or "temizlemede", oldest first. A right card edits the selected lot's
 * inspected count, rework count, inspector and scrap counts per defect code. Clicking a lot stores
 * its id in the "lot" page parameter and re-renders, so Ciz reads it on the next pass. The counter
 * buttons, the inspected field and the totals line share one local dictionary, and saving writes
 * the header fields plus one line per nonzero code; a 7-day summary sits below.
 */
namespace PotaBasi;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using CY.Arayuz;
using CY.Veri;

/// <summary>Kontrol girişi: hata kodlu hurda ve rötuş sayaçları.</summary>
public static class KontrolGirisSayfasi
{
    /// <summary>Kontrol girişini çizer.</summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Lot id comes from the context id when the context entity is dokum_kayit, else from a
        // numeric "lot" parameter; 0 means none, and the next lines fall back to the oldest
        // pending lot.
        var secili = b.Varlik == "dokum_kayit" && b.Id is { } d ? d : Pb.Metin(b.Al("lot")).SayisalMi() ? b.Al("lot").Tam() : 0L;
        var bekleyen = app.Listele("dokum_kayit",
            new Kosul { ["durum"] = new[] { "dokuldu", "temizlemede" } }, "tarih ASC", 40);
        var satir = secili > 0 ? app.Bul("dokum_kayit", secili) : bekleyen.FirstOrDefault();
        var liste = Ui.Dikey(2);
        foreach (var k in bekleyen)
        {
            var id = k.Id;
            // Colour precedence: overdue lots are red even when selected, the selected lot is
            // "ana", others gray.
            var gecikti = Pb.KontrolGecikti(k, app);
            // The click stores the id as an invariant-culture string so the numeric check in the
            // id selection above accepts it after refresh.
            liste.Children.Add(Ui.ListeOgesi(k.Metin("lot_no"),
                app.GorunumAdi("parca", k.Tam("parca_id")) + " · " + Tr.SayiBicim(k["dokulen_parca"]) + " parça",
                gecikti ? "kirmizi" : satir != null && satir.Id == id ? "ana" : "gri", Tr.TarihSaatBicim(k["tarih"]),
                () => b.Parametre("lot", id.ToString(Pb.Inv)).Yenile()));
        }
        if (bekleyen.Count == 0)
        {
            liste.Children.Add(Ui.Bos("Kontrol bekleyen lot yok.", "onay"));
        }

        var sol = Ui.Kart(liste, "Kontrol bekleyen lotlar", null,
            "Kırmızı: " + Tr.SayiBicim(app.SektorAyarOndalik("kontrol_saat", 24m), 0) + " saati geçenler");
        // With no pending lot and no selection, a placeholder card stands in for the form.
        var sag = satir == null ? (UIElement)Ui.Kart(Ui.Bos("Kontrol için bir lot seçin.", "olcu")) : KontrolKarti(app, b, satir);
        var ikili = new Grid();
        // Fixed 320 list column, 16 gap, and the form takes the rest with at least 360.
        ikili.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        ikili.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        ikili.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 360 });
        sol.VerticalAlignment = VerticalAlignment.Top;
        // Top alignment keeps the shorter card from stretching to the taller one's height.
        if (sag is FrameworkElement fe)
        {
            fe.VerticalAlignment = VerticalAlignment.Top;
        }

        ikili.Children.Add(sol);
        Grid.SetColumn(sag, 2);
        ikili.Children.Add(sag);
        return Ui.Dikey(16, ikili, Ozet(app));
    }

    private static UIElement KontrolKarti(Uygulama app, SayfaBaglami b, Kayit lot)
    {
        var lid = lot.Id;
        var yaz = app.Kimlik.Izin("dokum_kayit", "yaz");
        var parca = Pb.Bul(app, "parca", lot["parca_id"]);
        var mevcut = app.Kalemler("dokum_kayit", lid);
        // Each code in Pb.HataKodlari starts at the sum of its existing lines, e.g. two lines of a
        // code with 3 and 2 start it at 5; lines with other codes get no counter.
        var sayac = Pb.HataKodlari.Keys.ToDictionary(k => k, k => mevcut.Where(x => x.Metin("hata_kodu") == k).Sum(x => x.Tam("adet")));
        // When no inspected count is stored yet, the cast part count is offered instead.
        var kontrol = Ui.Sayi("Kontrol edilen",
            lot.Tam("kontrol_edilen_adet") > 0 ? lot.Tam("kontrol_edilen_adet") : lot.Tam("dokulen_parca"), 0, "adet");
        var rotus = Ui.Sayi("Rötuş", lot.Tam("rotus_adet"), 0, "adet");
        var eden = Ui.Metin("Kontrol eden", lot.MetinVeyaNull("kontrol_eden") ?? app.Kimlik.KullaniciAdSoyad);
        var toplamYazi = Ui.Yazi(string.Empty, false, 14, true, true);
        void ToplamGuncelle()
        {
            // Example: inspected 100, counters summing 7 gives "Hurda: 7 · Sağlam (tahmini): 93";
            // if scrap exceeds inspected the estimate stays 0.
            toplamYazi.Text = "Hurda: " + sayac.Values.Sum() + " · Sağlam (tahmini): " +
                              Math.Max(0L, (long)(kontrol.Deger ?? 0) - sayac.Values.Sum());
        }

        // Only inspected-count edits and counter clicks refresh the total; rework does not enter
        // it.
        kontrol.Degisti += (_, _) => ToplamGuncelle();
        ToplamGuncelle();
        var izgara = new WrapPanel();
        UIElement SayacKarti(string kod, string ad)
        {
            var sayi = Ui.Yazi(sayac[kod].ToString(Pb.Inv), false, 18, true, false);
            sayi.MinWidth = 34;
            sayi.TextAlignment = TextAlignment.Center;
            sayi.VerticalAlignment = VerticalAlignment.Center;
            UIElement buton(string metin, int n)
            {
                var dugme = Ui.Buton(metin, n > 0 ? "ikincil" : "hayalet", null, () =>
                {
                    // Counts never drop below zero, so −1 on 0 keeps 0.
                    sayac[kod] = Math.Max(0L, sayac[kod] + n);
                    sayi.Text = sayac[kod].ToString(Pb.Inv);
                    ToplamGuncelle();
                });
                dugme.MinHeight = 38;
                dugme.MinWidth = 46;
                // Without write permission every counter button is disabled, as is the save
                // button.
                dugme.IsEnabled = yaz;
                return dugme;
            }

            var fis = new Border
            {
                Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 8, 8), Width = 250,
                CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1)
            };
            // Resource references let the card follow theme brush changes.
            fis.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
            fis.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            var adYazi = Ui.Yazi(ad, false, 12.5, true, false);
            adYazi.ToolTip = Pb.HataKategori(kod);
            fis.Child = Ui.Dikey(6, adYazi,
                Ui.Yatay(4, buton("−1", -1), sayi, buton("+1", 1), buton("+5", 5)));
            return fis;
        }

        foreach (var (kod, ad) in Pb.HataKodlari)
        {
            izgara.Children.Add(SayacKarti(kod, ad));
        }

        var kaydet = Ui.Buton("Kontrolü kaydet", "ana", "kaydet", () =>
        {
            // Codes at zero produce no line, so only nonzero counts are written as lines.
            var kalemler = sayac.Where(x => x.Value > 0)
                .Select(x => new Kayit { ["hata_kodu"] = x.Key, ["adet"] = x.Value }).ToList();
            var veri = new Kayit
            {
                ["kontrol_edilen_adet"] = kontrol.Deger ?? 0L, ["rotus_adet"] = rotus.Deger ?? 0L,
                ["kontrol_eden"] = eden.Deger, ["kontrol_tarihi"] = Tr.Bugun()
            };
            // On success the record is re-read so the message shows stored values; the lot, v and
            // id parameters are then cleared so the refresh falls back to the default lot choice.
            if (KayitIslemleri.Dene(app, () => app.Kaydet("dokum_kayit", veri, lid, kalemler)))
            {
                KayitIslemleri.Duyur("dokum_kayit", lid);
                var guncel = app.Bul("dokum_kayit", lid);
                app.Bildir("basari", guncel.Metin("lot_no") + ": " + Tr.SayiBicim(guncel["saglam_adet"]) + " sağlam, iç fire %" +
                                     Pb.Yuzde(guncel["ic_fire_yuzde"]) + ", randıman %" + Pb.Yuzde(guncel["dokum_randimani_yuzde"]) + ", dönüş " +
                                     Pb.Kg(guncel["donus_kg"]) + " stoka yazıldı.");
                b.Parametreler.Remove("lot");
                b.Parametreler.Remove("v");
                b.Parametreler.Remove("id");
                b.Yenile();
            }
        });
        kaydet.MinHeight = 44;
        kaydet.IsEnabled = yaz;
        // The button exists only for "dokuldu" lots with write permission; otherwise null is
        // passed into the button row.
        Button? temizleme = lot.Metin("durum") == "dokuldu" && yaz
            ? Ui.Buton("Temizlemeye al", "hayalet", "alet", () =>
            {
                // Only the status field is written; counts entered on the form are not saved by
                // this button.
                if (KayitIslemleri.Dene(app, () => app.Kaydet("dokum_kayit", new Kayit { ["durum"] = "temizlemede" }, lid)))
                {
                    KayitIslemleri.Duyur("dokum_kayit", lid);
                    b.Yenile();
                }
            })
            : null;
        var baslik = Ui.Dikey(6, Ui.Yazi(lot.Metin("lot_no") + " · " + (parca == null ? string.Empty : parca.Metin("parca_no") + " " + parca.Metin("ad")), false, 15, true, true),
            Ui.Yazi(Tr.SayiBicim(lot["kalip_adedi"]) + " kalıp · " + Tr.SayiBicim(lot["dokulen_parca"]) + " parça döküldü · " +
                    Pb.Kg(lot["kullanilan_sivi_kg"]) + " sıvı metal · hedef fire %" + Pb.Yuzde(parca?["hedef_fire_yuzde"]), true, 13, false, true));
        var resim = Resim(app, parca);
        UIElement ustAlan = resim == null ? baslik : Ui.Yatay(12, resim, baslik);
        var icerik = Ui.Dikey(12, ustAlan,
            Ui.Form((kontrol, 4), (rotus, 4), (eden, 4)),
            Ui.UstBaslik("Hata kodlu hurda"),
            izgara, toplamYazi,
            Ui.Yatay(8, kaydet, temizleme));
        if (!yaz)
        {
            // The permission warning goes first, above the title.
            icerik.Children.Insert(0, Ui.Uyari("Kontrol girişi için döküm kaydı yazma yetkisi gerekir.", "uyari"));
        }

        return Ui.Kart(icerik, "Kontrol girişi");
    }

    private static UIElement? Resim(Uygulama app, Kayit? parca)
    {
        // A missing image, missing file or any load error returns null, and the header then shows
        // the title alone.
        if (parca == null || parca["resim"].Bos())
        {
            return null;
        }

        try
        {
            var yol = app.DosyaYolu(parca.Metin("resim"));
            if (!File.Exists(yol))
            {
                return null;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the file fully during EndInit, and the 160-pixel decode width keeps a
            // small thumbnail for the 96×72 box.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(yol);
            bitmap.DecodePixelWidth = 160;
            bitmap.EndInit();
            return new Image
            {
                Source = bitmap, Width = 96, Height = 72, Stretch = System.Windows.Media.Stretch.UniformToFill
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static UIElement Ozet(Uygulama app)
    {
        var bugun = Tr.Bugun();
        // Pareto covers the last 7 days; only the top 10 reasons become bars, labelled in upper
        // case.
        var pareto = PbArayuz.ParetoVeri(app, Pb.GunOnce(7), bugun);
        var grafik = pareto.Count == 0 ? (FrameworkElement)Ui.Bos("Son 7 günde hurda kaydı yok.", "onay")
            : Ui.CubukGrafik(pareto.Take(10).Select(v => (v.Neden.ToUpperInvariant(), (double)v.Adet)), "sayi", 150, "ana");
        // Sums inspected and scrap counts per part since 7 days ago and keeps parts whose scrap
        // percentage beats the target, e.g. 12 of 200 is 6%, kept against a 5% target; the k > 0
        // check guards the division.
        var hedefAsan = app.Db.Satirlar(
            "SELECT d.`parca_id`, SUM(d.`kontrol_edilen_adet`) AS `k`, SUM(d.`hurda_adet`) AS `h`, p.`hedef_fire_yuzde` AS `hedef` FROM `dokum_kayit` d " +
            "JOIN `parca` p ON p.`id` = d.`parca_id` WHERE d.`kontrol_edilen_adet` > 0 AND d.`tarih` >= ? GROUP BY d.`parca_id`",
            Pb.GunOnce(7)).Where(r => r.Ondalik("k") > 0 && r.Ondalik("h") / r.Ondalik("k") * 100 > r.Ondalik("hedef")).ToList();
        var tablo = Ui.Tablo(new[] { new TabloSutunu("Parça", false, "*"), new TabloSutunu("İç fire", true, "Auto"), new TabloSutunu("Hedef", true, "Auto") },
            hedefAsan.Select(r => (IEnumerable<object?>)new object[] { app.GorunumAdi("parca", r.Tam("parca_id")),
                Ui.Rozet("%" + Pb.Yuzde(r.Ondalik("h") / r.Ondalik("k") * 100), "kirmizi"), "%" + Pb.Yuzde(r["hedef"]) }).ToList(),
            bos: "Fire hedefini aşan parça yok.");
        // Chart and over-target table sit side by side in a two-column grid.
        return Ui.Izgara(new UIElement[] { Ui.Kart(grafik, "Son 7 gün hata Pareto'su"), Ui.Kart(tablo, "Fire hedefini aşan parçalar (7 gün)") }, 2);
    }
}
