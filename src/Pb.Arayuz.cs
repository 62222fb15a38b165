/*
 * Builds the WPF fragments that appear under record forms and on dashboards. These are
 * element-range comparison tables, correction proposals, summary sections for customers, alloys,
 * materials, scrap purchases, parts, quotes, orders, melt batches, analyses, lots and shipments,
 * plus dashboard tiles. Each method reads the given record and `app`, runs its own SQL through
 * `app.Db`, derives ratios, and returns a finished element, or null where the method's return type
 * allows and there is nothing to show. Only `OneriyiEkle` writes data. Every navigation button
 * copies the record id into a local `long` before building its lambda. `AnalizOzeti` feeds
 * `AnalizTablosu` and `DuzeltmeTablosu`, and passes an `OneriyiEkle` callback only when the batch
 * can still take items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Arayuz;
using CY.Veri;
using C = CY.Arayuz.Ui;

namespace PotaBasi;

/// <summary>Genel kayıt formundan çağrılan alan sonrası tabloları.</summary>
public static class PbArayuz
{
    // ------------------------------------------------------------------
    // Analiz ve alaşım tabloları
    // ------------------------------------------------------------------

    public static UIElement AnalizTablosu(CY.Veri.Uygulama app, long alasimId, IReadOnlyDictionary<string, double> analiz,
        IReadOnlyDictionary<string, double>? ikinci = null, string ikinciBaslik = "Düzeltme sonrası", string degerBaslik = "Değer")
    {
        // The element definitions of the alloy drive the rows. An element present in `analiz` but
        // not defined for the alloy is never shown, and a defined element missing from `analiz`
        // shows a dash.
        var tanim = Pb.AlasimTanim(app, alasimId);
        // With no defined ranges a warning is returned instead of an empty table.
        if (tanim.Count == 0) return C.Uyari("Alaşım kartında element aralıkları tanımlı değil.");
        var satirlar = tanim.Select(kv =>
        {
            // Each entry pairs an element key with its range record, which supplies `min_yuzde`,
            // `max_yuzde`, the `kalan_mi` flag and the input to `Pb.Hedef`.
            var (el, k) = kv;
            // The first cell is a two-line label marked "kalan" when the range record's `kalan_mi`
            // flag is set, otherwise just the bold symbol.
            var hucreler = new List<object> { k.Bool("kalan_mi") ? (object)C.IkiSatir(Pb.Sembol[el], "kalan", true) : C.Kalin(Pb.Sembol[el]) };
            hucreler.Add(Pb.Yuzde(k["min_yuzde"], 3));
            hucreler.Add(Pb.Yuzde(Pb.Hedef(k), 3));
            hucreler.Add(Pb.Yuzde(k["max_yuzde"], 3));
            // Passing null rather than 0 for an unmeasured element makes `DegerRozeti` show a dash
            // instead of a badge for a zero value.
            hucreler.Add(DegerRozeti(analiz.TryGetValue(el, out var v) ? v : (double?)null, k));
            // The second value column is added only when `ikinci` is given, under the same
            // condition as the header at the column setup, so every row keeps the header's column
            // count.
            if (ikinci != null) hucreler.Add(DegerRozeti(ikinci.TryGetValue(el, out var v2) ? v2 : (double?)null, k));
            return (IEnumerable<object>)hucreler;
        }).ToList();
        // The value header is built from `degerBaslik`, so the default gives "Değer %". The
        // element column takes the remaining width and the numeric columns size to content.
        var sut = new List<TabloSutunu> { new("Element", false, "*"), new("Min %", true, "Auto"), new("Hedef %", true, "Auto"), new("Maks %", true, "Auto"), new(degerBaslik + " %", true, "Auto") };
        // This must stay in step with the row condition above, or rows would have one cell more or
        // fewer than the headers.
        if (ikinci != null) sut.Add(new(ikinciBaslik + " %", true, "Auto"));
        return C.Tablo(sut, satirlar);
    }

    /// <summary>
    /// A missing value becomes a plain dash. Otherwise the value is formatted to three decimals in
    /// a badge that is red when `Pb.AralikDisi` reports it outside the range record `k`, and green
    /// otherwise.
    /// </summary>
    internal static object DegerRozeti(double? v, CY.Veri.Kayit k) =>
        v is null ? "—" : C.Rozet(Pb.Yuzde(v.Value, 3), Pb.AralikDisi(v.Value, k) ? "kirmizi" : "yesil", false);

    /// <summary>Düzeltme önerisi gösterimi. <paramref name="ekle"/> verilirse parti için kalem olarak eklenebilir.</summary>
    public static UIElement DuzeltmeTablosu(Pb.DuzeltmeSonucu d, Action? ekle = null)
    {
        // The panel is always returned, even when it ends up holding only a status message.
        var p = C.Dikey(8);
        // The proposal table, the fit message and the add button appear only when there is at
        // least one proposal; warnings are listed in either case.
        if (d.Oneriler.Count > 0)
        {
            // The header shows the iteration count and the liquid metal weight rounded to whole
            // kilograms.
            p.Children.Add(C.UstBaslik($"Düzeltme önerisi ({d.Iterasyon} tur, sıvı {CY.Veri.Tr.SayiBicim((decimal)d.SiviKg, 0)} kg)"));
            // A proposal of type "duzeltme" is labelled as an addition in blue; any other type is
            // labelled as dilution in purple. Quantities are shown with one decimal.
            var satirlar = d.Oneriler.Select(o => (IEnumerable<object>)new object[]
            {
                o.Ad, C.Rozet(o.Tur == "duzeltme" ? "İlave" : "Seyreltme", o.Tur == "duzeltme" ? "mavi" : "mor"),
                o.Aciklama, C.Kalin(CY.Veri.Tr.SayiBicim((decimal)o.Kg, 1) + " kg"),
            }).ToList();
            p.Children.Add(C.Tablo(new TabloSutunu[] { new("Malzeme", false, "2*"), new("Tür", false, "Auto"), new("Neden", false, "2*"), new("Miktar", true, "Auto") }, satirlar));
            // `Uygun` picks between the success note and the warning telling the user to review
            // the charge.
            p.Children.Add(d.Uygun ? C.Uyari("Öneri uygulanınca tüm elementler aralığa giriyor (tahmini).", "basari")
                          : C.Uyari("Öneri uygulansa da bazı elementler aralık dışında kalıyor; şarjı gözden geçirin.", "uyari"));
            // The button exists only when a callback is supplied. `AnalizOzeti` supplies one only
            // for planned or melting batches and for users with write permission.
            if (ekle != null) p.Children.Add(C.Buton("Öneriyi partiye kalem olarak ekle", "ana", "ekle", ekle));
        }
        // Warnings are listed after the proposal block.
        foreach (var u in d.Uyarilar) p.Children.Add(C.Uyari(u));
        // The all-in-range message needs both lists empty, so a result carrying only warnings
        // shows no success note.
        if (d.Oneriler.Count == 0 && d.Uyarilar.Count == 0) p.Children.Add(C.Uyari("Tüm elementler aralıkta; düzeltme gerekmiyor.", "basari"));
        return p;
    }

    /// <summary>Düzeltme önerisini açık (planlandı / ergitiliyor) partinin kalemlerine ekler.</summary>
    public static bool OneriyiEkle(CY.Veri.Uygulama app, long partiId, Pb.DuzeltmeSonucu d)
    {
        // The whole update runs inside `app.Db.Islem` wrapped by `KayitIslemleri.Dene`, and `ok`
        // is whatever `Dene` reports. The existing items are read back with their chosen columns
        // so that the list passed to `Kaydet` holds every previous item plus the new ones.
        var ok = KayitIslemleri.Dene(app, () => app.Db.Islem(() =>
        {
            var mevcut = app.Kalemler("ergitme_parti", partiId).Select(k => k.Sec(new[] { "malzeme_id", "ilave_turu", "planlanan_kg", "gercek_kg", "birim_maliyet", "sahip_cari_id" })).ToList();
            foreach (var o in d.Oneriler)
                mevcut.Add(new() { ["malzeme_id"] = o.MalzemeId, ["ilave_turu"] = o.Tur, ["planlanan_kg"] = (decimal)o.Kg, ["gercek_kg"] = (decimal)o.Kg, ["birim_maliyet"] = o.BirimMaliyet });
            // An empty `Kayit` is passed as the header, so only the item list is supplied for
            // batch `partiId`.
            app.Kaydet("ergitme_parti", new CY.Veri.Kayit(), partiId, mevcut);
        }));
        // The change announcement and the success notice with the added item count happen only
        // after a successful save.
        if (ok) { KayitIslemleri.Duyur("ergitme_parti", partiId); app.Bildir("basari", d.Oneriler.Count + " düzeltme kalemi partiye eklendi."); }
        return ok;
    }

    // ------------------------------------------------------------------
    // Genel kayıt sekmeleri
    // ------------------------------------------------------------------

    static string? Rol(CY.Veri.Uygulama app) => app.Kimlik.Kullanici is not null ? app.Kimlik.Rol : null;

    /// <summary>
    /// A contact can carry several types, so tiles from each matching block accumulate in one grid.
    /// Null is returned when no type matched, letting the caller drop the section.
    /// </summary>
    public static UIElement? CariOzeti(CY.Veri.Kayit k, CY.Veri.Uygulama app)
    {
        var parcalar = new List<UIElement>();
        if (Pb.CariTuru(k, "musteri"))
        {
            // Counts distinct open orders (statuses `acik`, `uretimde` or `kismi_sevk`) and sums
            // the remaining weight as `kalan` × `net_agirlik_kg` over their items. COALESCE turns
            // "no items" into 0 kg.
            var sip = app.Db.Satir("SELECT COUNT(DISTINCT s.`id`) AS `n`, COALESCE(SUM(k.`kalan` * k.`net_agirlik_kg`),0) AS `kg` FROM `siparis` s JOIN `siparis_kalem` k ON k.`siparis_id` = s.`id` WHERE s.`cari_id` = ? AND s.`durum` IN ('acik','uretimde','kismi_sevk')", k.Id);
            // Kilograms are divided by 1000 for tons. For example, 12,500 kg is shown as 12.50 ton
            // remaining.
            parcalar.Add(C.Istatistik("Açık sipariş", sip.Tam("n").ToString(Pb.Inv), "sepet", "mavi", CY.Veri.Tr.SayiBicim(sip.Ondalik("kg") / 1000, 2) + " ton kalan"));
            // The external reject rate is taken over the last 365 days.
            var ppm = Pb.DisRetPpm(app, k.Id, Pb.GunOnce(365));
            // The tile turns red only above 5000 ppm, so exactly 5000 is still green. The footer
            // shows returns against shipped quantity.
            parcalar.Add(C.Istatistik("Dış ret (12 ay)", CY.Veri.Tr.SayiBicim(ppm.Ppm, 0) + " ppm", "uyari", ppm.Ppm > 5000 ? "kirmizi" : "yesil", ppm.Iade + " iade / " + CY.Veri.Tr.SayiBicim(ppm.Sevk, 0) + " sevk"));
        }
        if (Pb.CariTuru(k, "fason_musteri"))
        {
            // The contract scrap allowance is read as a decimal and passed to the balance
            // calculation. The raw field is formatted again with one decimal for the footer.
            var payi = k.Ondalik("fason_fire_payi_yuzde");
            decimal bakiye = Pb.FasonBakiye(app, k.Id, payi);
            // A negative balance is red and asks for metal or payment from the customer. A zero or
            // positive balance is green and shows the allowance percentage.
            parcalar.Add(C.Istatistik("Fason metal bakiyesi", Pb.Kg(bakiye, 0), "terazi", bakiye < 0 ? "kirmizi" : "yesil",
                bakiye < 0 ? "Müşteriden metal ya da bedel isteyin" : $"Fire payı %{Pb.Yuzde(k["fason_fire_payi_yuzde"], 1)}"));
        }
        if (Pb.CariTuru(k, "hurda_saticisi"))
        {
            // Only approved purchases (`durum = 'onaylandi'`) count toward the scrap seller's
            // total; drafts are ignored.
            var alim = app.Db.Satir("SELECT COUNT(*) AS `n`, COALESCE(SUM(`odenecek_toplam_kg`),0) AS `kg` FROM `hurda_alim` WHERE `satici_id` = ? AND `durum` = 'onaylandi'", k.Id);
            parcalar.Add(C.Istatistik("Hurda alımı", Pb.Kg(alim["kg"], 0), "terazi", "turuncu", alim.Tam("n") + " onaylı fiş · " + app.Goster("cari", "kdv_uygulamasi", k["kdv_uygulamasi"])));
        }
        // Returning null here means none of the three type blocks applied.
        if (parcalar.Count == 0) return null;
        var p = C.Dikey(10);
        p.Children.Add(C.Izgara(parcalar, 2));
        // The id is copied into a local `long` so the button lambda does not hold the record
        // itself.
        long id = k.Id;
        // The report button needs both the customer type and one of the roles `satis`, `laborant`
        // or `uretim_sefi`.
        if (Pb.CariTuru(k, "musteri") && app.Kimlik.RolIzinli(new[] { "satis", "laborant", "uretim_sefi" }))
            p.Children.Add(C.Buton("Dış ret raporu", "ikincil", "grafik", () => Gezgin.Rapor("dis-ret", new { cari = id })));
        return C.Bolum("Özet", p);
    }

    /// <summary>
    /// Statistics come only from closed batches of this alloy dated within the last 90 days.
    /// </summary>
    public static UIElement? AlasimOzeti(CY.Veri.Kayit k, CY.Veri.Uygulama app)
    {
        // AVG yields NULL when no batch matches, unlike the COALESCE-wrapped sums, which yield 0.
        var son = app.Db.Satir("SELECT COUNT(*) AS `n`, COALESCE(SUM(`sivi_metal_kg`),0) AS `s`, AVG(`kwh_ton`) AS `kt` FROM `ergitme_parti` WHERE `alasim_id` = ? AND `durum` = 'kapandi' AND `tarih` >= ?", k.Id, Pb.GunOnce(90));
        var parcalar = new List<UIElement>
        {
            C.Istatistik("Son 3 ay parti", son.Tam("n").ToString(Pb.Inv), "alev", "turuncu", CY.Veri.Tr.SayiBicim(son.Ondalik("s") / 1000, 1) + " ton sıvı metal"),
            C.Istatistik("Ortalama kWh / ton", son["kt"] is null ? "—" : CY.Veri.Tr.SayiBicim(son.Ondalik("kt"), 0), "simsek", "mavi"),
        };
        // The cost tile is added only for users for whom `Pb.MaliyetGorur` is true.
        if (Pb.MaliyetGorur(app))
        {
            decimal siviMaliyet = Pb.AlasimSiviMaliyeti(app, k.Id);
            // A cost of zero or less is shown as a dash.
            parcalar.Add(C.Istatistik("Sıvı metal kg maliyeti", siviMaliyet > 0 ? CY.Veri.Tr.ParaBicim(siviMaliyet, "₺") : "—", "para", "yesil", "Son 3 ay kapanan partiler"));
        }
        // The rows reuse the element cells of `AnalizTablosu` and add the yield percentage with no
        // decimals. An alloy with no ranges gets the table's empty-state text instead of rows.
        var satir = Pb.AlasimTanim(app, k.Id).Select(kv => (IEnumerable<object>)new object[]
        {
            kv.Value.Bool("kalan_mi") ? (object)C.IkiSatir(Pb.Sembol[kv.Key], "kalan", true) : C.Kalin(Pb.Sembol[kv.Key]),
            Pb.Yuzde(kv.Value["min_yuzde"], 3), Pb.Yuzde(Pb.Hedef(kv.Value), 3), Pb.Yuzde(kv.Value["max_yuzde"], 3), "%" + Pb.Yuzde(kv.Value["verim_yuzde"], 0),
        }).ToList();
        return C.Bolum("Özet", C.Dikey(10, C.Izgara(parcalar, 2),
            C.Tablo(new TabloSutunu[] { new("Element", false, "*"), new("Min", true, "Auto"), new("Hedef", true, "Auto"), new("Maks", true, "Auto"), new("Verim", true, "Auto") }, satir, null, null, "Element aralığı tanımlı değil.")));
    }

    public static UIElement MalzemeOzeti(CY.Veri.Kayit k, CY.Veri.Uygulama app)
    {
        // The stock tile is red only when a critical level above zero is set and stock is below
        // it. For example, a critical level of 500 with 450 in stock is red; a critical level of 0
        // stays blue and shows no footer.
        var parcalar = new List<UIElement>
        {
            C.Istatistik("Stok", Pb.Kg(k["stok_kg"], 1), "kutu", k.Ondalik("kritik_stok_kg") > 0 && k.Ondalik("stok_kg") < k.Ondalik("kritik_stok_kg") ? "kirmizi" : "mavi",
                k.Ondalik("kritik_stok_kg") > 0 ? "Kritik: " + Pb.Kg(k["kritik_stok_kg"], 0) : null),
        };
        // Average cost is visible to cost viewers and also to the `kantar` role.
        if (Pb.MaliyetGorur(app) || app.Kimlik.Rol == "kantar")
            parcalar.Add(C.Istatistik("Ortalama maliyet", CY.Veri.Tr.ParaBicim(k["ortalama_maliyet_kg"], "₺") + " / kg", "para", "yesil", "Son alış: " + CY.Veri.Tr.ParaBicim(k["son_alis_fiyati_kg"], "₺")));
        // The waiting-stock and storage-deadline tiles apply only to materials of class `atik`.
        if (k.Metin("sinif") == "atik")
        {
            // `enEski` may be null, in which case the tile has no "oldest" footer.
            var (enEski, bekleyenKg) = Pb.AtikBekleyen(app, k.Id);
            parcalar.Add(C.Istatistik("Tesiste bekleyen", Pb.Kg(bekleyenKg, 0), "arsiv", "turuncu", enEski is null ? null : "En eski: " + CY.Veri.Tr.TarihBicim(enEski)));
            // The deadline tile appears only when a deadline is set. It is red when the day
            // difference from today to the deadline is under 30, and yellow otherwise.
            if (!CY.Veri.Cevir.Bos(k["depolama_son_tarih"])) parcalar.Add(C.Istatistik("Depolama süresi sonu", CY.Veri.Tr.TarihBicim(k["depolama_son_tarih"]), "takvim",
                CY.Veri.Tr.GunFarki(CY.Veri.Tr.Bugun(), k["depolama_son_tarih"]) < 30 ? "kirmizi" : "sari"));
        }
        // Takes the eight newest movements, newest first, with the id breaking ties within a date.
        var son = app.Listele("stok_hareket", new() { ["malzeme_id"] = k.Id }, "tarih DESC, id DESC", 8);
        // Movements with direction `cikis` get a minus sign; every other direction gets a plus.
        var satir = son.Select(h => (IEnumerable<object>)new object[]
        {
            CY.Veri.Tr.TarihBicim(h["tarih"]), C.SecimRozeti(app, "stok_hareket", "hareket_turu", h["hareket_turu"]),
            (h.Metin("yon") == "cikis" ? "−" : "+") + CY.Veri.Tr.SayiBicim(h["miktar_kg"], 1), h.Metin("kaynak_no"),
        }).ToList();
        // A row click opens `son[i]`, so the table rows must stay in the same order as `son`.
        var tablo = C.Tablo(new TabloSutunu[] { new("Tarih", false, "Auto"), new("Hareket", false, "*"), new("kg", true, "Auto"), new("Kaynak", false, "Auto") }, satir,
            null, (i) => Gezgin.Ac("stok_hareket", son[i].Id), "Hareket yok.");
        long mid = k.Id;
        // The button lists all movements filtered by this material via the captured `mid`.
        var git = C.Buton("Tüm hareketler", "hayalet", "liste", () => Gezgin.Liste("stok_hareket", new { malzeme_id = mid }));
        return C.Bolum("Stok", C.Dikey(10, C.Izgara(parcalar, 2), tablo, git));
    }

    public static UIElement HurdaOzeti(CY.Veri.Kayit f, CY.Veri.Uygulama app)
    {
        // The seller may be missing, in which case the name and ID fields show dashes.
        var satici = Pb.Bul(app, "cari", f["satici_id"]);
        // `fark` is the weighed item total minus the scale net, forced to 0 when there is no
        // positive net. For example, a net of 10,000 with items totalling 10,080 gives `fark` =
        // 80.
        decimal net = f.Ondalik("kantar_net_kg"), fark = net > 0 ? f.Ondalik("tartilan_toplam_kg") - net : 0;
        // The tolerance is a percentage of the net, defaulting to 0.5.
        decimal tol = app.SektorAyarOndalik("kantar_tolerans", 0.5m);
        // The scale difference line shows a sign, the absolute kilograms and its share of the net.
        // With the example above it shows +80 kg (%0.80).
        var p = C.Dikey(10, C.TanimListesi(
            ("Satıcı", satici?.Metin("unvan") ?? "—"), ("VKN / TCKN", satici is null ? "—" : Pb.KimlikMaskeli(satici)),
            ("Uygulama", app.Goster("hurda_alim", "kdv_uygulamasi", f["kdv_uygulamasi"])),
            ("Kantar farkı", net > 0 ? (fark >= 0 ? "+" : "−") + Pb.Kg(Math.Abs(fark), 0) + " (%" + Pb.Yuzde(net > 0 ? Math.Abs(fark) / net * 100 : 0, 2) + ")" : "—")));
        // The check is |fark| > net × tol / 100. With 10,000 kg and 0.5 %, the limit is 50 kg, so
        // 80 kg triggers the error and exactly 50 kg would not.
        if (net > 0 && Math.Abs(fark) > net * tol / 100) p.Children.Add(C.Uyari($"Kantar neti ile kalem toplamı arasındaki fark %{Pb.Yuzde(tol, 2)} toleransı aşıyor; fiş bu hâliyle onaylanamaz.", "hata"));
        // The limit shown is read separately from the setting with a default of 30000; whether it
        // is exceeded is decided by `Pb.NakitSinirAsimi`.
        if (Pb.NakitSinirAsimi(app, f)) p.Children.Add(C.Uyari($"Nakit ödeme sınırı ({CY.Veri.Tr.ParaBicim(app.SektorAyarOndalik("nakit_siniri", 30000), "₺")}) aşılıyor: banka / PTT ile ödeyin ya da yönetici onaylasın.", "uyari"));
        // Each VAT treatment value adds its own hint: exemption, withholding with the stored rate,
        // or expense voucher with the stored stoppage rate. Any other value adds none.
        if (f.Metin("kdv_uygulamasi") == "istisna_17_4g") p.Children.Add(C.Ipucu("KDV Kanunu 17/4-g kapsamında hurda ve atık teslimi KDV'den istisnadır; satıcı faturasında istisna gerekçesi yer almalıdır."));
        if (f.Metin("kdv_uygulamasi") == "tevkifatli") p.Children.Add(C.Ipucu("Satıcı istisnadan vazgeçmiş: KDV'nin %" + Pb.Yuzde(f["tevkifat_orani"], 0) + "'i alıcı tarafından tevkif edilip beyan edilir."));
        if (f.Metin("kdv_uygulamasi") == "gider_pusulasi") p.Children.Add(C.Ipucu("Esnaf muaflığındaki toplayıcıdan alım: gider pusulası düzenlenir, %" + Pb.Yuzde(f["stopaj_orani"], 1) + " stopaj kesilir; TCKN ve kimlik görseli zorunludur."));
        return C.Bolum("Vergi ve kantar", p);
    }

    public static UIElement ParcaOzeti(CY.Veri.Kayit p, CY.Veri.Uygulama app)
    {
        // Uses lots of this part from the last 90 days that have at least one inspected piece.
        var son = app.Db.Satir("SELECT COUNT(*) AS `lot`, COALESCE(SUM(`kontrol_edilen_adet`),0) AS `kontrol`, COALESCE(SUM(`hurda_adet`),0) AS `hurda`, COALESCE(SUM(`kullanilan_sivi_kg`),0) AS `sivi`, COALESCE(SUM(`saglam_adet` * `birim_kg`),0) AS `skg` FROM `dokum_kayit` WHERE `parca_id` = ? AND `kontrol_edilen_adet` > 0 AND `tarih` >= ?", p.Id, Pb.GunOnce(90));
        // Internal scrap is defective over inspected × 100, or 0 when nothing was inspected. For
        // example, 12 of 400 gives 3 %.
        decimal fire = son.Tam("kontrol") > 0 ? son.Ondalik("hurda") / son.Ondalik("kontrol") * 100 : 0;
        // Yield is good weight (`saglam_adet` × `birim_kg`) over liquid metal used. For example,
        // 300 pieces × 2.5 kg = 750 kg from 1000 kg gives 75 %.
        decimal randiman = son.Ondalik("sivi") > 0 ? son.Ondalik("skg") / son.Ondalik("sivi") * 100 : 0;
        // With no inspections the value shows a dash, but the colour is still computed from 0
        // against the target.
        var parcalar = new List<UIElement>
        {
            C.Istatistik("İç fire (90 gün)", son.Tam("kontrol") > 0 ? "%" + Pb.Yuzde(fire, 1) : "—", "uyari", fire > p.Ondalik("hedef_fire_yuzde") ? "kirmizi" : "yesil", $"Hedef %{Pb.Yuzde(p["hedef_fire_yuzde"], 1)} · {son.Tam("lot")} lot"),
            C.Istatistik("Döküm randımanı", son.Ondalik("sivi") > 0 ? "%" + Pb.Yuzde(randiman, 1) : "—", "hedef", "mor", "Beklenen %" + Pb.Yuzde(p["beklenen_randiman_yuzde"], 1)),
        };
        var g = C.Izgara(parcalar, 2);
        var panel = C.Dikey(10, g);
        // The mould counter and its bar appear only when a pattern life above zero is set.
        long kalipOmru = p.Tam("kalip_omru");
        if (kalipOmru > 0)
        {
            // The cast to double keeps the division fractional, and the ratio is capped at 1. For
            // example, 4600 of 5000 gives 0.92, which is orange; 1 or more is red and below 0.9 is
            // green.
            double oran = Math.Min(1, (double)p.Tam("toplam_kalip") / kalipOmru);
            panel.Children.Add(C.Yazi($"Model kalıp sayacı: {CY.Veri.Tr.SayiBicim(p["toplam_kalip"], 0)} / {CY.Veri.Tr.SayiBicim(kalipOmru, 0)} kalıp"));
            panel.Children.Add(C.IlerlemeCubugu(oran, oran >= 1 ? "kirmizi" : oran >= 0.9 ? "turuncu" : "yesil", 8));
        }
        // The index formula block appears only for parts priced `kg_endeksli` and for users
        // allowed to see prices.
        if (p.Metin("fiyat_tipi") == "kg_endeksli" && Pb.FiyatGorur(app))
        {
            var f = Pb.YeniKgFiyat(app, p);
            // The formula text adds the "× kur" term only when the currency is TRY. "Hesaplanan"
            // falls back to `Eksik` or a dash when no new price was computed, and appends the
            // change percentage when one exists.
            panel.Children.Add(C.TanimListesi(
                ("Formül", $"baz {CY.Veri.Tr.ParaBicim(p["baz_kg_fiyat"], "₺")} + (endeks{(p.Metin("doviz") == "TRY" ? " × kur" : "")} − baz) / 1000 × {Pb.Yuzde(p["metal_payi"], 3)}"),
                ("Dönem", f.Donem), ("Güncel kg fiyatı", CY.Veri.Tr.ParaBicim(p["kg_fiyat"], "₺")),
                ("Hesaplanan", f.YeniKgFiyat is null ? f.Eksik ?? "—" : CY.Veri.Tr.ParaBicim(f.YeniKgFiyat, "₺") + (f.DegisimYuzde is null ? "" : $" (%{Pb.Yuzde(f.DegisimYuzde, 2)})"))));
        }
        // The id is captured as a local for both list buttons.
        long parcaId = p.Id;
        panel.Children.Add(C.Yatay(8, C.Buton("Model hareketleri", "hayalet", "arsiv", () => Gezgin.Liste("model_hareket", new { parca_id = parcaId })),
            C.Buton("Döküm lotları", "hayalet", "etiket", () => Gezgin.Liste("dokum_kayit", new { parca_id = parcaId }))));
        return C.Bolum("Üretim ve model", panel);
    }

    public static UIElement? TeklifOzeti(CY.Veri.Kayit t, CY.Veri.Uygulama app)
    {
        // Returns null for users without price permission and for quotes without items.
        if (!Pb.FiyatGorur(app)) return null;
        var kalemler = app.Kalemler("teklif", t.Id);
        if (kalemler.Count == 0) return null;
        var p = C.Dikey(10);
        foreach (CY.Veri.Kayit k in kalemler)
        {
            // The cost breakdown is computed per quote item. Moulding and core costs are summed
            // into one line.
            var h = Pb.TeklifKalemHesapla(app, k);
            p.Children.Add(C.UstBaslik(k.Metin("parca_adi")));
            p.Children.Add(C.TanimListesi(
                ("Sıvı metal (kg)", CY.Veri.Tr.ParaBicim(h.SiviMaliyetKg, "₺")), ("Beklenen randıman", "%" + Pb.Yuzde(h.Randiman, 1)),
                ("Yeniden ergitme (kg)", CY.Veri.Tr.ParaBicim(h.YenidenErgitmeKg, "₺")), ("Metal (kg)", CY.Veri.Tr.ParaBicim(h.MetalKg, "₺")),
                ("Kalıplama + maça (kg)", CY.Veri.Tr.ParaBicim(h.KaliplamaKg + h.MacaKg, "₺")), ("Temizleme, ısıl, genel (kg)", CY.Veri.Tr.ParaBicim(h.DigerKg, "₺")),
                ("Maliyet (kg, fire dahil)", CY.Veri.Tr.ParaBicim(h.MaliyetKg, "₺")), ("Teklif kg / adet", CY.Veri.Tr.ParaBicim(h.KgFiyat, "₺") + " / " + CY.Veri.Tr.ParaBicim(h.BirimFiyat, "₺"))));
        }
        p.Children.Add(C.Ipucu("Metal = sıvı metal + (1 / randıman − 1) × yeniden ergitme; maliyet = (metal + kalıplama + maça + temizleme + ısıl işlem + genel gider) / (1 − fire)."));
        return C.Bolum("Maliyet dökümü", p);
    }

    public static UIElement? SiparisOzeti(CY.Veri.Kayit s, CY.Veri.Uygulama app)
    {
        // An order without items gets no progress section.
        var kalemler = app.Kalemler("siparis", s.Id);
        if (kalemler.Count == 0) return null;
        // Termin dates are compared to this string by character code, which matches date order
        // only when both use the same year-first fixed-width layout.
        string bugun = CY.Veri.Tr.Bugun();
        // A due date becomes a red badge when it is set, earlier than today and the item still has
        // a remaining quantity; otherwise it is plain text.
        var satir = kalemler.Select(k => (IEnumerable<object>)new object[]
        {
            app.GorunumAdi("parca", k.Tam("parca_id")), CY.Veri.Tr.SayiBicim(k["adet"], 0), CY.Veri.Tr.SayiBicim(k["uretilen_saglam"], 0), CY.Veri.Tr.SayiBicim(k["sevk_edilen"], 0),
            !CY.Veri.Cevir.Bos(k["termin"]) && string.CompareOrdinal(k.Metin("termin"), bugun) < 0 && k.Tam("kalan") > 0 ? C.Rozet(CY.Veri.Tr.TarihBicim(k["termin"]), "kirmizi") : (object)CY.Veri.Tr.TarihBicim(k["termin"]),
        }).ToList();
        // Counts work orders of this order excluding cancelled ones, through the `durum !=` filter
        // key.
        int isEmriSayisi = app.Say("is_emri", new() { ["siparis_id"] = s.Id, ["durum !="] = "iptal" });
        long sid = s.Id;
        return C.Bolum("İlerleme", C.Dikey(10, C.Tablo(new TabloSutunu[] { new("Parça", false, "*"), new("Adet", true, "Auto"), new("Sağlam", true, "Auto"), new("Sevk", true, "Auto"), new("Termin", false, "Auto") }, satir),
            C.Yatay(8, C.Buton($"{isEmriSayisi} iş emri", "hayalet", "liste", () => Gezgin.Liste("is_emri", new { siparis_id = sid })),
                    C.Buton("Sevkiyatlar", "hayalet", "kamyon", () => Gezgin.Liste("sevkiyat", new { siparis_id = sid })))));
    }

    public static UIElement PartiOzeti(CY.Veri.Kayit p, CY.Veri.Uygulama app)
    {
        // Energy is read as a double and split into day, peak and night parts by start and end
        // time; the split feeds the first tile and the peak warning.
        double kwh = CY.Veri.Cevir.Double(p["enerji_kwh"]);
        var dagilim = Pb.TarifeDagit(app, p["baslangic_saati"], p["bitis_saati"], kwh);
        // The target kWh per ton defaults to 620.
        decimal hedef = app.SektorAyarOndalik("hedef_kwh_ton", 620);
        // The kWh/ton tile shows a dash when the value is not positive, and is red when it exceeds
        // the target.
        var parcalar = new List<UIElement>
        {
            C.Istatistik("Enerji", CY.Veri.Tr.SayiBicim(p["enerji_kwh"], 0) + " kWh", "simsek", "turuncu", $"Gündüz {CY.Veri.Tr.SayiBicim((decimal)dagilim.Gunduz, 0)} · Puant {CY.Veri.Tr.SayiBicim((decimal)dagilim.Puant, 0)} · Gece {CY.Veri.Tr.SayiBicim((decimal)dagilim.Gece, 0)}"),
            C.Istatistik("kWh / ton sıvı", p.Ondalik("kwh_ton") > 0 ? CY.Veri.Tr.SayiBicim(p["kwh_ton"], 0) : "—", "nabiz", p.Ondalik("kwh_ton") > hedef ? "kirmizi" : "yesil", "Hedef: " + CY.Veri.Tr.SayiBicim(hedef, 0)),
            C.Istatistik("Ergitme kaybı", "%" + Pb.Yuzde(p["ergitme_kaybi_yuzde"], 1), "alev", "sari", "Cüruf " + Pb.Kg(p["curuf_kg"], 0)),
            C.Istatistik("Karbon göstergesi", CY.Veri.Tr.SayiBicim(p["karbon_kg"], 0) + " kg CO₂", "yaprak", "gri", "Elektrikten; gösterge niteliğinde"),
        };
        var g = C.Izgara(parcalar, 2);
        var panel = C.Dikey(10, g);
        var uyarilar = new List<string>();
        // The peak-start warning needs a start time that converts to a `DateTime`, whose hour is
        // classified by `Pb.Dilim`.
        if (CY.Veri.Cevir.Tarih(p["baslangic_saati"]) is DateTime baslangic && Pb.Dilim(app, baslangic.Hour) == "puant") uyarilar.Add("Ergitme puant diliminde başlamış; enerji maliyeti yüksek.");
        // A warning is raised when the peak share exceeds 25 %. For example, 1200 of 4000 kWh is
        // 0.30, shown as %30.
        if (kwh > 0 && dagilim.Puant / Math.Max(1, kwh) > 0.25) uyarilar.Add("Enerjinin %" + Pb.Yuzde(dagilim.Puant / kwh * 100, 0) + "'i puant diliminde harcandı.");
        string analizDurumu = p.Metin("analiz_durumu");
        // Both `uygun_degil` and `duzeltmede` mean the last analysis is out of range and call for
        // approval.
        if (analizDurumu == "uygun_degil" || analizDurumu == "duzeltmede") uyarilar.Add("Son analiz alaşım aralığı dışında; döküm için üretim şefi onayı gerekir.");
        var firin = Pb.Bul(app, "ekipman_takip", p["firin_id"]);
        // The lining warning needs a known furnace with a positive batch limit. It fires at 90 %
        // of the limit; with a limit of 40, a counter of 36 triggers it.
        if (firin != null && firin.Tam("astar_parti_limiti") > 0)
        {
            int sayac = Pb.AstarSayaci(app, firin);
            if (sayac >= firin.Tam("astar_parti_limiti") * 0.9m) uyarilar.Add($"Fırın astarı {sayac} / {firin.Tam("astar_parti_limiti")} partiye ulaştı; astar değişimini planlayın.");
        }
        foreach (var u in uyarilar) panel.Children.Add(C.Uyari(u));
        // The cost list is shown only to cost viewers.
        if (Pb.MaliyetGorur(app)) panel.Children.Add(C.TanimListesi(
            ("Metal maliyeti", CY.Veri.Tr.ParaBicim(p["metal_maliyeti"], "₺")), ("Enerji maliyeti", CY.Veri.Tr.ParaBicim(p["enerji_maliyeti"], "₺")),
            ("Sıvı metal kg maliyeti", C.Kalin(CY.Veri.Tr.ParaBicim(p["sivi_maliyet_kg"], "₺"))),
            ("Dökülen / pota artığı", Pb.Kg(p["dokulen_sivi_kg"], 0) + " / " + Pb.Kg(p["pota_artigi_kg"], 0))));
        long pid = p.Id;
        var alt = C.Yatay(8);
        // The furnace-side button appears only while the batch status is in `Pb.AcikParti`; the
        // charge sheet print button is always added.
        if (Pb.AcikParti.Contains(p.Metin("durum"))) alt.Children.Add(C.Buton("Ocak başında aç", "ikincil", "alev", () => Gezgin.Sayfa("ocak-basi", new { parti = pid })));
        alt.Children.Add(C.Buton("Şarj föyü", "hayalet", "yazdir", () => Gezgin.Yazdir("ergitme_parti", pid, "sarj-foyu")));
        panel.Children.Add(alt);
        return C.Bolum("Ergitme özeti", panel);
    }

    public static UIElement? AnalizOzeti(CY.Veri.Kayit a, CY.Veri.Uygulama app)
    {
        // An analysis without an alloy has nothing to compare against, so no section is shown.
        if (CY.Veri.Cevir.Bos(a["alasim_id"])) return null;
        var deger = Pb.AnalizDegerleri(a);
        var panel = C.Dikey(10, AnalizTablosu(app, a.Tam("alasim_id"), deger));
        if (!CY.Veri.Cevir.Bos(a["ce"])) panel.Children.Add(C.Yazi("Karbon eşdeğeri (CE): " + Pb.Yuzde(a["ce"], 3)));
        // The correction block is added only when `Pb.AnalizDuzeltmesi` returns a result.
        var d = Pb.AnalizDuzeltmesi(app, a);
        if (d != null)
        {
            long partiId = a.Tam("ergitme_parti_id");
            var parti = Pb.Bul(app, "ergitme_parti", partiId);
            // The add callback requires the batch to exist, be `planlandi` or `ergitiliyor`, and
            // the user to hold write permission; otherwise it stays null and no button appears.
            // The callback discards the bool from `OneriyiEkle`.
            Action? ekle = parti is not null && (parti.Metin("durum") is "planlandi" or "ergitiliyor") && app.Kimlik.Izin("ergitme_parti", "yaz")
                ? () => OneriyiEkle(app, partiId, d) : null;
            panel.Children.Add(DuzeltmeTablosu(d, ekle));
        }
        return C.Bolum("Alaşım aralıklarıyla karşılaştırma", panel);
    }

    public static UIElement LotZinciri(CY.Veri.Kayit d, CY.Veri.Uygulama app)
    {
        // Either the batch or the part can be missing. A missing part leaves the scrap tile
        // yellow, and a missing batch drops the batch and analyses block.
        var parti = Pb.Bul(app, "ergitme_parti", d["ergitme_parti_id"]);
        var parca = Pb.Bul(app, "parca", d["parca_id"]);
        // Internal scrap is red only when the part is known and the lot's rate exceeds the part's
        // target.
        var parcalar = new List<UIElement>
        {
            C.Istatistik("Dökülen parça", CY.Veri.Tr.SayiBicim(d["dokulen_parca"], 0), "kutu", "mavi", d.Tam("kalip_adedi") + " kalıp"),
            C.Istatistik("Sağlam", CY.Veri.Tr.SayiBicim(d["saglam_adet"], 0), "onay", "yesil", "Rötuş: " + d.Tam("rotus_adet")),
            C.Istatistik("İç fire", "%" + Pb.Yuzde(d["ic_fire_yuzde"], 1), "uyari", parca is not null && d.Ondalik("ic_fire_yuzde") > parca.Ondalik("hedef_fire_yuzde") ? "kirmizi" : "sari"),
            C.Istatistik("Döküm randımanı", "%" + Pb.Yuzde(d["dokum_randimani_yuzde"], 1), "hedef", "mor", "Dönüş: " + Pb.Kg(d["donus_kg"], 0)),
        };
        var p = C.Dikey(10, C.Izgara(parcalar, 2));
        if (parti is not null)
        {
            long pid = parti.Id;
            p.Children.Add(C.UstBaslik("Ergitme partisi"));
            p.Children.Add(C.TanimListesi(
                ("Parti", C.Baglanti(parti.Metin("parti_no"), () => Gezgin.Ac("ergitme_parti", pid))),
                ("Fırın / tarih", app.GorunumAdi("ekipman_takip", parti.Tam("firin_id")) + " · " + CY.Veri.Tr.TarihBicim(parti["tarih"])),
                ("Alaşım", app.GorunumAdi("alasim", parti.Tam("alasim_id"))),
                ("Analiz durumu", C.SecimRozeti(app, "ergitme_parti", "analiz_durumu", parti["analiz_durumu"]))));
            // The batch's analyses are listed by time ascending.
            var analizler = app.Listele("spektro_analiz", new() { ["ergitme_parti_id"] = parti.Id }, "saat ASC");
            p.Children.Add(C.UstBaslik("Analizler"));
            // Rows open the analysis only for users with read permission on `spektro_analiz`; the
            // click index maps into `analizler`.
            p.Children.Add(C.Tablo(new TabloSutunu[] { new("Numune", false, "Auto"), new("Tür", false, "*"), new("Sonuç", false, "Auto") },
                analizler.Select(a => (IEnumerable<object>)new object[] { a.Metin("numune_no"), app.Goster("spektro_analiz", "numune_turu", a["numune_turu"]), C.SecimRozeti(app, "spektro_analiz", "sonuc", a["sonuc"]) }).ToList(),
                null, app.Kimlik.Izin("spektro_analiz", "oku") ? (i) => Gezgin.Ac("spektro_analiz", analizler[i].Id) : null, "Bu partide analiz yok."));
        }
        // Finds every shipment item that references this lot, joined to its shipment header and
        // ordered oldest first.
        var sevk = app.Db.Satirlar("SELECT s.`id`, s.`irsaliye_no`, s.`tur`, s.`tarih`, s.`cari_id`, sk.`adet` FROM `sevkiyat_kalem` sk JOIN `sevkiyat` s ON s.`id` = sk.`sevkiyat_id` WHERE sk.`dokum_kayit_id` = ? ORDER BY s.`tarih` ASC", d.Id);
        p.Children.Add(C.UstBaslik("Sevkiyatlar"));
        // These are raw rows, so the shipment id is read with `Tam("id")` for the click handler,
        // which exists only with read permission.
        p.Children.Add(C.Tablo(new TabloSutunu[] { new("İrsaliye", false, "Auto"), new("Tür", false, "Auto"), new("Müşteri", false, "*"), new("Adet", true, "Auto") },
            sevk.Select(s => (IEnumerable<object>)new object[] { s.Metin("irsaliye_no"), app.Goster("sevkiyat", "tur", s["tur"]), app.GorunumAdi("cari", s.Tam("cari_id")), CY.Veri.Tr.SayiBicim(s["adet"], 0) }).ToList(),
            null, app.Kimlik.Izin("sevkiyat", "oku") ? (i) => Gezgin.Ac("sevkiyat", sevk[i].Tam("id")) : null, "Bu lottan sevkiyat yok."));
        return C.Bolum("İzlenebilirlik: parti → lot → sevkiyat", p);
    }

    public static UIElement SevkiyatOzeti(CY.Veri.Kayit s, CY.Veri.Uygulama app)
    {
        var p = C.Dikey(10);
        // Type `sevk` gets the e-waybill completeness check; any other type is treated as a
        // customer return and shows that customer's 12-month reject rate.
        if (s.Metin("tur") == "sevk")
        {
            var e = Pb.IrsaliyeEksikleri(app, s);
            p.Children.Add(e.Count == 0 ? C.Uyari("e-İrsaliye için zorunlu bilgiler tam.", "basari")
                                        : C.Uyari("e-İrsaliye için eksik: " + string.Join(", ", e) + "."));
        }
        else
        {
            var ppm = Pb.DisRetPpm(app, s.Tam("cari_id"), Pb.GunOnce(365));
            p.Children.Add(C.Uyari($"Müşteri iadesi: son 12 ayda dış ret {CY.Veri.Tr.SayiBicim(ppm.Ppm, 0)} ppm ({ppm.Iade} / {CY.Veri.Tr.SayiBicim(ppm.Sevk, 0)}).", "uyari"));
        }
        var kalemler = app.Kalemler("sevkiyat", s.Id);
        // Each item costs up to two lookups, the lot and then its batch; missing links show
        // dashes.
        var satir = kalemler.Select(k =>
        {
            var dokum = Pb.Bul(app, "dokum_kayit", k["dokum_kayit_id"]);
            var parti = dokum is null ? null : Pb.Bul(app, "ergitme_parti", dokum["ergitme_parti_id"]);
            return (IEnumerable<object>)new object[] { dokum?.Metin("lot_no") ?? "—", parti?.Metin("parti_no") ?? "—", parti is null ? "—" : C.SecimRozeti(app, "ergitme_parti", "analiz_durumu", parti["analiz_durumu"]), CY.Veri.Tr.SayiBicim(k["adet"], 0) };
        }).ToList();
        // A click opens the lot only when the item references one.
        p.Children.Add(C.Tablo(new TabloSutunu[] { new("Lot", false, "*"), new("Parti", false, "*"), new("Analiz", false, "Auto"), new("Adet", true, "Auto") }, satir,
            null, (i) => { if (!CY.Veri.Cevir.Bos(kalemler[i]["dokum_kayit_id"])) Gezgin.Ac("dokum_kayit", kalemler[i].Tam("dokum_kayit_id")); }, "Kalem yok."));
        long sid = s.Id;
        // `is ... or ...` binds to the certificate type alone, so the button needs type `sevk` and
        // one of the two EN 10204 certificate types; the type also indexes `Pb.SertifikaAdlari`.
        if (s.Metin("tur") == "sevk" && s.Metin("sertifika_tipi") is "en10204_2_2" or "en10204_3_1")
            p.Children.Add(C.Buton(Pb.SertifikaAdlari[s.Metin("sertifika_tipi")] + " muayene belgesi", "ikincil", "sertifika", () => Gezgin.Yazdir("sevkiyat", sid, "muayene-belgesi")));
        return C.Bolum("İzlenebilirlik ve e-İrsaliye", p);
    }

    // ------------------------------------------------------------------
    // İzleme panoları
    // ------------------------------------------------------------------

    public static object? PanoEnerji(CY.Veri.Uygulama app)
    {
        // All month figures start from the first day of the current month.
        var ay = CY.Veri.Tr.AyBasi();
        // Only closed batches count toward energy, peak, liquid and CO₂ totals.
        var e = app.Db.Satir("SELECT COALESCE(SUM(`enerji_kwh`),0) AS `kwh`, COALESCE(SUM(`puant_kwh`),0) AS `puant`, COALESCE(SUM(`sivi_metal_kg`),0) AS `sivi`, COALESCE(SUM(`karbon_kg`),0) AS `co2`, COUNT(*) AS `n` FROM `ergitme_parti` WHERE `durum` = 'kapandi' AND `tarih` >= ?", ay);
        var dokum = app.Db.Satir("SELECT COALESCE(SUM(`kontrol_edilen_adet`),0) AS `kontrol`, COALESCE(SUM(`hurda_adet`),0) AS `hurda`, COALESCE(SUM(`kullanilan_sivi_kg`),0) AS `sivi`, COALESCE(SUM(`saglam_adet` * `birim_kg`),0) AS `skg` FROM `dokum_kayit` WHERE `kontrol_edilen_adet` > 0 AND `tarih` >= ?", ay);
        // kWh per ton is energy over liquid tons. For example, 248,000 kWh over 400,000 kg is 620.
        decimal kwhTon = e.Ondalik("sivi") > 0 ? e.Ondalik("kwh") / (e.Ondalik("sivi") / 1000) : 0;
        decimal hedef = app.SektorAyarOndalik("hedef_kwh_ton", 620);
        // Good weight is used both for yield and as the divisor of CO₂ per kilogram of casting.
        decimal skg = dokum.Ondalik("skg");
        return C.Izgara(new[]
        {
            C.Istatistik("kWh / ton (bu ay)", kwhTon > 0 ? CY.Veri.Tr.SayiBicim(kwhTon, 0) : "—", "simsek", kwhTon > hedef ? "kirmizi" : "yesil", "Hedef " + CY.Veri.Tr.SayiBicim(hedef, 0)),
            C.Istatistik("Puant payı", e.Ondalik("kwh") > 0 ? "%" + Pb.Yuzde(e.Ondalik("puant") / e.Ondalik("kwh") * 100, 1) : "—", "saat", "turuncu", e.Tam("n") + " parti"),
            C.Istatistik("Döküm randımanı", dokum.Ondalik("sivi") > 0 ? "%" + Pb.Yuzde(skg / dokum.Ondalik("sivi") * 100, 1) : "—", "hedef", "mor", "Sağlam / sıvı"),
            C.Istatistik("İç fire", dokum.Tam("kontrol") > 0 ? "%" + Pb.Yuzde(dokum.Ondalik("hurda") / dokum.Ondalik("kontrol") * 100, 1) : "—", "uyari", "sari", CY.Veri.Tr.SayiBicim(dokum["hurda"], 0) + " / " + CY.Veri.Tr.SayiBicim(dokum["kontrol"], 0) + " parça"),
            C.Istatistik("kg CO₂ / kg döküm", skg > 0 ? Pb.Yuzde(e.Ondalik("co2") / skg, 2) : "—", "yaprak", "gri", "Gösterge"),
        }, 5, 12, 170);
    }

    /// <summary>
    /// The end date gets " 23:59:59" appended so that every record of the end day is included.
    /// </summary>
    public static List<(string Neden, long Adet, decimal Kg)> ParetoVeri(CY.Veri.Uygulama app, string bas, string bit)
    {
        // Defect quantities are grouped by code, with weight taken from the lot's unit weight, and
        // sorted by count descending.
        var satirlar = app.Db.Satirlar("SELECT k.`hata_kodu` AS `kod`, SUM(k.`adet`) AS `adet`, SUM(k.`adet` * d.`birim_kg`) AS `kg` FROM `dokum_kayit_kalem` k JOIN `dokum_kayit` d ON d.`id` = k.`dokum_kayit_id` WHERE d.`tarih` >= ? AND d.`tarih` <= ? GROUP BY k.`hata_kodu` ORDER BY SUM(k.`adet`) DESC", bas, bit + " 23:59:59");
        return satirlar.Select(s => (s.Metin("kod"), s.Tam("adet"), s.Ondalik("kg"))).ToList();
    }

    public static object? PanoPareto(CY.Veri.Uygulama app)
    {
        // Covers the last 30 days up to today.
        var ham = ParetoVeri(app, Pb.GunOnce(30), CY.Veri.Tr.Bugun());
        if (ham.Count == 0) return C.Bos("Son 30 günde hurda kaydı yok.", "onay");
        // Codes are merged into categories by `Pb.HataKategori`, summed and sorted by count
        // descending for the summary text.
        var kategori = ham.GroupBy(v => Pb.HataKategori(v.Neden)).Select(g => (Kategori: g.Key, Adet: g.Sum(x => x.Adet))).OrderByDescending(x => x.Adet).ToList();
        // Max(1) keeps the division defined when every count is zero.
        long toplam = Math.Max(1L, kategori.Sum(x => x.Adet));
        // Each category's share of the total is shown with no decimals. For example, 30 of 120 is
        // %25.
        var ozet = string.Join(" · ", kategori.Select(k => k.Kategori + " %" + Pb.Yuzde((decimal)k.Adet * 100 / toplam, 0)));
        // The chart shows the eight most frequent codes, already sorted by the query, with
        // upper-cased labels.
        return C.Dikey(8, C.CubukGrafik(ham.Take(8).Select(v => (v.Neden.ToUpperInvariant(), (double)v.Adet)), "sayi", 150),
            C.Ipucu(ozet));
    }

    public static object PanoGunlukSivi(CY.Veri.Uygulama app)
    {
        // Today minus 29 days gives a 30-day window that includes today.
        var bas = CY.Veri.Saat.Bugun.AddDays(-29);
        // Totals are keyed by the date text. Days match the series only if that text has the same
        // yyyy-MM-dd layout used below.
        var satirlar = app.Db.Satirlar("SELECT `tarih`, COALESCE(SUM(`sivi_metal_kg`),0) AS `kg` FROM `ergitme_parti` WHERE `durum` != 'iptal' AND `tarih` >= ? GROUP BY `tarih`", bas.ToString("yyyy-MM-dd", Pb.Inv))
            .ToDictionary(s => s.Metin("tarih"), s => s.Ondalik("kg"), StringComparer.Ordinal);
        if (satirlar.Count == 0) return C.Bos("Son 30 günde ergitme yok.", "alev");
        // Builds one point per day for all 30 days; days without batches are 0, and values are
        // tons rounded to two decimals.
        var seri = Enumerable.Range(0, 30).Select(i =>
        {
            var g = bas.AddDays(i);
            decimal kg = satirlar.TryGetValue(g.ToString("yyyy-MM-dd", Pb.Inv), out var v) ? v : 0;
            return (g.ToString("dd.MM", Pb.Inv), (double)Math.Round(kg / 1000, 2));
        });
        // The average divides by all 30 days, zero days included. For example, 90,000 kg is 90.0 t
        // in total and 3.00 t per day.
        decimal toplam = satirlar.Values.Sum();
        return C.Dikey(6, C.AlanGrafik(seri, "sayi", 170), C.Ipucu($"30 günde {CY.Veri.Tr.SayiBicim(toplam / 1000, 1)} ton sıvı metal · günlük ortalama {CY.Veri.Tr.SayiBicim(toplam / 30 / 1000, 2)} ton"));
    }

    public static object PanoSiparis(CY.Veri.Uygulama app)
    {
        // These counts are per order item, not per order. Late means due before today with
        // quantity remaining, and near means due from today through three days later, both ends
        // included.
        string bugun = CY.Veri.Tr.Bugun();
        var ucGunSonra = CY.Veri.Tr.TarihEkle(bugun, 3);
        var s = app.Db.Satir(
            "SELECT COALESCE(SUM(k.`kalan` * k.`net_agirlik_kg`),0) AS `kg`, "
            + "COALESCE(SUM(CASE WHEN k.`termin` < ? AND k.`kalan` > 0 THEN 1 ELSE 0 END),0) AS `gec`, "
            + "COALESCE(SUM(CASE WHEN k.`termin` >= ? AND k.`termin` <= ? AND k.`kalan` > 0 THEN 1 ELSE 0 END),0) AS `yakin` "
            + "FROM `siparis_kalem` k JOIN `siparis` s ON s.`id` = k.`siparis_id` WHERE s.`durum` IN ('acik','uretimde','kismi_sevk')", bugun, bugun, ucGunSonra);
        return C.Izgara(new[]
        {
            C.Istatistik("Açık sipariş", CY.Veri.Tr.SayiBicim(s.Ondalik("kg") / 1000, 1) + " ton", "sepet", "mavi", null, () => Gezgin.Rapor("siparis-termin")),
            C.Istatistik("Termini 3 gün içinde", s.Tam("yakin").ToString(Pb.Inv), "takvim", "sari", "sipariş kalemi"),
            C.Istatistik("Geciken", s.Tam("gec").ToString(Pb.Inv), "saat", s.Tam("gec") > 0 ? "kirmizi" : "yesil", "sipariş kalemi"),
        }, 3, 12, 160);
    }

    public static object PanoEndeks(CY.Veri.Uygulama app)
    {
        var satirlar = new List<IEnumerable<object>>();
        // Each of the seven fixed indices gets its newest value by date, then by id. Currency
        // pairs ending in TRY show four decimals and the others none.
        foreach (string e in new[] { "LME_AL", "LME_CU", "LME_ZN", "HURDA_HMS", "PIK_DEMIR", "USD_TRY", "EUR_TRY" })
        {
            var son = app.Db.Satir("SELECT `deger`, `tarih` FROM `endeks_deger` WHERE `endeks` = ? ORDER BY `tarih` DESC, `id` DESC LIMIT 1", e);
            // An index with no stored value is skipped rather than shown empty.
            if (son is not null) satirlar.Add(new object[] { app.Goster("endeks_deger", "endeks", e), CY.Veri.Tr.SayiBicim(son.Ondalik("deger"), e.EndsWith("TRY", StringComparison.Ordinal) ? 4 : 0), CY.Veri.Tr.TarihBicim(son["tarih"]) });
        }
        int bekleyen = app.Say("fiyat_oneri", new() { ["durum"] = "bekliyor" });
        var p = C.Dikey(8);
        if (satirlar.Count == 0) p.Children.Add(C.Bos("Endeks değeri girilmedi.", "artis"));
        else p.Children.Add(C.Tablo(new TabloSutunu[] { new("Endeks", false, "*"), new("Son değer", true, "Auto"), new("Tarih", false, "Auto") }, satirlar));
        // Only the start and end of the previous-month period are used here.
        var (bas, bit, _) = Pb.EndeksDonemi("onceki_ay_ort");
        // Collects the indices used by active index-priced parts, adds USD_TRY, removes
        // duplicates, and keeps those with no value in the period. This runs one count query per
        // index.
        var eksik = app.Db.Kolon("SELECT DISTINCT `endeks` FROM `parca` WHERE `fiyat_tipi` = 'kg_endeksli' AND `aktif` = 1")
            .Select(o => CY.Veri.Cevir.Metin(o)).Append("USD_TRY").Distinct()
            .Where(e => app.Db.DegerTam("SELECT COUNT(*) FROM `endeks_deger` WHERE `endeks` = ? AND `tarih` >= ? AND `tarih` <= ?", e, bas, bit) == 0).ToList();
        if (eksik.Count > 0) p.Children.Add(C.Uyari($"Önceki ayın endeks değerleri eksik: {string.Join(", ", eksik.Select(e => app.Goster("endeks_deger", "endeks", e)))}. Aylık ortalama hesaplanamaz."));
        // The button's label, style and target are fixed by the pending count at build time: with
        // pending proposals it lists them, otherwise it opens the price update page.
        p.Children.Add(C.Yatay(8, C.Buton(bekleyen > 0 ? $"{bekleyen} fiyat önerisi onay bekliyor" : "Fiyat güncelleme",
            bekleyen > 0 ? "ana" : "ikincil", "yuzde", () => { if (bekleyen > 0) Gezgin.Liste("fiyat_oneri", new { durum = "bekliyor" }); else Gezgin.Sayfa("endeks-fiyat"); })));
        return p;
    }

    public static object PanoAnaliz(CY.Veri.Uygulama app)
    {
        // Uses non-cancelled batches from the last 30 days.
        var idler = app.Db.KolonTam("SELECT `id` FROM `ergitme_parti` WHERE `durum` != 'iptal' AND `tarih` >= ?", Pb.GunOnce(30));
        if (idler.Count == 0) return C.Bos("Son 30 günde parti yok.", "laboratuvar");
        int ilk = 0, uygun = 0;
        foreach (long id in idler)
        {
            // The first result per batch is taken in time order, with id breaking ties, excluding
            // mechanical test samples and samples without a result. This runs one query per batch.
            string? sonuc = app.Db.DegerMetin("SELECT `sonuc` FROM `spektro_analiz` WHERE `ergitme_parti_id` = ? AND COALESCE(`numune_turu`, '') != 'mekanik_test' AND `sonuc` IS NOT NULL ORDER BY `saat` ASC, `id` ASC LIMIT 1", id);
            // `ilk` counts batches that have any result, and `uygun` counts those whose first
            // result is `uygun`.
            if (sonuc is not null) { ilk++; if (sonuc == "uygun") uygun++; }
        }
        long sapma = app.Db.DegerTam("SELECT COUNT(*) FROM `ergitme_parti` WHERE `analiz_durumu` = 'onayli_sapma' AND `tarih` >= ?", Pb.GunOnce(30));
        // Unlike the deviation count, pending corrections are counted with no date limit.
        long bekleyen = app.Db.DegerTam("SELECT COUNT(*) FROM `ergitme_parti` WHERE `analiz_durumu` IN ('uygun_degil','duzeltmede') AND `durum` != 'iptal'");
        // For example, 17 of 20 gives 85 %, which is green since the threshold is 80.
        decimal oran = ilk > 0 ? (decimal)uygun * 100 / ilk : 0;
        return C.Izgara(new[]
        {
            C.Istatistik("İlk numunede tutma", ilk > 0 ? "%" + Pb.Yuzde(oran, 0) : "—", "laboratuvar", oran >= 80 ? "yesil" : "turuncu", uygun + " / " + ilk + " parti"),
            C.Istatistik("Onaylı sapma", sapma.ToString(Pb.Inv), "kalkan", sapma > 0 ? "mor" : "gri", "son 30 gün"),
            C.Istatistik("Düzeltme bekleyen", bekleyen.ToString(Pb.Inv), "uyari", bekleyen > 0 ? "kirmizi" : "yesil", "aralık dışı parti", () => Gezgin.Liste("ergitme_parti", new { analiz_durumu = new[] { "uygun_degil", "duzeltmede" } })),
        }, 3, 12, 160);
    }

    public static object PanoKontrolBekleyen(CY.Veri.Uygulama app)
    {
        // Shows at most eight lots still `dokuldu` or `temizlemede`, oldest first. Overdue ones
        // are marked red through `Pb.KontrolGecikti`.
        var lotlar = app.Listele("dokum_kayit", new() { ["durum"] = new[] { "dokuldu", "temizlemede" } }, "tarih ASC", 8);
        if (lotlar.Count == 0) return C.Bos("Kontrol bekleyen lot yok.", "onay");
        var satirlar = lotlar.Select(l => (IEnumerable<object>)new object[] { l.Metin("lot_no"), app.GorunumAdi("parca", l.Tam("parca_id")), CY.Veri.Tr.SayiBicim(l["dokulen_parca"], 0),
            Pb.KontrolGecikti(l, app) ? C.Rozet(CY.Veri.Tr.TarihSaatBicim(l["tarih"]), "kirmizi") : (object)CY.Veri.Tr.TarihSaatBicim(l["tarih"]) }).ToList();
        // A row click opens the inspection entry page for that lot, indexed into `lotlar`.
        return C.Tablo(new TabloSutunu[] { new("Lot", false, "Auto"), new("Parça", false, "*"), new("Adet", true, "Auto"), new("Döküm", false, "Auto") }, satirlar,
            null, (i) => Gezgin.Sayfa("kontrol-giris", new { lot = lotlar[i].Id }));
    }

    public static object PanoUyarilar(CY.Veri.Uygulama app)
    {
        var satirlar = new List<IEnumerable<object>>();
        foreach (CY.Veri.Kayit f in app.Listele("ekipman_takip", new() { ["tur"] = "firin", ["aktif"] = 1 }))
        {
            // Furnaces without a positive batch limit are skipped.
            long limit = f.Tam("astar_parti_limiti");
            if (limit <= 0) continue;
            int sayac = Pb.AstarSayaci(app, f);
            // Listed from 90 % of the limit, orange below the limit and red at or above it. With a
            // limit of 50, 45 is orange and 50 is red.
            if (sayac >= limit * 0.9m) satirlar.Add(new object[] { C.Rozet("Astar", sayac >= limit ? "kirmizi" : "turuncu"), f.Metin("ad"), sayac + " / " + limit + " parti" });
        }
        // Two years are approximated as 730 days.
        string ikiYilOnce = Pb.GunOnce(730);
        foreach (CY.Veri.Kayit p in app.Listele("parca", new() { ["aktif"] = 1 }))
        {
            string etiket = p.Metin("parca_no") + " · " + (p.MetinVeyaNull("model_no") ?? "model");
            long omur = p.Tam("kalip_omru");
            // Part patterns are flagged from 90 % of their mould life.
            if (omur > 0 && p.Tam("toplam_kalip") >= omur * 0.9m) satirlar.Add(new object[] { C.Rozet("Model ömrü", "turuncu"), etiket, CY.Veri.Tr.SayiBicim(p["toplam_kalip"], 0) + " / " + CY.Veri.Tr.SayiBicim(omur, 0) + " kalıp" });
            if (p.Metin("model_durum") is "tamir_gerekli" or "tamirde") satirlar.Add(new object[] { C.Rozet("Model", "kirmizi"), etiket, app.Goster("parca", "model_durum", p["model_durum"]) });
            // Customer-owned patterns unused for over two years are flagged unless already
            // returned to the customer or scrapped.
            if (p.Metin("model_sahiplik") == "musteri_mali" && !CY.Veri.Cevir.Bos(p["son_kullanim_tarihi"]) && string.CompareOrdinal(p.Metin("son_kullanim_tarihi"), ikiYilOnce) < 0
                && p.Metin("model_durum") is not ("musteriye_iade" or "hurda"))
                satirlar.Add(new object[] { C.Rozet("Müşteriye sor", "mor"), etiket, "Son kullanım " + CY.Veri.Tr.TarihBicim(p["son_kullanim_tarihi"]) + " · raf " + p.Metin("raf_konumu") });
        }
        return C.Tablo(new TabloSutunu[] { new("Uyarı", false, "Auto"), new("Kayıt", false, "*"), new("Durum", false, "*") }, satirlar, null, null,
            "Astar, model ömrü ya da model arşivi uyarısı yok.");
    }

    public static object PanoHurda(CY.Veri.Uygulama app)
    {
        var ayBasi = CY.Veri.Tr.AyBasi();
        // Counts approved purchases from the start of this month; draft slips are counted
        // separately with no date limit.
        var bu = app.Db.Satir("SELECT COUNT(*) AS `n`, COALESCE(SUM(`odenecek_toplam_kg`),0) AS `kg`, COALESCE(SUM(`ara_toplam`),0) AS `tutar` FROM `hurda_alim` WHERE `durum` = 'onaylandi' AND `tarih` >= ?", ayBasi);
        int bekleyen = app.Say("hurda_alim", new() { ["durum"] = "taslak" });
        // The average price is pre-VAT subtotal over kilograms. For example, 450,000 over 30,000
        // kg is 15 per kg.
        decimal kgBirim = bu.Ondalik("kg") > 0 ? bu.Ondalik("tutar") / bu.Ondalik("kg") : 0;
        var parcalar = new List<UIElement>
        {
            C.Istatistik("Bu ay alınan", CY.Veri.Tr.SayiBicim(bu.Ondalik("kg") / 1000, 1) + " ton", "terazi", "turuncu", bu.Tam("n") + " onaylı fiş"),
            C.Istatistik("Onay bekleyen fiş", bekleyen.ToString(Pb.Inv), "saat", bekleyen > 0 ? "sari" : "yesil", null,
                () => Gezgin.Liste("hurda_alim", new { durum = "taslak" })),
        };
        // The average price tile is inserted between the two others only for the `muhasebe` or
        // `kantar` roles.
        if (Pb.Rol(app, new[] { "muhasebe", "kantar" }))
            parcalar.Insert(1, C.Istatistik("Ortalama kg fiyatı", kgBirim > 0 ? CY.Veri.Tr.ParaBicim(kgBirim, "₺") : "—", "para", "yesil", "KDV hariç"));
        // The column count equals the number of tiles, so the grid has two or three columns.
        return C.Izgara(parcalar, parcalar.Count, 12, 150);
    }
}
