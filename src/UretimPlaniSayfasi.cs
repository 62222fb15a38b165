/*
 * Builds the production-plan page as a vertical stack of three cards, all computed from database
 * reads made while the page is drawn. The first card lists open order lines that still need
 * planning, each with a checkbox, and a button that opens work orders for the checked lines in one
 * database operation and then redraws the page through the context. The second card sums remaining
 * molds per molding line for the next seven days, and the third groups the same open work orders
 * by alloy to estimate liquid metal, suggest a furnace and count batches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace PotaBasi;

/// <summary>Üretim → <strong>Üretim planı</strong>. Bekleyen iş emirlerini (kalan kalıp, parça model/raf
/// durumu, kalan ıslak kum), kalıplama hattı yükünü ve alaşım bazında sıvı metal ihtiyacını gösterir.</summary>
public static class UretimPlaniSayfasi
{
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // When the page is opened for an order, only that order's lines start checked; otherwise
        // vurgu is 0 and every eligible line starts checked.
        var vurgu = b.Varlik == "siparis" ? b.Id ?? 0 : 0;
        var yaz = app.Kimlik.Izin("is_emri", "yaz");

        // Planlanmamış açık sipariş kalemleri (termin sırasıyla).
        var plansiz = app.Db.Satirlar("SELECT k.`id` FROM `siparis_kalem` k JOIN `siparis` s ON s.`id` = k.`siparis_id` WHERE s.`durum` IN ('acik','uretimde','kismi_sevk') AND COALESCE(k.`kalan`, k.`adet`) > 0 ORDER BY k.`termin` ASC, k.`id` ASC");
        var plansizSatirlar = new List<PlanSatiri>();
        foreach (var pk in plansiz)
        {
            // The query above only gives ids, so each line is reloaded in full here, one query per
            // line.
            var kalem = app.Db.Satir("SELECT * FROM `siparis_kalem` WHERE `id` = ?", pk.Tam("id"));
            var siparis = app.Bul("siparis", kalem.Tam("siparis_id"))!;
            var parca = Pb.Bul(app, "parca", kalem!["parca_id"])!;
            // Lines whose part record cannot be found are skipped and never appear in the table.
            if (parca == null) continue;
            // Sums planned quantities of non-cancelled work orders by order and part, so two lines
            // of the same part in one order see the same total.
            long planli = app.Db.DegerTam("SELECT COALESCE(SUM(`planlanan_adet`),0) FROM `is_emri` WHERE `siparis_id` = ? AND `parca_id` = ? AND COALESCE(`durum`, '') != 'iptal'", siparis.Id, parca.Id);
            // A null remaining amount falls back to the ordered quantity.
            long kalanAdet = kalem!["kalan"] != null ? kalem.Tam("kalan") : kalem.Tam("adet");
            // Kalem kalanı planlı miktarı da kapsar (üretilip sevk edilen daha planda sayılırdı); sevk edilmiş kısım plandan düşülür.
            long plandanKalan = Math.Max(0, kalanAdet - Math.Max(0, planli - kalem.Tam("sevk_edilen")));
            long kalip = Pb.GerekliKalip(plandanKalan, parca.Ondalik("hedef_fire_yuzde"), parca.Tam("goz_sayisi"));
            plansizSatirlar.Add(new PlanSatiri(kalem, siparis, parca, planli, plandanKalan, kalip, kalip * parca.Ondalik("kalip_dokum_agirligi_kg")));
        }

        var bugun = Tr.Bugun();
        // The plan date defaults to tomorrow and the molding line to makine_hatti_1.
        var planTarihi = Ui.Tarih(null, Saat.Bugun.AddDays(1));
        planTarihi.Width = 150;
        var hat = Ui.Secim(null, app.Varlik("is_emri").Alanlar["kalip_hatti"].Secenekler, "makine_hatti_1");
        hat.Width = 180;
        var kutular = new List<(CheckBox cb, PlanSatiri s)>();
        var satirlar = plansizSatirlar.Select(s =>
        {
            bool modelHazir = s.Parca.Metin("model_durum") == "kullanima_hazir";
            // A box can be ticked only when something is left to plan and the model is ready; it
            // is also disabled without write permission on work orders.
            var cb = new CheckBox { IsChecked = s.Planlanacak > 0 && modelHazir && (vurgu == 0 || vurgu == s.Siparis.Id), IsEnabled = s.Planlanacak > 0 && modelHazir && yaz, VerticalAlignment = VerticalAlignment.Center };
            kutular.Add((cb, s));
            // Lateness is an ordinal string comparison, which orders dates correctly only while
            // both values share the same fixed-width date format.
            bool gec = !Cevir.Bos(s.Kalem["termin"]) && string.CompareOrdinal(s.Kalem.Metin("termin"), bugun) < 0;
            return (IEnumerable<object?>)[cb,
                Ui.IkiSatir(s.Siparis.Metin("siparis_no"), app.GorunumAdi("cari", s.Siparis.Tam("cari_id"))),
                Ui.IkiSatir(s.Parca.Metin("parca_no"), s.Parca.Metin("ad")),
                Tr.SayiBicim(s.Kalem["kalan"] ?? s.Kalem["adet"], 0), Tr.SayiBicim(s.Planlanan, 0), Ui.Kalin(Tr.SayiBicim(s.Planlanacak, 0)),
                Ui.IkiSatir(app.Goster("parca", "model_durum", s.Parca["model_durum"]), (s.Parca.MetinVeyaNull("raf_konumu") is { } r ? "Raf " + r : null), false, modelHazir ? "MutedBrush" : "DangerBrush"),
                Tr.SayiBicim(s.Kalip, 0), Tr.SayiBicim(s.Sivi, 0), gec ? Ui.Rozet(Tr.TarihBicim(s.Kalem["termin"]), "kirmizi", true) : Tr.TarihBicim(s.Kalem["termin"])];
        }).ToList();
        var isTablosu = Ui.Tablo(
            new TabloSutunu[] { new(string.Empty, false, "34"), new("Sipariş", false, "1.4*"), new("Parça", false, "1.6*"), new("Kalan", true), new("Planlı", true), new("Planlanacak", true), new("Model / raf", false, "1.3*"), new("Kalıp", true), new("Sıvı kg", true), new("Termin", false) },
            satirlar, bos: "Açık sipariş kalemi yok.");
        var isEmriButonu = yaz ? Ui.Buton("Seçililer için iş emri oluştur", "ana", "onay", () =>
        {
            // Only rows whose box is explicitly checked are used; a null IsChecked counts as
            // unchecked.
            var secili = kutular.Where(x => x.cb.IsChecked == true).Select(x => x.s).ToList();
            if (secili.Count == 0) { app.Bildir("uyari", "İş emri için en az bir kalem seçin."); return; }
            // An empty date picker falls back to today's date.
            string tarih = planTarihi.Deger?.ToString("yyyy-MM-dd", Pb.Inv) ?? bugun;
            int n = 0;
            // All work orders are saved inside one app.Db.Islem call; if any step throws, Dene
            // reports failure and the handler returns before announcing, notifying or refreshing.
            if (!KayitIslemleri.Dene(app, () => app.Db.Islem(() =>
            {
                foreach (var (kalem, siparis, parca, _, planlanacak, _, _) in secili)
                {
                    // The model status is checked again at save time, so a line with a model that
                    // is not ready stops the whole batch with a message naming the part.
                    if (parca.Metin("model_durum") != "kullanima_hazir")
                        throw new Hata(parca.Metin("parca_no") + " modeli kullanıma hazır değil; iş emri açılamaz.");
                    // Priority is acil when the due date is today plus three days or earlier, late
                    // lines included; lines without a due date are normal.
                    app.Kaydet("is_emri", new Kayit { ["siparis_id"] = siparis.Id, ["parca_id"] = parca.Id, ["planlanan_adet"] = planlanacak, ["plan_tarihi"] = tarih, ["kalip_hatti"] = hat.SeciliDeger, ["durum"] = "planlandi", ["oncelik"] = !Cevir.Bos(kalem["termin"]) && string.CompareOrdinal(kalem.Metin("termin"), Tr.TarihEkle(bugun, 3, "day")) <= 0 ? "acil" : "normal" });
                    n++;
                }
            }))) return;
            KayitIslemleri.Duyur("is_emri");
            app.Bildir("basari", n + " iş emri oluşturuldu (" + Tr.TarihBicim(tarih) + ").");
            // Redrawing the page recomputes the table, so newly planned quantities drop out of the
            // to-plan column.
            b.Yenile();
        }) : null;
        var planDenetimi = new WrapPanel();
        foreach (UIElement oge in new UIElement[] { Ui.Yazi("Plan tarihi"), planTarihi, Ui.Yazi("Hat"), hat })
            if (oge is FrameworkElement fe) { fe.Margin = new Thickness(0, 4, 10, 4); fe.VerticalAlignment = VerticalAlignment.Center; planDenetimi.Children.Add(fe); }

        var dikey = Ui.Dikey(16);
        dikey.Children.Add(Ui.Kart(Ui.Dikey(10,
                yaz ? planDenetimi : null,
                isTablosu),
            "Açık sipariş kalemleri (termin sırasıyla)", isEmriButonu,
            "Gerekli kalıp = tavan(adet / (1 − hedef fire) / göz sayısı); modeli hazır olmayan kalemler seçilemez."));

        // Kalıplama hattı yükü — önümüzdeki 7 gün, hat × gün kalan kalıp.
        var acikIe = app.Listele("is_emri", new Kosul { ["durum"] = new[] { "planlandi", "kaliplamada", "dokuldu", "kontrolde" } }, "plan_tarihi ASC");
        var hatlar = app.Varlik("is_emri").Alanlar["kalip_hatti"].Secenekler;
        var gunler = Enumerable.Range(0, 7).Select(i => Saat.Bugun.AddDays(i).ToString("yyyy-MM-dd", Pb.Inv)).ToList();
        var hatSatirlari = hatlar.Select(h => (IEnumerable<object?>)
            new object?[] { h.Value }.Concat(gunler.Select(g =>
            {
                // The today column also absorbs every work order planned before today; remaining
                // molds are clamped at zero, e.g. 40 required and 15 poured gives 25. Orders dated
                // beyond the seven days or on other lines are not counted.
                long kalan = acikIe.Where(ie => ie.Metin("kalip_hatti") == h.Key && (ie.Metin("plan_tarihi") == g || (g == bugun && string.CompareOrdinal(ie.Metin("plan_tarihi"), bugun) < 0)))
                                   .Sum(ie => Math.Max(0, ie.Tam("gerekli_kalip") - ie.Tam("dokulen_kalip")));
                return (object?)(kalan <= 0 ? "—" : Tr.SayiBicim(kalan, 0));
            }))).ToList();
        var hatSutunlari = new List<TabloSutunu> { new("Hat", false, "1.6*") };
        // Headers show only the first five characters of the formatted date.
        hatSutunlari.AddRange(gunler.Select(g => new TabloSutunu(Tr.TarihBicim(g)[..5], true, "*")));

        // Only planned or molding work orders get printed cards, even though the load table also
        // counts poured and inspected ones.
        var kartlar = acikIe.Where(ie => ie.Metin("durum") is "planlandi" or "kaliplamada").ToList();
        var kartlariYazdir = Ui.Buton("Kalıplama kartlarını yazdır", "hayalet", "yazdir", () => KartlariYazdir(app, kartlar));
        dikey.Children.Add(Ui.Kart(Ui.Tablo(hatSutunlari, hatSatirlari, bos: "Kayıt bulunamadı."),
            "Kalıplama hattı yükü (kalan kalıp, 7 gün)", kartlariYazdir, "Bugün sütunu gecikmiş iş emirlerini de içerir."));

        // Alaşım bazında sıvı metal ihtiyacı.
        var firinlar = app.Listele("ekipman_takip", new Kosul { ["tur"] = "firin", ["aktif"] = 1 });
        // Sorting by capacity descending makes each FirstOrDefault below pick the largest matching
        // furnace.
        var kapasiteyeGoreFirinlar = firinlar.OrderByDescending(f => f.Ondalik("kapasite_kg")).ToList();
        var alasimTablosu = acikIe.Where(ie => ie.Metin("durum") is "planlandi" or "kaliplamada")
            .GroupBy(ie => ie.Tam("alasim_id"))
            .Select(g =>
            {
                var alasim = app.Bul("alasim", g.Key);
                // Example: 25 remaining molds at 12 kg each give 300 kg; a 5 percent crucible loss
                // raises it to 315 kg before rounding. A missing part counts as 0 kg.
                decimal sivi = g.Sum(ie =>
                {
                    var parca = Pb.Bul(app, "parca", ie["parca_id"]);
                    return Math.Max(0, ie.Tam("gerekli_kalip") - ie.Tam("dokulen_kalip")) * (parca?.Ondalik("kalip_dokum_agirligi_kg") ?? 0);
                }) * (1 + (alasim?.Ondalik("pota_kaybi_yuzde") ?? 0) / 100m);
                return new { alasim, sivi = Pb.Yuvarla(sivi, 0), isEmriSayisi = g.Count() };
            })
            .Where(x => x.alasim != null && x.sivi > 0)
            .Select(x =>
            {
                string grup = x.alasim!.Metin("metal_grubu");
                // Aluminium, brass and bronze groups match pota_gazli or direncli furnaces and all
                // other groups match any other type; with no match the largest active furnace is
                // used.
                var firin = kapasiteyeGoreFirinlar.FirstOrDefault(f => (grup is "aluminyum" or "pirinc" or "bronz" && f.Metin("firin_tipi") is "pota_gazli" or "direncli") || (grup is not ("aluminyum" or "pirinc" or "bronz") && f.Metin("firin_tipi") is not ("pota_gazli" or "direncli"))) ?? kapasiteyeGoreFirinlar.FirstOrDefault();
                decimal firinKapasitesi = firin?.Ondalik("kapasite_kg") ?? 0;
                // Example: 315 kg in a 200 kg furnace needs ceil(1.575) = 2 batches; with no
                // furnace or zero capacity it reports 1.
                int parti = firinKapasitesi > 0 ? (int)Math.Ceiling(x.sivi / firinKapasitesi) : 1;
                // The amount passed to the charge page is capped at one furnace load, so a
                // multi-batch need sends a single full batch.
                long alasimId = x.alasim!.Id; long firinId = firin?.Id ?? 0; decimal sivi = firinKapasitesi > 0 ? Math.Min(x.sivi, firinKapasitesi) : x.sivi;
                // The transfer button is shown only to the uretim_sefi role.
                return (IEnumerable<object?>)[x.alasim.Metin("kod"), x.isEmriSayisi.ToString(Pb.Inv), Pb.Kg(x.sivi, 0), firin?.Metin("ad") ?? "—", parti.ToString(Pb.Inv),
                    app.Kimlik.RolIzinli(new[] { "uretim_sefi" }) ? Ui.Buton("Şarj hesabına aktar", "ikincil", "hesap", () => Gezgin.Sayfa("sarj-hesabi", new { alasim = alasimId, firin = firinId, sivi = sivi.ToString("0", Pb.Inv) })) : null];
            }).ToList();
        dikey.Children.Add(Ui.Kart(Ui.Tablo(
            new TabloSutunu[] { new("Alaşım", false, "*"), new("İş emri", true), new("Sıvı metal ihtiyacı", true), new("Önerilen fırın", false, "*"), new("Parti", true), new(string.Empty, false, "Auto") },
            alasimTablosu, bos: "Planlı iş emri yok."), "Alaşım bazında sıvı metal ihtiyacı", null,
            "Kalan kalıp × kalıp döküm ağırlığı × (1 + pota kaybı); parti sayısı fırın kapasitesine göre"));
        return dikey;
    }

    /// <summary>Planlı iş emirlerinin kalıplama kartlarını, her iş emri ayrı sayfada olmak üzere PDF olarak verir.</summary>
    private static void KartlariYazdir(Uygulama app, List<Kayit> isEmirleri)
    {
        // An empty list only shows a notice; no document is created.
        if (isEmirleri.Count == 0) { app.Bildir("bilgi", "Yazdırılacak planlı iş emri yok."); return; }
        var y = BelgeServisi.Yazici(app, "Kalıplama kartları", isEmirleri.Count + " iş emri", null, Saat.Bugun);
        for (int i = 0; i < isEmirleri.Count; i++)
        {
            // Each work order after the first starts on a new page, so the document has one page
            // per work order.
            if (i > 0) y.SayfaSonu();
            y.Bolum(isEmirleri[i].Metin("is_emri_no") + " · " + app.GorunumAdi("parca", isEmirleri[i].Tam("parca_id")));
            PbBelgeler.IsEmriKarti(y, isEmirleri[i], app);
        }
        // The file name carries today's date, so files saved again on the same day get the same
        // name.
        DisaAktar.Pdf(app, y, "kaliplama-kartlari-" + Tr.Bugun());
    }

    /// <summary>Plansız sipariş kalemi satırı: kalem + sipariş + parça + üretim planına devirde
    /// kullanılan türetilmiş değerler (planlanan/planlanacak adet, kalıp, sıvı metal). Yapısal eşitlik.</summary>
    private sealed record PlanSatiri(Kayit Kalem, Kayit Siparis, Kayit Parca, long Planlanan, long Planlanacak, long Kalip, decimal Sivi);
}
