using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;

namespace PotaBasi;

public static partial class Pb
{
    /// <summary>SevkiyatOnce'nin yakaladığı, belgenin kaydedilmeden önceki lotları; SevkiyatSonra okur ve boşaltır.</summary>
    static List<long>? _sevkEskiLotlar;

    /// <summary>Sevkiyat belge başı. Kalemler verilmezse eski belgenin kalemleri DB'den okunur.</summary>
    public static Kayit SevkiyatOnce(Kayit s, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        var belgeKalemleri = kalemler ?? (eski == null ? new List<Kayit>() : app.Kalemler("sevkiyat", eski.Id));
        var cariId = s.Tam("cari_id");
        var cari = Bul(app, "cari", cariId);
        var siparis = Bul(app, "siparis", s["siparis_id"]);
        // The ownership check is skipped when no customer is chosen (id 0).
        if (siparis != null && cariId != 0 && siparis.Tam("cari_id") != cariId)
        {
            throw new Hata($"{siparis.Metin("siparis_no")} siparişi bu müşteriye ait değil.");
        }

        // Sertifika tipi boşsa siparişten, o da yoksa cariden devralınır.
        if (Cevir.Bos(s["sertifika_tipi"]))
        {
            s["sertifika_tipi"] = siparis?.MetinVeyaNull("sertifika_tipi")
                ?? cari?.MetinVeyaNull("varsayilan_sertifika") ?? "yok";
        }
        var tur = s.MetinVeyaNull("tur") ?? "sevk";
        foreach (var k in belgeKalemleri)
        {
            var lot = Bul(app, "dokum_kayit", k["dokum_kayit_id"]);
            if (lot != null && !Cevir.Bos(k["parca_id"]) && lot.Tam("parca_id") != k.Tam("parca_id"))
            {
                throw new Hata($"{lot.Metin("lot_no")} lotu {app.GorunumAdi("parca", k.Tam("parca_id"))} parçasına ait değil.");
            }
            // Sertifika isteyen müşteriye kaleme lot seçilmeden sevk kaydedilemez — yoksa sertifika üretilemez.
            if (lot == null && tur == "sevk")
            {
                // A line with no lot is allowed unless the customer requires certificates or the
                // certificate type is one of the two EN 10204 types.
                var gerekli = cari?.Bool("sertifika_istiyor") == true
                    || s.Metin("sertifika_tipi") is "en10204_3_1" or "en10204_2_2";
                if (gerekli)
                {
                    throw new Hata("Bu müşteri sertifika istiyor: her sevkiyat kaleminde lot seçilmelidir.");
                }
            }
        }

        // Lot bakiye denetimi: lottan sevk edilebilir sağlam adet (sağlam − diğer sevklerin toplamı) aşılamaz.
        if (tur == "sevk" && s.Metin("durum") != "iptal")
        {
            var lotAdetleri = new Dictionary<long, long>();
            foreach (var k in belgeKalemleri)
            {
                var lotId = k.Tam("dokum_kayit_id");
                if (lotId != 0)
                {
                    // Adds up lines that point to the same lot, so splitting a lot over several
                    // lines cannot get past the balance check.
                    lotAdetleri[lotId] = lotAdetleri.TryGetValue(lotId, out var toplam) ? toplam + k.Tam("adet") : k.Tam("adet");
                }
            }
            foreach (var (lotId, gonderilen) in lotAdetleri)
            {
                var lot = Bul(app, "dokum_kayit", lotId);
                if (lot == null)
                {
                    continue;
                }
                var lotParca = Bul(app, "parca", lot["parca_id"]);
                if (lotParca != null && cariId != 0 && !Cevir.Bos(lotParca["cari_id"]) && lotParca.Tam("cari_id") != cariId)
                {
                    throw new Hata($"{lot.Metin("lot_no")} lotundaki {lotParca.Metin("parca_no")} parçası bu müşteriye ait değil.");
                }
                if (lot.Tam("kontrol_edilen_adet") <= 0)
                {
                    throw new Hata($"{lot.Metin("lot_no")} lotu henüz kontrol edilmedi; kontrol edilmemiş lot sevk edilemez.");
                }
                // Lot yalnız siparişteki parçalardan sevk edilebilir — başka işin lotu karışmasın.
                if (siparis != null && lotParca != null
                    && app.Db.DegerTam("SELECT COUNT(*) FROM `siparis_kalem` WHERE `siparis_id` = ? AND `parca_id` = ?", siparis.Id, lotParca.Id) == 0)
                {
                    throw new Hata($"{lotParca.Metin("parca_no")} parçası {siparis.Metin("siparis_no")} siparişinde yok.");
                }
                // Excludes this document's own lines via eski.Id, so editing a shipment does not
                // count its old quantities against itself. A new document passes 0.
                var digerSevk = app.Db.DegerTam(
                    "SELECT COALESCE(SUM(sk.`adet`),0) FROM `sevkiyat_kalem` sk JOIN `sevkiyat` sv ON sv.`id` = sk.`sevkiyat_id` " +
                    "WHERE sk.`dokum_kayit_id` = ? AND sv.`tur` = 'sevk' AND COALESCE(sv.`durum`, '') != 'iptal' AND sv.`id` != ?",
                    lotId, eski?.Id ?? 0);
                // Example: 100 sound pieces and 70 already on other active shipments leaves 30, so
                // sending 40 is rejected and sending 30 is allowed.
                var kalan = lot.Tam("saglam_adet") - digerSevk;
                if (gonderilen > kalan)
                {
                    throw new Hata($"{lot.Metin("lot_no")} lotunda sevk edilebilir sağlam adet {kalan}; {gonderilen} adet sevk edilemez.");
                }
            }
        }
        // Müşteri iadesi: lottan o müşteriye sevk edilen, daha önce iade edilmemiş adet aşılamaz;
        // hata kodu zorunlu kılınır.
        else if (tur == "musteri_iadesi")
        {
            foreach (var k in belgeKalemleri)
            {
                var lotId = k.Tam("dokum_kayit_id");
                if (lotId == 0)
                {
                    continue;
                }
                // Counts only non-cancelled shipments of this lot to this customer.
                var sevk = app.Db.DegerTam(
                    "SELECT COALESCE(SUM(sk.`adet`),0) FROM `sevkiyat_kalem` sk JOIN `sevkiyat` sv ON sv.`id` = sk.`sevkiyat_id` " +
                    "WHERE sk.`dokum_kayit_id` = ? AND sv.`tur` = 'sevk' AND sv.`cari_id` = ? AND COALESCE(sv.`durum`, '') != 'iptal'", lotId, cariId);
                // Counts returns this customer already recorded on this lot, leaving out this
                // document itself so it can be edited.
                var iade = app.Db.DegerTam(
                    "SELECT COALESCE(SUM(sk.`adet`),0) FROM `sevkiyat_kalem` sk JOIN `sevkiyat` sv ON sv.`id` = sk.`sevkiyat_id` " +
                    "WHERE sk.`dokum_kayit_id` = ? AND sv.`tur` = 'musteri_iadesi' AND sv.`cari_id` = ? AND sv.`id` != ? AND COALESCE(sv.`durum`, '') != 'iptal'", lotId, cariId, eski?.Id ?? 0);
                // Example: 20 shipped and 5 already returned allows at most 15 over this document's
                // lines of the lot, so splitting a return over several lines cannot pass the check.
                if (belgeKalemleri.Where(x => x.Tam("dokum_kayit_id") == lotId).Sum(x => x.Tam("adet")) > sevk - iade)
                {
                    throw new Hata($"İade adedi, bu müşteriye lottan sevk edilen adedi ({sevk - iade}) aşamaz.");
                }
                if (Cevir.Bos(k["hata_kodu"]))
                {
                    throw new Hata("Müşteri iadesinde her kalem için hata kodu seçilmelidir.");
                }
            }
        }

        // E-İrsaliye: aktarıma hazır, gönderildi ya da kabul durumunda zorunlu alanlar eksikse kayıt reddedilir.
        if (s.Metin("e_irsaliye_durumu") is "aktarima_hazir" or "gonderildi" or "kabul")
        {
            var eksik = IrsaliyeEksikleri(app, s);
            if (eksik.Count > 0)
            {
                throw new Hata("e-İrsaliye aktarımı için eksik bilgi: " + string.Join(", ", eksik) + ".");
            }
        }
        // Captures the lots on this document's saved lines before they are rewritten.
        // SevkiyatSonra reads this to refresh lots that were removed from the document, and it
        // would miss them if this ran after the lines were saved.
        _sevkEskiLotlar = eski == null ? new List<long>()
            : app.Db.KolonTam("SELECT `dokum_kayit_id` FROM `sevkiyat_kalem` WHERE `sevkiyat_id` = ? AND `dokum_kayit_id` IS NOT NULL", eski.Id);
        return s;
    }

    /// <summary>E-İrsaliye aktarımı için eksik alanların etiketleri — araç,
    /// şoför, alıcı vergi/TC kimliği, adres.</summary>
    public static List<string> IrsaliyeEksikleri(Uygulama app, Kayit s)
    {
        var eksik = new List<string>();
        if (Metin(s["arac_plaka"]).Length == 0) { eksik.Add("araç plakası"); }
        if (Metin(s["sofor_adi"]).Length == 0) { eksik.Add("şoför adı"); }
        if (Metin(s["sofor_tckn"]).Length == 0) { eksik.Add("şoför TCKN"); }
        var cari = Bul(app, "cari", s["cari_id"]);
        // The buyer tax or ID number is required only for customers in TR; an empty country counts
        // as TR.
        if (cari != null && Metin(cari["vkn_tckn"]).Length == 0 && (cari.MetinVeyaNull("ulke") ?? "TR") == "TR")
        {
            eksik.Add("alıcı VKN/TCKN");
        }
        // The address counts as missing only when both the document's delivery address and the
        // customer's address are empty.
        if (Metin(s["teslim_adresi"]).Length == 0 && cari != null && Metin(cari["adres"]).Length == 0)
        {
            eksik.Add("teslim adresi");
        }
        return eksik;
    }

    /// <summary>Sevkiyat belge sonu. <paramref name="eski"/> önceki belge başı — sipariş değiştiyse
    /// İKİSİ de yenilenir (eski siparişin sevk/gerçekleşme toplamı geride kalmasın). Satırlar kaydedildikten sonra koşar.</summary>
    public static void SevkiyatSonra(Kayit s, Kayit? eski, Uygulama app)
    {
        SevkiyatFiyatla(app, s.Id);
        // Merges the lots now on the document with those captured before the save, so a lot
        // dropped from the document gets its shipped total lowered too. The field is cleared
        // afterwards so a later save does not reuse stale ids.
        var lotIdleri = app.Db.KolonTam("SELECT `dokum_kayit_id` FROM `sevkiyat_kalem` WHERE `sevkiyat_id` = ? AND `dokum_kayit_id` IS NOT NULL", s.Id)
            .Concat(_sevkEskiLotlar ?? new List<long>())
            .Where(x => x > 0).Distinct().ToList();
        _sevkEskiLotlar = null;
        foreach (var lotId in lotIdleri)
        {
            LotSevkYenile(app, lotId);
        }

        // Refreshes both the current and the previous order when the order was changed; Distinct
        // keeps the same order from being refreshed twice.
        var siparisler = new long[] { s.Tam("siparis_id"), eski?.Tam("siparis_id") ?? 0 }
            .Where(x => x > 0).Distinct().ToList();
        foreach (var sipId in siparisler)
        {
            SiparisYenile(app, sipId);
        }
    }

    /// <summary>Kalemde kg_fiyat/birim_fiyat girilmemişse siparişin kaleminden, yoksa parçadan doldurur —
    /// tutar sonraki kaydetmelerde de tutarlı kalsın diye DB'ye yazılır.</summary>
    public static void SevkiyatFiyatla(Uygulama app, long sevkiyatId)
    {
        var belge = Bul(app, "sevkiyat", sevkiyatId);
        if (belge == null)
        {
            return;
        }
        var degisti = false;
        foreach (var k in app.Kalemler("sevkiyat", sevkiyatId))
        {
            if (k.Ondalik("kg_fiyat") > 0 || k.Ondalik("birim_fiyat") > 0)
            {
                continue;
            }
            var parca = Bul(app, "parca", k["parca_id"]);
            if (parca == null)
            {
                continue;
            }
            // When several order lines match the part, the one with the earliest termin supplies
            // the price.
            var siparisKalem = Cevir.Bos(belge["siparis_id"]) ? null
                : app.Db.Satir("SELECT `kg_fiyat`, `birim_fiyat` FROM `siparis_kalem` WHERE `siparis_id` = ? AND `parca_id` = ? ORDER BY `termin` ASC LIMIT 1",
                    belge.Tam("siparis_id"), parca.Id);
            var kgFiyat = siparisKalem?.Ondalik("kg_fiyat") ?? parca.Ondalik("kg_fiyat");
            var birimFiyat = siparisKalem?.Ondalik("birim_fiyat") ?? parca.Ondalik("birim_fiyat");
            if (kgFiyat <= 0 && birimFiyat <= 0)
            {
                continue;
            }
            // Fixed per-piece pricing stores a kg price of 0 and computes the amount from the
            // piece count alone.
            var adetSabit = parca.Metin("fiyat_tipi") == "adet_sabit";
            var degisim = new Kayit();
            if (adetSabit)
            {
                degisim["kg_fiyat"] = 0;
                degisim["birim_fiyat"] = birimFiyat;
                degisim["tutar"] = Yuvarla(k.Tam("adet") * birimFiyat, 2);
            }
            else
            {
                degisim["kg_fiyat"] = kgFiyat;
                // Example: 30 per kg × 2.5 kg gives a unit price of 75.00.
                degisim["birim_fiyat"] = Yuvarla(kgFiyat * k.Ondalik("birim_kg"), 2);
                degisim["tutar"] = Yuvarla(k.Tam("adet") * k.Ondalik("birim_kg") * kgFiyat, 2);
            }
            app.Db.Guncelle("sevkiyat_kalem", degisim, k.Id);
            degisti = true;
        }
        // The header total is recomputed only when at least one line was priced here.
        if (degisti)
        {
            app.Db.Guncelle("sevkiyat", new Kayit
            {
                ["toplam_tutar"] = Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `sevkiyat_kalem` WHERE `sevkiyat_id` = ?", sevkiyatId), 2),
            }, sevkiyatId);
        }
    }

    /// <summary>SevkiyatSilOnce'nin yakaladığı, silinen belgenin lotları ve siparişi; SevkiyatSilSonra okur ve boşaltır.</summary>
    static (List<long> Lotlar, long SiparisId)? _sevkSilinen;

    public static void SevkiyatSilOnce(Kayit s, Uygulama app)
    {
        if (s.Metin("e_irsaliye_durumu") is "gonderildi" or "kabul")
        {
            throw new Hata("e-İrsaliyesi gönderilmiş sevkiyat silinemez; iptal edin.");
        }
        if (s.Metin("fatura_durumu") == "faturalandi")
        {
            throw new Hata("Faturalanmış sevkiyat silinemez.");
        }
        // The lots and order are captured before deletion, because the lines no longer exist when
        // SevkiyatSilSonra runs.
        _sevkSilinen = (app.Db.KolonTam("SELECT `dokum_kayit_id` FROM `sevkiyat_kalem` WHERE `sevkiyat_id` = ? AND `dokum_kayit_id` IS NOT NULL", s.Id), s.Tam("siparis_id"));
    }

    /// <summary>Sevkiyat silme sonu — kalemler artık yok, lot ve sipariş gerçekleşmesi yeniden hesaplanır.</summary>
    public static void SevkiyatSilSonra(Kayit s, Uygulama app)
    {
        // Without a captured tuple, no lots are refreshed and only the order from the document
        // itself is refreshed.
        var (lotlar, siparisId) = _sevkSilinen ?? (new List<long>(), s.Tam("siparis_id"));
        _sevkSilinen = null;
        foreach (var lotId in lotlar.Distinct())
        {
            LotSevkYenile(app, lotId);
        }
        if (siparisId > 0)
        {
            SiparisYenile(app, siparisId);
        }
    }

    /// <summary>Lotun sevk özeti — sağlam adedin tamamı iptal hariç sevkiyatlarda sevk edilmişse lot sevk edildi.</summary>
    public static void LotSevkYenile(Uygulama app, long lotId)
    {
        var lot = Bul(app, "dokum_kayit", lotId);
        if (lot == null)
        {
            return;
        }
        var sevk = app.Db.DegerTam(
            "SELECT COALESCE(SUM(sk.`adet`),0) FROM `sevkiyat_kalem` sk JOIN `sevkiyat` sv ON sv.`id` = sk.`sevkiyat_id` " +
            "WHERE sk.`dokum_kayit_id` = ? AND sv.`tur` = 'sevk' AND COALESCE(sv.`durum`, '') != 'iptal'", lotId);
        var saglam = lot.Tam("saglam_adet");
        // An uninspected lot keeps "temizlemede" or falls back to "dokuldu". An inspected lot is
        // "sevk_edildi" only once something has shipped and nothing sound is left. Example: 50
        // sound and 50 shipped gives "sevk_edildi"; 0 shipped stays "kontrol_edildi".
        var durum = lot.Tam("kontrol_edilen_adet") <= 0 ? (lot.Metin("durum") == "temizlemede" ? "temizlemede" : "dokuldu")
            : (sevk > 0 && saglam - sevk <= 0) ? "sevk_edildi" : "kontrol_edildi";
        // The remaining count is floored at 0, so over-shipping never stores a negative value.
        app.Db.Guncelle("dokum_kayit", new Kayit
        {
            ["sevk_edilen"] = sevk,
            ["kalan_saglam"] = Math.Max(0L, saglam - sevk),
            ["durum"] = durum,
        }, lotId);
    }

    /// <summary>DPPM dış ret ölçütü: ppm = iade/sevk × 1.000.000; cari, başlangıç tarihi, parça ve bitiş tarihi (o gün dahil) ile süzülebilir.</summary>
    public static DisRet DisRetPpm(Uygulama app, long? cariId = null, string? bas = null, long? parcaId = null, string? bit = null)
    {
        var @params = new List<object?>();
        var where = "COALESCE(sv.`durum`, '') != 'iptal'";
        if (cariId is > 0) { where += " AND sv.`cari_id` = ?"; @params.Add(cariId); }
        if (!string.IsNullOrEmpty(bas)) { where += " AND sv.`tarih` >= ?"; @params.Add(bas); }
        if (parcaId is > 0) { where += " AND sk.`parca_id` = ?"; @params.Add(parcaId); }
        if (!string.IsNullOrEmpty(bit)) { where += " AND sv.`tarih` <= ?"; @params.Add(bit + " 23:59:59"); }
        var sevk = app.Db.DegerTam("SELECT COALESCE(SUM(sk.`adet`),0) FROM `sevkiyat_kalem` sk JOIN `sevkiyat` sv ON sv.`id` = sk.`sevkiyat_id` WHERE sv.`tur` = 'sevk' AND " + where, @params.ToArray());
        var iade = app.Db.DegerTam("SELECT COALESCE(SUM(sk.`adet`),0) FROM `sevkiyat_kalem` sk JOIN `sevkiyat` sv ON sv.`id` = sk.`sevkiyat_id` WHERE sv.`tur` = 'musteri_iadesi' AND " + where, @params.ToArray());
        // Example: 3 returned out of 2000 shipped gives 1500 ppm. With nothing shipped the result
        // is 0, which avoids division by zero.
        return new DisRet(sevk, iade, sevk > 0 ? (long)Math.Round(iade / (decimal)sevk * 1_000_000m, MidpointRounding.AwayFromZero) : 0L);
    }

    /// <summary>Kg başına yeniden ergitme maliyeti: enerji maliyeti / sıvı metal + ergitme kaybı payı.
    /// Son 90 gündeki alaşımın kapalı partilerinden; yoksa tüm kapalı partilerden; o da yoksa 0.</summary>
    public static decimal YenidenErgitmeKg(Uygulama app, long alasimId, decimal siviMaliyetKg)
    {
        var r = app.Db.Satir(
            "SELECT COALESCE(SUM(`enerji_maliyeti`),0) AS `e`, COALESCE(SUM(`sivi_metal_kg`),0) AS `s`, AVG(`ergitme_kaybi_yuzde`) AS `k`, COUNT(*) AS `n` " +
            "FROM `ergitme_parti` WHERE `alasim_id` = ? AND `durum` = 'kapandi' AND `tarih` >= ?", alasimId, GunOnce(90));
        // Falls back to closed batches of every alloy in the same 90 days when this alloy has
        // none.
        if (r == null || r.Tam("n") == 0)
        {
            r = app.Db.Satir(
                "SELECT COALESCE(SUM(`enerji_maliyeti`),0) AS `e`, COALESCE(SUM(`sivi_metal_kg`),0) AS `s`, AVG(`ergitme_kaybi_yuzde`) AS `k`, COUNT(*) AS `n` " +
                "FROM `ergitme_parti` WHERE `durum` = 'kapandi' AND `tarih` >= ?", GunOnce(90));
        }
        if (r == null || r.Ondalik("s") <= 0)
        {
            return 0;
        }
        // Example: energy 5000 over 10000 kg is 0.5, plus liquid cost 40 × 3% loss = 1.2, giving
        // 1.7 per kg.
        return Yuvarla(r.Ondalik("e") / r.Ondalik("s") + siviMaliyetKg * r.Ondalik("k") / 100m, 4);
    }

    /// <summary>Alaşımın kg başına sıvı metal maliyeti: son 3 ayda (90 gün) kapanan partilerin (metal + enerji
    /// maliyeti) / sıvı metal toplamı. Parti yoksa 0 (bilinmiyor).</summary>
    public static decimal AlasimSiviMaliyeti(Uygulama app, long alasimId)
    {
        // Weighted by liquid weight, so a large batch counts more than a small one. Example: 40000
        // metal + 5000 energy over 2000 kg and 9000 + 1000 over 500 kg gives 55000 / 2500 = 22.
        var r = app.Db.Satir(
            "SELECT COALESCE(SUM(COALESCE(`metal_maliyeti`,0) + COALESCE(`enerji_maliyeti`,0)),0) AS `m`, COALESCE(SUM(`sivi_metal_kg`),0) AS `s` " +
            "FROM `ergitme_parti` WHERE `alasim_id` = ? AND `durum` = 'kapandi' AND `tarih` >= ? AND `sivi_metal_kg` > 0", alasimId, GunOnce(90));
        return r == null || r.Ondalik("s") <= 0 ? 0 : Yuvarla(r.Ondalik("m") / r.Ondalik("s"), 2);
    }

    /// <summary>Tek teklif kalemi maliyet + satış fiyatı.</summary>
    public static TeklifHesabi TeklifKalemHesapla(Uygulama app, Kayit k)
    {
        var netKg = k.Ondalik("net_agirlik_kg");
        // At least one cavity is assumed, so a zero count does not zero out the yield.
        var gozSayisi = Math.Max(1L, k.Tam("goz_sayisi"));
        var kalipAgirlik = k.Ondalik("kalip_dokum_agirligi_kg");
        var siviMaliyet = k.Ondalik("sivi_metal_maliyet_kg");
        if (siviMaliyet <= 0)
        {
            siviMaliyet = AlasimSiviMaliyeti(app, k.Tam("alasim_id"));
        }
        var yenidenErgitme = YenidenErgitmeKg(app, k.Tam("alasim_id"), siviMaliyet);
        // Yield ratio. Example: 2 kg net × 4 cavities over a 10 kg mould pour is 0.8.
        var randiman = kalipAgirlik > 0 ? netKg * gozSayisi / kalipAgirlik : 0m;
        // The part of the pour that is not product gets remelted. With yield 0.8, (1/0.8 − 1) =
        // 0.25 of the remelt cost is added per kg.
        var metalKg = randiman > 0 ? siviMaliyet + (1m / randiman - 1m) * yenidenErgitme : siviMaliyet;
        var kalipNetKg = netKg * gozSayisi;
        var kaliplamaKg = kalipNetKg > 0 ? k.Ondalik("kaliplama_maliyet_kalip") / kalipNetKg : 0m;
        // Parça başına maça maliyeti kg başına çevrilir.
        var macaKg = netKg > 0 ? k.Ondalik("maca_maliyet_parca") / netKg : 0m;
        var digerKg = k.Ondalik("temizleme_maliyet_kg") + k.Ondalik("isil_islem_kg") + k.Ondalik("genel_gider_kg");
        // Scrap is clamped to 0–90%, so the divisor below stays at least 0.1 and never reaches
        // zero or goes negative.
        var fire = Math.Min(90m, Math.Max(0m, k.Ondalik("hedef_fire_yuzde")));
        // Example: a cost of 50 per kg with 10% scrap gives 50 / 0.9 = 55.56.
        var maliyetKg = Yuvarla((metalKg + kaliplamaKg + macaKg + digerKg) / (1 - fire / 100m), 2);
        // A manually entered kg price is used only when it is flagged and positive; otherwise the
        // margin is applied to the computed sales price.
        var kgFiyat = k.Bool("kg_fiyat_elle") && k.Ondalik("kg_fiyat") > 0
            ? k.Ondalik("kg_fiyat") : Yuvarla(maliyetKg * (1 + k.Ondalik("kar_marji_yuzde") / 100m), 2);
        var birimFiyat = Yuvarla(kgFiyat * netKg, 2);
        var tutar = Yuvarla(k.Tam("siparis_adet") * birimFiyat + k.Ondalik("model_bedeli"), 2);
        return new TeklifHesabi(siviMaliyet, yenidenErgitme, Yuvarla(randiman * 100, 1),
            Yuvarla(metalKg, 2), Yuvarla(kaliplamaKg, 2), Yuvarla(macaKg, 2), digerKg,
            maliyetKg, kgFiyat, birimFiyat, tutar);
    }

    /// <summary>Teklif belge başı: geçerlilik varsayılanı (tarih + 15 gün).</summary>
    public static Kayit TeklifOnce(Kayit t, Kayit? eski, Uygulama app)
    {
        if (Cevir.Bos(t["gecerlilik_tarihi"]))
        {
            // Validity defaults to today + 15 days when the document has no date.
            t["gecerlilik_tarihi"] = Tr.TarihEkle(Cevir.Bos(t["tarih"]) ? Tr.Bugun() : t.Metin("tarih"), 15, "day");
        }
        // The converted status can be set directly only when an order is already linked or the
        // document was already converted.
        if (t.Metin("durum") == "siparise_donustu" && Cevir.Bos(t["siparis_id"]) && eski?.Metin("durum") != "siparise_donustu")
        {
            throw new Hata("Teklifi siparişe dönüştürmek için \"Siparişe dönüştür\" işlemini kullanın.");
        }
        return t;
    }

    /// <summary>Teklif belge sonu: her kalemin maliyet/fiyatı + belge toplamı.</summary>
    public static void TeklifSonra(Kayit t, Uygulama app)
    {
        decimal toplam = 0;
        foreach (var k in app.Kalemler("teklif", t.Id))
        {
            var h = TeklifKalemHesapla(app, k);
            // Sıvı metal maliyeti yalnız boşsa doldurulur — elle girilen değer ezilmez.
            var degisim = new Kayit { ["maliyet_kg"] = h.MaliyetKg, ["kg_fiyat"] = h.KgFiyat,
                ["birim_fiyat"] = h.BirimFiyat, ["tutar"] = h.Tutar };
            if (k.Ondalik("sivi_metal_maliyet_kg") <= 0 && h.SiviMaliyetKg > 0)
            {
                degisim["sivi_metal_maliyet_kg"] = h.SiviMaliyetKg;
            }
            app.Db.Guncelle("teklif_kalem", degisim, k.Id);
            toplam += h.Tutar;
        }
        app.Db.Guncelle("teklif", new Kayit { ["ara_toplam"] = Yuvarla(toplam, 2) }, t.Id);
    }

    /// <summary>Sipariş belge başı: teklif tek siparişe dönüşür; kalemlerde net ağırlık ve fiyat (boşsa parçadan),
    /// birim fiyat, tutar, toplam kg ve kalan; belgede toplam kg ve tutar.</summary>
    public static Kayit SiparisOnce(Kayit s, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        var teklif = Bul(app, "teklif", s["teklif_id"]);
        // A quote already linked to another order is not converted again; the order itself
        // (eski.Id) may be saved again.
        if (teklif != null && teklif.Tam("siparis_id") > 0 && teklif.Tam("siparis_id") != (eski?.Id ?? 0))
        {
            throw new Hata($"{teklif.Metin("teklif_no")} teklifi zaten {app.GorunumAdi("siparis", teklif.Tam("siparis_id"))} siparişine dönüştürüldü.");
        }
        // Null lines keep the stored lines, and with them the stored totals.
        if (kalemler == null)
        {
            return s;
        }
        decimal toplamKg = 0, toplamTutar = 0;
        foreach (var k in kalemler)
        {
            var parca = Bul(app, "parca", k["parca_id"]);
            if (parca != null && k.Ondalik("net_agirlik_kg") <= 0)
            {
                k["net_agirlik_kg"] = parca["net_agirlik_kg"];
            }
            // Parça fiyatı yalnız kalemde hiç fiyat yoksa alınır.
            if (parca != null && k.Ondalik("kg_fiyat") <= 0 && k.Ondalik("birim_fiyat") <= 0)
            {
                k["kg_fiyat"] = parca["kg_fiyat"];
                k["birim_fiyat"] = parca["birim_fiyat"];
            }
            // Fixed per-piece pricing keeps its unit price; kg pricing gives kg price × net
            // weight, as FiyatUygula does. Example: 64.00 × 6.2 kg = 396.80, and 1200 of them
            // come to 476,160.00 and 7,440 kg.
            if (parca?.Metin("fiyat_tipi") != "adet_sabit" && k.Ondalik("kg_fiyat") > 0)
            {
                k["birim_fiyat"] = Yuvarla(k.Ondalik("kg_fiyat") * k.Ondalik("net_agirlik_kg"), 2);
            }
            k["tutar"] = Yuvarla(k.Tam("adet") * k.Ondalik("birim_fiyat"), 2);
            k["toplam_kg"] = Yuvarla(k.Tam("adet") * k.Ondalik("net_agirlik_kg"), 1);
            toplamKg += k.Ondalik("toplam_kg");
            toplamTutar += k.Ondalik("tutar");
        }
        s["toplam_kg"] = Yuvarla(toplamKg, 1);
        s["toplam_tutar"] = Yuvarla(toplamTutar, 2);
        return s;
    }

    /// <summary>Sipariş belge sonu: tekliften gelen sipariş teklife bağlanır (teklif "Siparişe dönüştü");
    /// sevk/üretim gerçekleşmesi, durum ve termin yenilenir.</summary>
    public static void SiparisSonra(Kayit s, Kayit? eski, Uygulama app)
    {
        var teklif = Bul(app, "teklif", s["teklif_id"]);
        // Written directly, so TeklifSonra does not reprice the quote lines.
        if (teklif != null && teklif.Tam("siparis_id") != s.Id)
        {
            app.Db.Guncelle("teklif", new Kayit { ["siparis_id"] = s.Id, ["durum"] = "siparise_donustu" }, teklif.Id);
        }
        SiparisYenile(app, s.Id);
    }

    /// <summary>İş emri ya da sevkiyatı olan sipariş silinemez; silinen siparişin teklifi yeniden dönüştürülebilir olur.</summary>
    public static void SiparisSilOnce(Kayit s, Uygulama app)
    {
        // Cancelled work orders and shipments count too, since they still point at the order.
        if (app.Say("is_emri", new Kosul { ["siparis_id"] = s.Id }) > 0)
        {
            throw new Hata($"{s.Metin("siparis_no")} siparişine iş emri açılmış; sipariş silinemez, gerekirse iptal edin.");
        }
        if (app.Say("sevkiyat", new Kosul { ["siparis_id"] = s.Id }) > 0)
        {
            throw new Hata($"{s.Metin("siparis_no")} siparişinin sevkiyatı var; sipariş silinemez, gerekirse iptal edin.");
        }
        // The quote goes back to accepted, the state from which it can be converted again.
        app.Db.Sorgu("UPDATE `teklif` SET `siparis_id` = NULL, `durum` = 'kabul' WHERE `siparis_id` = ?", s.Id);
    }

    /// <summary>Siparişin gerçekleşmesi: kalemlerde sevk edilen (iptal edilmemiş sevkler), üretilen sağlam
    /// (siparişin iş emirlerindeki lotlar) ve kalan; belgenin durumu ve açık kalemlerin en erken termini.</summary>
    public static void SiparisYenile(Uygulama app, long siparisId)
    {
        var siparis = Bul(app, "siparis", siparisId);
        if (siparis == null)
        {
            return;
        }
        // Customer returns are not subtracted: as in LotSevkYenile, shipped counts dispatches, and
        // returns are measured apart as external rejects (DisRetPpm).
        var sevk = app.Db.Satirlar(
            "SELECT sk.`parca_id` AS `p`, COALESCE(SUM(sk.`adet`),0) AS `n` FROM `sevkiyat_kalem` sk JOIN `sevkiyat` sv ON sv.`id` = sk.`sevkiyat_id` " +
            "WHERE sv.`siparis_id` = ? AND sv.`tur` = 'sevk' AND COALESCE(sv.`durum`, '') != 'iptal' GROUP BY sk.`parca_id`", siparisId)
            .ToDictionary(r => r.Tam("p"), r => r.Tam("n"));
        var uretilen = app.Db.Satirlar(
            "SELECT d.`parca_id` AS `p`, COALESCE(SUM(d.`saglam_adet`),0) AS `n` FROM `dokum_kayit` d JOIN `is_emri` ie ON ie.`id` = d.`is_emri_id` " +
            "WHERE ie.`siparis_id` = ? GROUP BY d.`parca_id`", siparisId)
            .ToDictionary(r => r.Tam("p"), r => r.Tam("n"));
        var kalemler = app.Kalemler("siparis", siparisId);
        long sevkToplam = 0, uretilenToplam = 0, kalanToplam = 0;
        string? acikTermin = null, ilkTermin = null;
        foreach (var grup in kalemler.GroupBy(k => k.Tam("parca_id")))
        {
            var sevkKalan = sevk.GetValueOrDefault(grup.Key);
            var uretKalan = uretilen.GetValueOrDefault(grup.Key);
            // Lines of the same part share its quantities earliest termin first, the order
            // SevkiyatFiyatla takes prices in; the last line takes any excess. Example: lines of
            // 100 and 50 with 120 shipped get 100 and 20.
            var sirali = grup.OrderBy(k => k.Metin("termin"), StringComparer.Ordinal).ThenBy(k => k.Id).ToList();
            for (var i = 0; i < sirali.Count; i++)
            {
                var k = sirali[i];
                var sonKalem = i == sirali.Count - 1;
                var adet = k.Tam("adet");
                var sevkEdilen = sonKalem ? sevkKalan : Math.Min(adet, sevkKalan);
                var uretilenSaglam = sonKalem ? uretKalan : Math.Min(adet, uretKalan);
                sevkKalan -= sevkEdilen;
                uretKalan -= uretilenSaglam;
                // The remaining count is floored at 0, so over-shipping never stores a negative
                // value.
                var kalan = Math.Max(0L, adet - sevkEdilen);
                app.Db.Guncelle("siparis_kalem", new Kayit { ["sevk_edilen"] = sevkEdilen, ["uretilen_saglam"] = uretilenSaglam, ["kalan"] = kalan }, k.Id);
                sevkToplam += sevkEdilen;
                uretilenToplam += uretilenSaglam;
                kalanToplam += kalan;
                var termin = k.MetinVeyaNull("termin");
                if (termin != null && (ilkTermin == null || string.CompareOrdinal(termin, ilkTermin) < 0))
                {
                    ilkTermin = termin;
                }
                if (termin != null && kalan > 0 && (acikTermin == null || string.CompareOrdinal(termin, acikTermin) < 0))
                {
                    acikTermin = termin;
                }
            }
        }
        var degisim = new Kayit { ["termin"] = acikTermin ?? ilkTermin };
        // A cancelled order stays cancelled. Otherwise: everything shipped is complete, something
        // shipped is partly shipped, and a live work order or sound output means in production.
        if (siparis.Metin("durum") != "iptal")
        {
            var emir = app.Db.DegerTam("SELECT COUNT(*) FROM `is_emri` WHERE `siparis_id` = ? AND COALESCE(`durum`, '') != 'iptal'", siparisId);
            degisim["durum"] = kalemler.Count > 0 && kalanToplam == 0 ? "tamamlandi"
                : sevkToplam > 0 ? "kismi_sevk"
                : emir > 0 || uretilenToplam > 0 ? "uretimde" : "acik";
        }
        app.Db.Guncelle("siparis", degisim, siparisId);
    }

    /// <summary>Gerekli kalıp = tavan(adet / (1 − hedef fire) / göz sayısı).</summary>
    public static long GerekliKalip(long adet, decimal hedefFireYuzde, long gozSayisi)
    {
        if (adet <= 0)
        {
            return 0;
        }
        // Scrap is clamped to 0–90% as in TeklifKalemHesapla, and at least one cavity is assumed.
        // Example: 1200 parts at 5% with 4 cavities is ceil(315.79) = 316 moulds.
        var fire = Math.Min(90m, Math.Max(0m, hedefFireYuzde));
        return (long)Math.Ceiling(adet / (1m - fire / 100m) / Math.Max(1L, gozSayisi));
    }

    /// <summary>İş emri başı: alaşım parçadan; gerekli kalıp ve sıvı metal; kalıplamaya yalnız kullanıma hazır
    /// modelle geçilir; dökülen kalıp lotlardan.</summary>
    public static Kayit IsEmriOnce(Kayit ie, Kayit? eski, Uygulama app)
    {
        var parca = Bul(app, "parca", ie["parca_id"]);
        if (parca != null)
        {
            // The alloy always follows the part, overriding whatever the form sends.
            ie["alasim_id"] = parca["alasim_id"];
            ie["gerekli_kalip"] = GerekliKalip(ie.Tam("planlanan_adet"), parca.Ondalik("hedef_fire_yuzde"), parca.Tam("goz_sayisi"));
            ie["gerekli_sivi_kg"] = Yuvarla(ie.Tam("gerekli_kalip") * parca.Ondalik("kalip_dokum_agirligi_kg"), 1);
            // A work order may be planned while its pattern is away or under repair, but moulding
            // starts only with a pattern ready for use. Re-saving an order already in moulding is
            // not blocked.
            if (ie.Metin("durum") == "kaliplamada" && eski?.Metin("durum") != "kaliplamada" && parca.Metin("model_durum") != "kullanima_hazir")
            {
                throw new Hata($"{parca.Metin("parca_no")} modeli kullanıma hazır değil ({app.Goster("parca", "model_durum", parca["model_durum"])}); kalıplamaya geçilemez.");
            }
        }
        // Dökülen kalıp döküm kayıtlarından izlenir; formdan gelen değer alınmaz.
        ie["dokulen_kalip"] = eski == null ? 0L
            : app.Db.DegerTam("SELECT COALESCE(SUM(`kalip_adedi`),0) FROM `dokum_kayit` WHERE `is_emri_id` = ?", eski.Id);
        return ie;
    }

    /// <summary>İş emri sonu: siparişi (sipariş değiştiyse eskisini de) yeniler; ilk iş emriyle sipariş üretime geçer.</summary>
    public static void IsEmriSonra(Kayit ie, Kayit? eski, Uygulama app)
    {
        foreach (var sipId in new[] { ie.Tam("siparis_id"), eski?.Tam("siparis_id") ?? 0 }.Where(x => x > 0).Distinct())
        {
            SiparisYenile(app, sipId);
        }
    }

    public static void IsEmriSilOnce(Kayit ie, Uygulama app)
    {
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `dokum_kayit` WHERE `is_emri_id` = ?", ie.Id) > 0)
        {
            throw new Hata($"{ie.Metin("is_emri_no")} iş emrinin döküm kaydı var; iş emri silinemez, gerekirse iptal edin.");
        }
    }

    /// <summary>Endeks birimi varsayılanı — USD/EUR kurları TRY, elektrik endeksleri TRY/kWh, diğerleri USD/ton.</summary>
    public static string EndeksBirimi(string endeks) => endeks switch
    {
        "USD_TRY" or "EUR_TRY" => "TRY",
        _ when endeks.StartsWith("ELEKTRIK", StringComparison.Ordinal) => "TRY_kWh",
        _ => "USD_ton",
    };

    /// <summary>Endeks değeri belge başı: her endeks için günde tek değer.</summary>
    public static Kayit EndeksOnce(Kayit e, Kayit? eski, Uygulama app)
    {
        if (Cevir.Bos(e["birim"]))
        {
            e["birim"] = EndeksBirimi(e.Metin("endeks"));
        }
        // The document's own id is excluded so re-saving the same row does not trip the
        // one-value-per-day rule; a new row passes 0.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `endeks_deger` WHERE `endeks` = ? AND `tarih` = ? AND `id` != ?",
            e.Metin("endeks"), e.Metin("tarih"), eski?.Id ?? 0) > 0)
        {
            throw new Hata($"{app.Goster("endeks_deger", "endeks", e["endeks"])} için {Tr.TarihBicim(e["tarih"])} değeri zaten girilmiş.");
        }
        return e;
    }

    /// <summary>Endeksin dönem ortalaması — kayıtlı değerlerin aritmetik ortalaması.</summary>
    public static decimal? EndeksOrtalama(Uygulama app, string endeks, string bas, string bit)
    {
        var o = app.Db.Satir("SELECT AVG(`deger`) AS `o`, COUNT(*) AS `n` FROM `endeks_deger` WHERE `endeks` = ? AND `tarih` >= ? AND `tarih` <= ?", endeks, bas, bit);
        // Returns null when there are no rows in the period, never 0, so callers can tell that the
        // data is missing.
        return o == null || o.Tam("n") == 0 ? null : Yuvarla(o.Ondalik("o"), 4);
    }

    /// <summary>Tarihi ≤ <paramref name="tarih"/> (varsayılan bugün) olan, girilmiş son değer.</summary>
    public static decimal? EndeksSon(Uygulama app, string endeks, string? tarih = null)
    {
        // When two values share a date, the one with the higher id wins.
        var d = app.Db.Deger("SELECT `deger` FROM `endeks_deger` WHERE `endeks` = ? AND `tarih` <= ? ORDER BY `tarih` DESC, `id` DESC LIMIT 1", endeks, tarih ?? Tr.Bugun());
        return d == null ? null : Cevir.Ondalik(d);
    }

    /// <summary>Fiyat dönemi: (bas, bit, etiket). son_3_ay_ort = geçen ayın son günüyle biten 3 aylık pencere.</summary>
    public static (string Bas, string Bit, string Etiket) EndeksDonemi(string donem)
    {
        // First day of the current month; every period below is measured from it.
        var buAyBasi = Saat.Bugun.AddDays(1 - Saat.Bugun.Day);
        var gecenAyBasi = buAyBasi.AddMonths(-1);
        var gecenAySonu = buAyBasi.AddDays(-1);
        return donem switch
        {
            "son_3_ay_ort" => (buAyBasi.AddMonths(-3).ToString("yyyy-MM-dd", Inv), gecenAySonu.ToString("yyyy-MM-dd", Inv),
                Tr.AyAdi(buAyBasi.AddMonths(-3).Month) + " – " + Tr.AyAdi(gecenAySonu.Month) + " " + gecenAySonu.Year.ToString(Inv) + " ortalaması"),
            "son_deger" => (Tr.Bugun(), Tr.Bugun(), "Son değer"),
            _ => (gecenAyBasi.ToString("yyyy-MM-dd", Inv), gecenAySonu.ToString("yyyy-MM-dd", Inv), Tr.AyAdi(gecenAyBasi.Month) + " " + gecenAyBasi.Year.ToString(Inv) + " ortalaması"),
        };
    }

    /// <summary>Parçanın endekse bağlı güncel kg fiyatı:
    /// fiyat = baz_kg_fiyat + ((güncel_endeks × güncel_kur) − (baz_endeks × baz_kur)) / 1000 × metal_payı;
    /// TRY dışındaki dövizlerde kur kullanılmaz.</summary>
    public static FiyatHesabi YeniKgFiyat(Uygulama app, Kayit parca)
    {
        var endeks = parca.Metin("endeks");
        var (bas, bit, donemEtiket) = EndeksDonemi(parca.MetinVeyaNull("endeks_donemi") ?? "onceki_ay_ort");
        var sonDeger = parca.Metin("endeks_donemi") == "son_deger";
        var guncelEndeks = sonDeger ? EndeksSon(app, endeks) : EndeksOrtalama(app, endeks, bas, bit);
        if (guncelEndeks == null)
        {
            return new FiyatHesabi(null, null, null, donemEtiket, $"{app.Goster("parca", "endeks", endeks)} endeksinin dönem değeri yok", null, false);
        }
        decimal? kurGuncel = null;
        decimal yeniKg;
        if ((parca.MetinVeyaNull("doviz") ?? "TRY") == "TRY")
        {
            kurGuncel = sonDeger ? EndeksSon(app, "USD_TRY") : EndeksOrtalama(app, "USD_TRY", bas, bit);
            if (kurGuncel == null)
            {
                return new FiyatHesabi(guncelEndeks, null, null, donemEtiket, "USD/TRY kurunun dönem değeri yok", null, false);
            }
            // Example: base price 10, current index 2000 × rate 30 against base 1900 × 30 is a
            // difference of 3000. Divided by 1000 that is 3, and × metal share 0.6 adds 1.8,
            // giving 11.80.
            yeniKg = parca.Ondalik("baz_kg_fiyat")
                + (guncelEndeks.Value * kurGuncel.Value - parca.Ondalik("baz_endeks") * parca.Ondalik("baz_kur")) / 1000m * parca.Ondalik("metal_payi");
        }
        else
        {
            yeniKg = parca.Ondalik("baz_kg_fiyat")
                + (guncelEndeks.Value - parca.Ondalik("baz_endeks")) / 1000m * parca.Ondalik("metal_payi");
        }
        yeniKg = Yuvarla(yeniKg, 2);
        var eskiKg = parca.Ondalik("kg_fiyat");
        // The percentage is null when there is no old price, which also leaves the "below
        // threshold" flag false.
        decimal? farkYuzde = eskiKg > 0 ? Yuvarla((yeniKg - eskiKg) / eskiKg * 100m, 2) : null;
        var esik = app.SektorAyarOndalik("fiyat_esik_yuzde", 2m);
        // The last flag is true when the absolute change is below the sector threshold (default
        // 2%).
        return new FiyatHesabi(guncelEndeks, kurGuncel, yeniKg, donemEtiket, null, farkYuzde, farkYuzde is not null && Math.Abs(farkYuzde.Value) < esik);
    }

    /// <summary>YeniKgFiyat; endeks ya da kur eksik olduğu için yeni fiyat hesaplanamadıysa null.</summary>
    public static FiyatHesabi? EndeksliKgFiyati(Uygulama app, Kayit parca)
    {
        var h = YeniKgFiyat(app, parca);
        return h.YeniKgFiyat is null ? null : h;
    }

    /// <summary>Fiyat önerisi belge başı: eski fiyatı parçadan al; onay/ret yalnız yetkiyle,
    /// onaylayan ve onay tarihi yazılır.</summary>
    public static Kayit FiyatOneriOnce(Kayit o, Kayit? eski, Uygulama app)
    {
        if (eski != null && eski.Metin("durum") == "onaylandi")
        {
            throw new Hata("Onaylanmış fiyat önerisi değiştirilemez; yeni öneri oluşturun.");
        }
        var durum = o.Metin("durum");
        // The approver and date are stamped only when the status changes into approved or
        // rejected, so re-saving keeps the original stamp.
        if ((durum is "onaylandi" or "reddedildi") && eski?.Metin("durum") != o.Metin("durum"))
        {
            if (!Rol(app))
            {
                throw new Hata("Fiyat güncellemesini yalnızca yönetici onaylayabilir ya da reddedebilir.");
            }
            o["onaylayan"] = app.Kimlik.KullaniciAdSoyad ?? "Sistem";
            o["onay_tarihi"] = Tr.Bugun();
        }
        // The old price is copied from the part only on creation, so a later price change on the
        // part does not alter an existing proposal.
        if (eski == null && Cevir.Bos(o["eski_kg_fiyat"]))
        {
            var parca = Bul(app, "parca", o["parca_id"]);
            if (parca != null)
            {
                o["eski_kg_fiyat"] = parca["kg_fiyat"];
            }
        }
        // The change is taken from the old and new kg prices; without an old price it stays empty.
        o["degisim_yuzde"] = o.Ondalik("eski_kg_fiyat") > 0 && !Cevir.Bos(o["yeni_kg_fiyat"])
            ? Yuvarla((o.Ondalik("yeni_kg_fiyat") - o.Ondalik("eski_kg_fiyat")) / o.Ondalik("eski_kg_fiyat") * 100m, 2) : null;
        return o;
    }

    /// <summary>Fiyat önerisi sonu: "onaylandı" durumuna geçtiyse yeni kg fiyatı parçaya uygulanır;
    /// istenirse siparişlere de.</summary>
    public static void FiyatOneriSonra(Kayit o, Kayit? eski, Uygulama app)
    {
        // The price is applied only on the transition into approved; an already-approved proposal
        // is never re-applied.
        if (o.Metin("durum") != "onaylandi" || eski?.Metin("durum") == "onaylandi")
        {
            return;
        }
        FiyatUygula(app, o.Tam("parca_id"), o.Ondalik("yeni_kg_fiyat"), o.Bool("siparise_uygula"));
    }
}
