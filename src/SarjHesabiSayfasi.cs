/*
 * Builds the charge calculation page for a melt. The user picks a target alloy, a furnace and the
 * liquid metal needed, which can be summed from the alloy's open work orders. The user also sets
 * each charge material's percentage share, and the page shows charge weights, estimated analysis,
 * corrections and how many batches are needed. Every choice lives in the page context's
 * parameters: each button writes parameters and calls Yenile, so Ciz rebuilds the whole page from
 * them. Ratios come from o_<id> parameters that OranlariYaz writes, or else from the alloy's last
 * closed batch. PartiOlustur then saves the result as planned melt batches inside one app.Db.Islem
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace PotaBasi;

public static class SarjHesabiSayfasi
{
    /// <summary>
    /// Rebuilds the page from b's parameters and returns at the first stage that lacks input: with
    /// no alloy it shows only the target card, and with no calculation request and no liquid amount
    /// it stops before any results.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // A missing or non-numeric parameter gives 0, which makes the lookups below find no match.
        // The alloy then stays null and the furnace falls back to the first in the list.
        long IdAl(string ad) => Cevir.SayisalMi(Pb.Metin(b.Al(ad))) ? Cevir.Tam(b.Al(ad)) : 0;

        var alasimlar = app.Listele("alasim", new() { ["aktif"] = 1 }, "kod ASC");
        var firinlar = app.Listele("ekipman_takip", new() { ["tur"] = "firin", ["aktif"] = 1 }, "kod ASC");
        long alasimId = IdAl("alasim");
        var alasim = alasimlar.FirstOrDefault(x => x.Id == alasimId);
        long firinId = IdAl("firin");
        var firin = firinlar.FirstOrDefault(x => x.Id == firinId) ?? firinlar.FirstOrDefault();

        var alasimSecim = Ui.Secim("Alaşım", alasimlar.Select(a => new SecimOgesi(a.Id.ToString(Pb.Inv), a.Metin("kod") + " · " + a.Metin("ad"))), alasim?.Id.ToString(Pb.Inv), "Alaşım seçin");
        var firinSecim = Ui.Secim("Fırın", firinlar.Select(f => new SecimOgesi(f.Id.ToString(Pb.Inv), f.Metin("ad") + " (" + Tr.SayiBicim(f["kapasite_kg"], 0) + " kg)")), firin?.Id.ToString(Pb.Inv));
        var siviGirdi = Ui.Sayi("Gerekli sıvı metal", Cevir.SayisalMi(b.Al("sivi")) ? Cevir.Ondalik(b.Al("sivi")) : null, 0, "kg", ipucu: "Boşsa seçilen iş emirlerinden hesaplanır.");
        // Changing the alloy clears every parameter except alloy and furnace. Work order picks,
        // liquid amount, ratios and the calculate flag all belong to the previous alloy.
        alasimSecim.Degisti += (a, e) => { b.Parametreler.Clear(); b.Parametreler["alasim"] = alasimSecim.SeciliDeger; b.Parametreler["firin"] = firinSecim.SeciliDeger; b.Yenile(); };

        var govde = Ui.Dikey(16, Ui.Kart(Ui.Form((alasimSecim, AlanGenisligi.Yarim), (firinSecim, AlanGenisligi.Ceyrek), (siviGirdi, AlanGenisligi.Ceyrek)), "Hedef"));

        if (alasim is null)
        {
            govde.Children.Add(Ui.Kart(Ui.Bos("Şarj hesabı için hedef alaşımı seçin.", "laboratuvar")));
            return govde;
        }

        // Selected work order ids come from the comma-separated "ie" parameter, and non-numeric
        // entries are dropped.
        var secIe = Pb.Metin(b.Al("ie")).Split(',', StringSplitOptions.RemoveEmptyEntries).Where(Cevir.SayisalMi).Select(Cevir.Tam).ToHashSet();
        var acik = app.Listele("is_emri", new() { ["alasim_id"] = alasim.Id, ["durum"] = new[] { "planlandi", "kaliplamada" } }, "plan_tarihi ASC");
        var ieKutulari = new List<(CheckBox Kutu, Kayit IsEmri)>();
        decimal potaKaybi = alasim.Ondalik("pota_kaybi_yuzde");

        // Liquid metal still needed for one work order: remaining molds (never below 0) times the
        // part's casting weight per mold. If the part record is missing, the order's own
        // gerekli_sivi_kg is used. Example: 40 molds required, 15 poured, 12 kg each gives 25 × 12
        // = 300 kg.
        decimal SiviIhtiyaci(Kayit ie)
        {
            var parca = Pb.Bul(app, "parca", ie["parca_id"]);
            var kalan = Math.Max(0, ie.Tam("gerekli_kalip") - ie.Tam("dokulen_kalip"));
            return parca is not null ? kalan * parca.Ondalik("kalip_dokum_agirligi_kg") : ie.Ondalik("gerekli_sivi_kg");
        }

        // Pot loss is added on top of the summed need. Example: 300 kg with 4% loss gives 300 ×
        // 1.04 = 312 kg.
        decimal onerilenSivi = acik.Where(ie => secIe.Contains(ie.Id)).Sum(ie => SiviIhtiyaci(ie)) * (1 + potaKaybi / 100);
        // The typed amount wins. Otherwise the suggestion is rounded to whole kg, and it becomes 0
        // when no orders are selected.
        decimal sivi = siviGirdi.Deger ?? (onerilenSivi > 0 ? Pb.Yuvarla(onerilenSivi, 0) : 0);
        if (siviGirdi.Deger is null && sivi > 0) { siviGirdi.Deger = sivi; }

        if (acik.Count > 0)
        {
            var satirlar = acik.Select(ie =>
            {
                var kutu = new CheckBox { IsChecked = secIe.Contains(ie.Id), VerticalAlignment = VerticalAlignment.Center };
                ieKutulari.Add((kutu, ie));
                return (IEnumerable<object?>)new object?[]
                {
                    kutu,
                    ie.Metin("is_emri_no"), app.GorunumAdi("parca", ie.Tam("parca_id")), Tr.TarihBicim(ie["plan_tarihi"]),
                    Tr.SayiBicim(Math.Max(0, ie.Tam("gerekli_kalip") - ie.Tam("dokulen_kalip")), 0),
                    Pb.Kg(SiviIhtiyaci(ie), 0)
                };
            }).ToList();
            var onerBtn = Ui.Buton("İş emirlerinden al", "ikincil", "liste", () =>
            {
                // Stores the ticked orders and removes "sivi" so the next render recomputes the
                // suggestion. Clearing the o_ ratios makes the ratio table fall back to the
                // last-batch template.
                b.Parametreler["ie"] = string.Join(",", ieKutulari.Where(x => x.Kutu.IsChecked ?? false).Select(x => x.IsEmri.Id.ToString(Pb.Inv)));
                b.Parametreler.Remove("sivi");
                OranlariYaz(b, null);
                b.Yenile();
            });
            govde.Children.Add(Ui.Kart(Ui.Tablo(
                [new TabloSutunu("", Genislik: "34"), new TabloSutunu("İş emri", Genislik: "Auto"), new TabloSutunu("Parça", Genislik: "2*"), new TabloSutunu("Plan", Genislik: "Auto"),
                 new TabloSutunu("Kalan kalıp", true, Genislik: "Auto"), new TabloSutunu("Sıvı metal", true, Genislik: "Auto")],
                satirlar), "Açık iş emirleri (" + alasim.Metin("kod") + ")", onerBtn, $"Seçilenlerin kalan kalıp × döküm ağırlığı + %{Pb.Yuzde(potaKaybi, 1)} pota kaybı"));
        }

        // Malzeme oranları
        string grup = alasim.Metin("metal_grubu");
        // A material fits when its metal group is blank or its comma list holds the alloy's group
        // as a whole entry. Wrapping both sides in commas stops a partial name from matching. For
        // example, ",gri,sfero," contains ",gri,".
        var malzemeler = app.Listele("malzeme", new() { ["sinif"] = "sarj", ["aktif"] = 1 }, "tip ASC, kod ASC")
            .Where(m => Cevir.Bos(m["metal_grubu"]) || ("," + m.Metin("metal_grubu") + ",").Contains("," + grup + ",", StringComparison.Ordinal)).ToList();

        // Şablon: seçili yoksa alaşımın son kapanmış partisi; en son yapılan şarj bir sonraki için en iyi başlangıçtır.
        var oranlar = new Dictionary<long, double>();
        // Only positive ratios taken from the parameters count. An empty or zero field means the
        // material is not in the charge.
        foreach (var m in malzemeler) if (Pb.Sayi(b.Al("o_" + m.Id.ToString(Pb.Inv))) is { } v && v > 0) oranlar[m.Id] = v;
        string? sablonKaynagi = null;
        if (oranlar.Count == 0)
        {
            var son = app.Listele("ergitme_parti", new() { ["alasim_id"] = alasim.Id, ["durum"] = "kapandi" }, "tarih DESC, id DESC", 1).FirstOrDefault();
            if (son is not null)
            {
                // The template uses only main-charge items without an owner account. Shares come
                // from actual kg, not planned kg.
                var ilaveler = app.Kalemler("ergitme_parti", son.Id).Where(k => k.Metin("ilave_turu") == "ana_sarj" && Cevir.Bos(k["sahip_cari_id"])).ToList();
                var toplam = ilaveler.Sum(k => k.Ondalik("gercek_kg"));
                if (toplam > 0)
                {
                    foreach (var g in ilaveler.GroupBy(k => k.Tam("malzeme_id")))
                        oranlar[g.Key] = Pb.Yuvarla((double)(g.Sum(k => k.Ondalik("gercek_kg")) / toplam * 100), 1);
                    // Rounding to one decimal can leave the total off 100, so the difference goes
                    // to the largest share. Example: three equal materials give 33.3 each,
                    // totalling 99.9, and the first of them becomes 33.4.
                    var kalan = 100 - oranlar.Values.Sum();
                    if (oranlar.Count > 0) oranlar[oranlar.OrderByDescending(x => x.Value).First().Key] += Pb.Yuvarla(kalan, 1);
                    sablonKaynagi = son.Metin("parti_no") + " partisinin oranları şablon olarak kullanıldı.";
                }
            }
        }

        var oranGirdileri = new Dictionary<long, SayiAlani>();
        var oranSatirlari = malzemeler.Select(m =>
        {
            // Template ratios are doubles and are converted to decimal for the field, which
            // accepts 0–100 with one decimal.
            var girdi = Ui.Sayi(null, oranlar.TryGetValue(m.Id, out var o) ? (decimal)o : null, 1, "%", enAz: 0, enCok: 100);
            girdi.SabitBasamak = false;
            girdi.Width = 110;
            oranGirdileri[m.Id] = girdi;
            return (IEnumerable<object?>)new object?[]
            {
                Ui.IkiSatir(m.Metin("ad"), app.Goster("malzeme", "tip", m["tip"])),
                girdi,
                "%" + Pb.Yuzde(m["metal_verimi_yuzde"], 1),
                Pb.Kg(m["stok_kg"], 0),
                Pb.MaliyetGorur(app) ? Tr.ParaBicim(m["ortalama_maliyet_kg"]) : "—"
            };
        }).ToList();

        // Writes the current form state, including every ratio field, into parameters and sets the
        // calculate flag. The next render then runs the calculation from those values.
        var hesapBtn = Ui.Buton("Hesapla", "ana", "hesap", () =>
        {
            b.Parametreler["alasim"] = alasimSecim.SeciliDeger;
            b.Parametreler["firin"] = firinSecim.SeciliDeger;
            b.Parametreler["sivi"] = siviGirdi.Deger?.ToString(Pb.Inv);
            OranlariYaz(b, oranGirdileri.ToDictionary(x => x.Key, x => x.Value.Deger));
            b.Parametreler["hesapla"] = "1";
            b.Yenile();
        });

        var oranTablo = Ui.Dikey(10, Ui.Tablo(
            [new TabloSutunu("Malzeme", Genislik: "2*"), new TabloSutunu("Oran", Genislik: "Auto"), new TabloSutunu("Metal verimi", true, Genislik: "Auto"), new TabloSutunu("Stok", true, Genislik: "Auto"), new TabloSutunu("₺/kg", true, Genislik: "Auto")],
            oranSatirlari, null, null, "Bu metal grubuna uygun aktif şarj malzemesi yok."));
        if (sablonKaynagi is not null) oranTablo.Children.Insert(0, Ui.Ipucu(sablonKaynagi));
        govde.Children.Add(Ui.Kart(oranTablo, "Ana şarj oranları (toplam %100)", hesapBtn));

        // The calculation also runs without pressing Hesapla whenever the liquid amount is
        // positive, for example after taking it from work orders.
        if (b.Al("hesapla") != "1" && sivi <= 0) return govde;

        var sonuc = Pb.SarjHesapla(app, alasim.Id, oranlar, (double)sivi);
        // A tolerance of 0.01 lets decimal ratios that sum to 100 within rounding through. Any
        // larger gap stops the page with an error.
        if (Math.Abs(sonuc.ToplamOran - 100) > 0.01)
        {
            govde.Children.Add(Ui.Uyari($"Oranların toplamı %{Pb.Yuzde(sonuc.ToplamOran, 2)}; şarj hesabı için tam %100 olmalı.", "hata"));
            return govde;
        }
        // Reached only after Hesapla was pressed with no positive liquid amount.
        if (sivi <= 0)
        {
            govde.Children.Add(Ui.Uyari("Gerekli sıvı metal miktarını girin ya da iş emirlerinden alın.", "uyari"));
            return govde;
        }

        var tahmin = sonuc.Tahmin;
        decimal kapasite = firin?.Ondalik("kapasite_kg") ?? 0;
        // The batch count is the charge divided by furnace capacity, rounded up. Example: 2350 kg
        // into a 1000 kg furnace gives ceil(2.35) = 3. With no furnace or zero capacity, one batch
        // is assumed.
        int partiSayisi = kapasite > 0 ? (int)Math.Ceiling((decimal)sonuc.SarjKg / kapasite) : 1;
        // Cost is scaled to one tonne of estimated liquid. Example: 45000 over 1500 kg gives 45000
        // / 1.5 = 30000 per tonne.
        double maliyetTon = tahmin.SiviKg > 0 ? tahmin.Maliyet / (tahmin.SiviKg / 1000) : 0;
        var duzeltme = Pb.Duzeltme(app, alasim.Id, tahmin.Analiz, tahmin.SiviKg, kapasite > 0 ? (double)kapasite : null);

        var ozet = new List<UIElement>
        {
            Ui.Istatistik("Şarj toplamı", Pb.Kg(sonuc.SarjKg, 0), icon: "kutu", renk: "mavi", aciklama: "Ortalama metal verimi %" + Pb.Yuzde(sonuc.OrtalamaVerim, 1)),
            Ui.Istatistik("Tahmini sıvı metal", Pb.Kg(tahmin.SiviKg, 0), icon: "damla", renk: "turkuaz", aciklama: "Hedef " + Pb.Kg(sivi, 0)),
            Ui.Istatistik("Parti", partiSayisi.ToString(Pb.Inv), icon: "alev", renk: partiSayisi > 1 ? "turuncu" : "yesil", aciklama: kapasite > 0 ? "Fırın kapasitesi " + Pb.Kg(kapasite, 0) : null)
        };
        if (Pb.MaliyetGorur(app))
            ozet.Add(Ui.Istatistik("Şarj maliyeti / ton sıvı", Tr.ParaBicim((decimal)maliyetTon), icon: "para", renk: "yesil", aciklama: "Toplam " + Tr.ParaBicim((decimal)tahmin.Maliyet)));
        govde.Children.Add(Ui.DengeliIzgara(ozet, 4, 16, 200));
        if (partiSayisi > 1)
            govde.Children.Add(Ui.Uyari($"Şarj ({Pb.Kg(sonuc.SarjKg, 0)}) fırın kapasitesini aşıyor: {partiSayisi} partiye bölünmesi önerilir; \"Parti oluştur\" şarjı eşit bölerek {partiSayisi} parti açar.", "uyari"));

        var kalemSatirlar = sonuc.Kalemler.Select(kv =>
        {
            // A result material that is outside the filtered list is fetched by id.
            var k = malzemeler.FirstOrDefault(x => x.Id == kv.Key) ?? app.Bul("malzeme", kv.Key);
            return (IEnumerable<object?>)new object?[] { k.Metin("ad"), "%" + Pb.Yuzde(oranlar[kv.Key], 1), Pb.Kg(kv.Value, 1), Pb.MaliyetGorur(app) ? Tr.ParaBicim(k.Ondalik("ortalama_maliyet_kg") * (decimal)kv.Value) : "—" };
        }).ToList();
        // For gray and ductile iron, carbon equivalent is C + (Si + P) / 3, with a missing Si or P
        // counted as 0. Example: C 3.5, Si 2.4, P 0.06 gives 3.5 + 2.46 / 3 = 4.32. It is flagged
        // out of range when below ce_min or above ce_max, and either limit may be absent.
        string? uyariMetni = grup is "gri" or "sfero" && tahmin.Analiz.ContainsKey("c")
            ? $"Tahmini karbon eşdeğeri CE = {Pb.Yuzde(tahmin.Analiz["c"] + ((tahmin.Analiz.TryGetValue("si", out var si) ? si : 0) + (tahmin.Analiz.TryGetValue("p", out var p) ? p : 0)) / 3, 2)}" +
              ((Pb.Sayi(alasim["ce_min"]) is { } min && tahmin.Analiz["c"] + ((tahmin.Analiz.TryGetValue("si", out var siMin) ? siMin : 0) + (tahmin.Analiz.TryGetValue("p", out var pMin) ? pMin : 0)) / 3 < min) ||
               (Pb.Sayi(alasim["ce_max"]) is { } max && tahmin.Analiz["c"] + ((tahmin.Analiz.TryGetValue("si", out var siMax) ? siMax : 0) + (tahmin.Analiz.TryGetValue("p", out var pMax) ? pMax : 0)) / 3 > max)
               ? " (alaşım CE aralığı dışında)" : " (aralıkta)")
            : null;

        var partiBtn = Ui.Buton(partiSayisi > 1 ? partiSayisi + " parti oluştur" : "Parti oluştur", "ana", "onay", () =>
        {
            // The results belong to the furnace and liquid amount they were calculated with, so
            // after a change on the form nothing is saved until it is calculated again.
            if (firinSecim.SeciliDeger != firin?.Id.ToString(Pb.Inv) || siviGirdi.Deger != sivi) { app.Bildir("uyari", "Fırın ya da sıvı metal değişti; önce yeniden hesaplayın."); return; }
            // Passes the values captured in this render, so the batches match the tables shown.
            PartiOlustur(app, alasim, firin, sivi, sonuc, duzeltme, partiSayisi);
        });
        govde.Children.Add(Ui.Kart(Ui.Dikey(10,
            Ui.Tablo([new TabloSutunu("Malzeme", Genislik: "2*"), new TabloSutunu("Oran", Sayisal: true, Genislik: "Auto"), new TabloSutunu("Şarj", Sayisal: true, Genislik: "Auto"), new TabloSutunu("Maliyet", Sayisal: true, Genislik: "Auto")], kalemSatirlar),
            uyariMetni is null ? null : Ui.Ipucu(uyariMetni)),
            "Şarj", partiBtn));

        govde.Children.Add(Ui.Kart(Ui.Dikey(10,
            PbArayuz.AnalizTablosu(app, alasim.Id, tahmin.Analiz, duzeltme.Oneriler.Count > 0 ? duzeltme.Analiz : null, "Düzeltme sonrası"),
            PbArayuz.DuzeltmeTablosu(duzeltme)),
            "Tahmini analiz ve düzeltme"));
        govde.Children.Add(Ui.Ipucu("Tahmini analiz = Σ (kg × element % × element verimi) / Σ (kg × metal verimi); kalan element 100 − diğerleri. Düzeltme ilave malzemenin diğer elementlerini ve seyrelmeyi hesaba katarak en fazla 5 tur yinelenir. En düşük maliyetli şarj optimizasyonu sonraki sürümdedir."));
        return govde;
    }

    /// <summary>
    /// Removes every o_ parameter first, so a material that is now blank or missing keeps no stale
    /// ratio. With null it only clears, and otherwise it writes each positive ratio in invariant
    /// culture.
    /// </summary>
    private static void OranlariYaz(SayfaBaglami b, IReadOnlyDictionary<long, decimal?>? oranlar)
    {
        foreach (var anahtar in b.Parametreler.Keys.Where(k => k.StartsWith("o_", StringComparison.Ordinal)).ToList())
            b.Parametreler.Remove(anahtar);
        if (oranlar is null) return;
        foreach (var (id, oran) in oranlar)
        {
            if (oran is { } deger && deger > 0)
                b.Parametreler["o_" + id.ToString(Pb.Inv)] = deger.ToString(Pb.Inv);
        }
    }

    /// <summary>
    /// Without a furnace nothing is saved. All batches are written inside one app.Db.Islem call
    /// wrapped by KayitIslemleri.Dene. When Dene reports failure, the method returns before any
    /// announcement or navigation.
    /// </summary>
    private static void PartiOlustur(Uygulama app, Kayit alasim, Kayit? firin, decimal sivi, Pb.SarjSonucu sonuc, Pb.DuzeltmeSonucu duzeltme, int partiSayisi)
    {
        if (firin is null) { app.Bildir("uyari", "Parti için fırın seçin."); return; }
        var idler = new List<long>();
        if (!KayitIslemleri.Dene(app, () => app.Db.Islem(() =>
        {
            for (int p = 0; p < partiSayisi; p++)
            {
                // Each batch gets an equal share of every material, rounded to 0.1 kg. Example:
                // 2350 kg over 3 batches gives 783.3 kg per batch, so rounding can shift the total
                // slightly.
                var kalemler = sonuc.Kalemler.Select(kv => { var malzeme = app.Bul("malzeme", kv.Key); return new Kayit { ["malzeme_id"] = kv.Key, ["ilave_turu"] = "ana_sarj", ["planlanan_kg"] = Pb.Yuvarla((decimal)kv.Value / partiSayisi, 1), ["birim_maliyet"] = malzeme["ortalama_maliyet_kg"] }; }).ToList();
                // Correction additions are split across batches the same way as the main charge.
                foreach (var o in duzeltme.Oneriler)
                    kalemler.Add(new Kayit { ["malzeme_id"] = o.MalzemeId, ["ilave_turu"] = o.Tur, ["planlanan_kg"] = Pb.Yuvarla((decimal)o.Kg / partiSayisi, 1), ["birim_maliyet"] = o.BirimMaliyet });
                idler.Add(app.Kaydet("ergitme_parti", new Kayit
                {
                    ["tarih"] = Tr.Bugun(), ["firin_id"] = firin.Id, ["alasim_id"] = alasim.Id,
                    ["hedef_sivi_kg"] = Pb.Yuvarla(sivi / partiSayisi, 0), ["durum"] = "planlandi",
                    ["notlar"] = "Şarj hesabından oluşturuldu" + (partiSayisi > 1 ? " (" + (p + 1) + " / " + partiSayisi + ")" : "")
                }, kalemler: kalemler));
            }
        })))
            return;
        KayitIslemleri.Duyur("ergitme_parti");
        app.Bildir("basari", idler.Count + " ergitme partisi planlandı. Şarj föyü açılıyor.");
        // Only the first batch's charge sheet is printed and opened. The others are reached
        // through their records.
        Gezgin.Yazdir("ergitme_parti", idler[0], "sarj-foyu");
        Gezgin.Ac("ergitme_parti", idler[0]);
    }
}
