using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CY.Veri;

namespace PotaBasi;

/// <summary>Pota başı/ergitme işleticiliği mantığı: fırın astarı, kWh dilim dağılımı, parti numaralama, element analizi ve pota artığı stoğu.</summary>
public static partial class Pb
{
    // ---- kWh dilim dağılımı -----------------------------------------------
    /// <summary>Ergitme süresindeki her saat bloğunun kendi tarife dilimiyle ayrı tüketilen enerjiye dağıtır.</summary>
    public static TarifeDagilimi TarifeDagit(Uygulama app, object bas, object bit, double kwh)
    {
        var sonuc = new TarifeDagilimi();
        if (kwh <= 0)
            return sonuc;
        var a = CY.Veri.Cevir.NullVeyaBos(bas) ? null : CY.Veri.Cevir.Tarih(bas);
        var b = CY.Veri.Cevir.NullVeyaBos(bit) ? null : CY.Veri.Cevir.Tarih(bit);
        // The price date comes from the start only; it is null when the start is missing, and
        // DilimFiyati is then called with a null day.
        var gun = a?.ToString("yyyy-MM-dd", Inv);
        if (a == null || b == null || b <= a)
        {
            // Süre bilinmiyorsa toplam kWh eski davranışla tek blok fiyatlanır.
            var dilim = a == null ? "gunduz" : Dilim(app, a.Value.Hour);
            // Without a valid start and end, everything goes into one slice, taken from the start
            // hour or defaulting to "gunduz".
            sonuc[dilim] = kwh;
            sonuc.Maliyet = kwh * DilimFiyati(app, dilim, gun);
            return sonuc;
        }
        // The walk is capped at 14 days after the start, so a mistyped end time cannot drive
        // millions of hourly steps; any energy past the cap is still spread over the capped span.
        var bitis = b.Value < a.Value.AddDays(14) ? b.Value : a.Value.AddDays(14);
        var agirlik = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["gunduz"] = 0,
            ["puant"] = 0,
            ["gece"] = 0
        };
        // Each step runs from z to the next clock-hour boundary or the end, whichever is first,
        // and the seconds go to the tariff slice of z's hour. For example, 13:40 to 15:10 gives
        // 20, 60 and 10 minutes to hours 13, 14 and 15.
        for (var z = a.Value; z < bitis;)
        {
            var blok = new DateTime(z.Year, z.Month, z.Day, z.Hour, 0, 0);
            var sonraki = blok.AddHours(1);
            // If z already sits on an hour boundary, blok+1h is still later than z, so this guard
            // only applies when the truncation gives no forward step; it keeps the loop from
            // stalling.
            if (sonraki <= z)
                sonraki = z.AddHours(1);
            if (sonraki > bitis)
                sonraki = bitis;
            agirlik[Dilim(app, z.Hour)] += (sonraki - z).TotalSeconds;
            z = sonraki;
        }
        // The floor of 1 second avoids dividing by zero. Since b > a here, the sum is normally
        // positive anyway.
        var toplam = Math.Max(1, agirlik.Values.Sum());
        foreach (var (dilim, sn) in agirlik)
        {
            // kWh is split in proportion to seconds. For 100 kWh over 30 min day and 90 min peak,
            // that gives 25 kWh day and 75 kWh peak.
            sonuc[dilim] = kwh * sn / toplam;
            // All slices are priced with the start day's prices, even when the window runs past
            // midnight.
            sonuc.Maliyet += sonuc[dilim] * DilimFiyati(app, dilim, gun);
        }
        // Dakika counts only the capped window, rounded half away from zero.
        sonuc.Dakika = (int)Math.Round(toplam / 60.0, MidpointRounding.AwayFromZero);
        return sonuc;
    }

    /// <summary>Saatin tarife dilimi: puant saat_puant–saat_gece, gece saat_gece–saat_gunduz, kalanı gündüz.</summary>
    public static string Dilim(Uygulama app, int saat)
    {
        var puant = (int)app.SektorAyarOndalik("saat_puant", 17);
        var gece = (int)app.SektorAyarOndalik("saat_gece", 22);
        var gunduz = (int)app.SektorAyarOndalik("saat_gunduz", 6);
        // A window [bas, bit) may run past midnight (gece 22 → 6), so a start after the end means
        // "from the start to midnight, or from midnight to the end".
        bool Icinde(int bas, int bit) => bas <= bit ? saat >= bas && saat < bit : saat >= bas || saat < bit;
        // Peak is checked first, so when the settings overlap the hour is priced as peak.
        if (Icinde(puant, gece))
            return "puant";
        if (Icinde(gece, gunduz))
            return "gece";
        return "gunduz";
    }

    /// <summary>Dilimin kWh fiyatı: günü (boşsa bugün) ya da öncesindeki son ELEKTRIK_* endeks değeri, yoksa ayar.</summary>
    public static double DilimFiyati(Uygulama app, string dilim, string? gun)
    {
        var (endeks, ayar, varsayilan) = dilim switch
        {
            "gunduz" => ("ELEKTRIK_GUNDUZ", "elektrik_gunduz", 3.05m),
            "puant" => ("ELEKTRIK_PUANT", "elektrik_puant", 4.68m),
            // Any other key is the night band, as in TarifeDagilimi's indexer.
            _ => ("ELEKTRIK_GECE", "elektrik_gece", 1.92m),
        };
        // Fallback prices (TL/kWh) apply only when no index value on or before the day exists.
        return (double)(EndeksSon(app, endeks, gun) ?? app.SektorAyarOndalik(ayar, varsayilan));
    }

    // ---- parti numaralama --------------------------------------------------
    /// <summary>Fırın koduyla: T5-20260711-01, T5-20260711-02 ...</summary>
    public static string PartiNo(Uygulama app, CY.Veri.Kayit firin, string tarih)
    {
        // The prefix keeps only ASCII letters and digits of the furnace code, in upper case; "F"
        // is used when nothing is left.
        var kod = Regex.Replace(firin?.Metin("kod") ?? string.Empty, "[^A-Za-z0-9]", string.Empty).ToUpperInvariant();
        if (kod.Length == 0)
            kod = "F";
        var gun = CY.Veri.Cevir.Tarih(tarih) ?? CY.Veri.Saat.Simdi;
        var onEk = kod + "-" + gun.ToString("yyMMdd", Inv) + "-";
        // The count of numbers already on this prefix only gives a starting guess. The loop below
        // then steps forward until it finds a number not in the table, which covers gaps left by
        // deleted batches. Two saves running at the same moment can still compute the same number.
        // A count of 5 yields "-06" if that number is free.
        long i = app.Db.DegerTam("SELECT COUNT(*) FROM `ergitme_parti` WHERE `parti_no` LIKE ?", onEk + "%");
        string no;
        do
        {
            i++;
            // The sequence is padded to two digits; from 100 on it simply grows to three digits.
            no = onEk + i.ToString("00", Inv);
        } while (app.Db.DegerTam("SELECT COUNT(*) FROM `ergitme_parti` WHERE `parti_no` = ?", no) > 0);
        return no;
    }

    // ---- parti formu hookları ---------------------------------------------
    public static decimal TahminiSivi(Uygulama app, IEnumerable<CY.Veri.Kayit> kalemler)
    {
        decimal sivi = 0;
        foreach (var k in kalemler)
        {
            var m = Bul(app, "malzeme", k["malzeme_id"]);
            var verim = m?.Ondalik("metal_verimi_yuzde") ?? 100;
            // A missing, zero or negative yield is treated as 100%. For 500 kg at 92%, liquid is
            // 460 kg.
            sivi += k.Ondalik("gercek_kg") * (verim > 0 ? verim : 100) / 100;
        }
        return sivi;
    }

    public static int AstarSayaci(Uygulama app, CY.Veri.Kayit firin)
    {
        // Cancelled batches do not use up lining life. When a relining date is set, only batches
        // on or after that date count, compared as text.
        CY.Veri.Kosul k = new CY.Veri.Kosul { ["firin_id"] = firin.Id, ["durum !="] = "iptal" };
        if (!CY.Veri.Cevir.Bos(firin["astar_tarihi"]))
            k["tarih >="] = firin.Metin("astar_tarihi");
        return app.Say("ergitme_parti", k);
    }

    public static CY.Veri.Kayit PartiOnce(CY.Veri.Kayit p, CY.Veri.Kayit eski, Uygulama app, List<CY.Veri.Kayit> kalemler)
    {
        var firin = Bul(app, "ekipman_takip", p["firin_id"]);
        if (firin != null && firin.Metin("tur") != "firin")
            throw new CY.Veri.Hata("Seçilen ekipman bir fırın değil; ergitme partisi için fırın seçin.");
        // Parti numarası yenilemelerde değişmez; boşsa yeniden üretilir.
        var tarih = CY.Veri.Cevir.Bos(p["tarih"]) ? CY.Veri.Tr.Bugun() : p.Metin("tarih");
        if (eski != null)
        {
            // On update, an existing batch number is kept, and the analysis status is carried over
            // from the stored row, never from the form.
            p["parti_no"] = !string.IsNullOrEmpty(eski.MetinVeyaNull("parti_no")) ? eski.Metin("parti_no") : PartiNo(app, firin, tarih);
            // Analiz durumu analiz kayıtlarından izlenir; formdan gelen değer alınmaz.
            p["analiz_durumu"] = eski.MetinVeyaNull("analiz_durumu") ?? "bekliyor";
        }
        else
        {
            p["parti_no"] = PartiNo(app, firin, tarih);
            p["analiz_durumu"] = "bekliyor";
        }
        // Sayaç: son değer ilk değerden küçükse hata.
        var ilk = Sayi(p["kwh_sayac_ilk"]);
        var son = Sayi(p["kwh_sayac_son"]);
        if (ilk.HasValue && son.HasValue && son < ilk)
            throw new CY.Veri.Hata("kWh sayacının son değeri ilk değerden küçük olamaz.");
        // Puant kWh ve maliyet enerji üzerinden, süre dilimlerine göre tekrar hesaplanır.
        var bas = p["baslangic_saati"];
        var bit = p["bitis_saati"];
        // Only start and end are checked here; TarifeDagit then recomputes peak kWh and cost from
        // enerji_kwh on every save.
        if (!CY.Veri.Cevir.Bos(bas) && !CY.Veri.Cevir.Bos(bit) && CY.Veri.Cevir.Tarih(bit) < CY.Veri.Cevir.Tarih(bas))
            throw new CY.Veri.Hata("Ergitme bitiş saati başlangıç saatinden önce olamaz.");
        var enerji = CY.Veri.Cevir.Double(p["enerji_kwh"]);
        var dagilim = TarifeDagit(app, bas, bit, enerji);
        p["puant_kwh"] = Yuvarla(dagilim.Puant, 1);
        p["enerji_maliyeti"] = Yuvarla((decimal)dagilim.Maliyet, 2);
        // The emission factor falls back to 0.44 kg/kWh when no setting exists, so 1000 kWh gives
        // 440 kg.
        p["karbon_kg"] = Yuvarla((decimal)enerji * app.SektorAyarOndalik("emisyon_faktoru", 0.44m), 1);
        // The callers may pass null lines; on update they are loaded from the stored batch, and
        // for a new batch an empty list means the estimated liquid is 0.
        kalemler ??= eski != null ? app.Kalemler("ergitme_parti", eski.Id) : new List<CY.Veri.Kayit>();
        var durum = p.MetinVeyaNull("durum") ?? "planlandi";
        var sarj = p.Ondalik("sarj_toplam_kg");
        if (durum == "kapandi")
        {
            if (sarj <= 0)
                throw new CY.Veri.Hata("Gerçek şarj miktarları girilmeden parti kapatılamaz.");
            // On closing, an empty liquid weight is filled from the yield-based estimate of the
            // actual charge.
            if (p.Ondalik("sivi_metal_kg") <= 0)
                p["sivi_metal_kg"] = Yuvarla(TahminiSivi(app, kalemler), 1);
            if (CY.Veri.Cevir.Bos(p["bitis_saati"]))
                p["bitis_saati"] = CY.Veri.Tr.Simdi();
        }
        if ((durum == "ergitiliyor" || durum == "dokumde" || durum == "kapandi") && CY.Veri.Cevir.Bos(p["baslangic_saati"]))
            p["baslangic_saati"] = CY.Veri.Tr.Simdi();
        if (sarj > 0 && p.Ondalik("sivi_metal_kg") > sarj)
            throw new CY.Veri.Hata("Sıvı metal miktarı şarj toplamından büyük olamaz.");
        if (eski != null)
        {
            var dokulen = app.Db.DegerOndalik("SELECT COALESCE(SUM(`kullanilan_sivi_kg`),0) FROM `dokum_kayit` WHERE `ergitme_parti_id` = ?", eski.Id);
            if (durum == "iptal" && dokulen > 0)
                throw new CY.Veri.Hata("Döküm kaydı olan parti iptal edilemez.");
            // A 2% margin lets the liquid weight sit slightly below what was poured. With 1000 kg
            // liquid, up to 1020 kg poured is accepted.
            if (p.Ondalik("sivi_metal_kg") > 0 && dokulen > p.Ondalik("sivi_metal_kg") * 1.02m)
                throw new CY.Veri.Hata("Bu partiden " + CY.Veri.Tr.SayiBicim(dokulen, 0) + " kg döküm yapılmış; sıvı metal bundan az girilemez.");
            p["dokulen_sivi_kg"] = Yuvarla(dokulen, 1);
            var sivi = p.Ondalik("sivi_metal_kg");
            // Ladle remainder exists only on closed batches, and only when liquid exceeds what was
            // poured; otherwise it is 0. PartiDokumYenile applies the same rule.
            p["pota_artigi_kg"] = durum == "kapandi" && sivi > dokulen ? Yuvarla(sivi - dokulen, 1) : 0m;
        }
        else
        {
            p["dokulen_sivi_kg"] = 0;
            p["pota_artigi_kg"] = 0;
        }
        return p;
    }

    public static void PartiSonra(CY.Veri.Kayit p, CY.Veri.Kayit eski, Uygulama app)
    {
        // Stock movements are rebuilt before the Ic check, so they are posted even when the
        // notifications below are skipped.
        PartiHareketleri(app, p);
        if (Ic)
            return;
        var firin = Bul(app, "ekipman_takip", p["firin_id"]);
        // Puant diliminde başlayan ergitme maliyet açısından kötü.
        if ((eski == null || CY.Veri.Cevir.Bos(eski["baslangic_saati"])) && !CY.Veri.Cevir.Bos(p["baslangic_saati"])
            && CY.Veri.Cevir.Tarih(p["baslangic_saati"]) is { } bs && Dilim(app, bs.Hour) == "puant")
            app.Bildir("uyari", p.Metin("parti_no") + ": ergitme puant diliminde başladı; enerji birim fiyatı en yüksek dilimde.");
        if (eski == null && firin != null)
        {
            // Yeni parti: astar ömrü ve kapasite kontrolü.
            var limit = firin.Tam("astar_parti_limiti");
            var sayac = AstarSayaci(app, firin);
            // A full lining wins over the 90% warning, so only one of the two messages is shown.
            if (limit > 0 && sayac >= limit)
                app.Bildir("uyari", firin.Metin("ad") + " astarı " + sayac + " / " + limit + " partiye ulaştı; astar değişimi gerekiyor.");
            else if (limit > 0 && sayac >= limit * 0.9m)
                app.Bildir("uyari", firin.Metin("ad") + " astarı limite yaklaştı (" + sayac + " / " + limit + ").");
            var kapasite = firin.Ondalik("kapasite_kg");
            // Capacity is checked against the larger of planned and actual charge.
            var toplam = Math.Max(p.Ondalik("planlanan_toplam_kg"), p.Ondalik("sarj_toplam_kg"));
            if (kapasite > 0 && toplam > kapasite)
                app.Bildir("uyari", "Şarj (" + Kg(toplam, 0) + ") fırın kapasitesini (" + Kg(kapasite, 0) + ") aşıyor; partiyi bölün.");
        }
    }

    public static void PartiHareketleri(Uygulama app, CY.Veri.Kayit p)
    {
        var partiId = p.Id;
        // Old movements for this batch are always removed first, so repeated calls never
        // double-post; a batch that is not closed ends with no movements at all.
        HareketSil(app, "ergitme_parti", partiId);
        if (p.Metin("durum") != "kapandi")
            return;
        var tarih = Gun(CY.Veri.Cevir.Bos(p["bitis_saati"]) ? p["tarih"] : p["bitis_saati"]);
        CY.Veri.Kayit Ortak() => new CY.Veri.Kayit
        {
            ["tarih"] = tarih,
            ["kaynak_turu"] = "ergitme_parti",
            ["kaynak_id"] = partiId,
            ["kaynak_no"] = p.Metin("parti_no")
        };
        // Tüketim planlanan değil, gerçek şarj miktarından düşülür.
        foreach (var k in app.Kalemler("ergitme_parti", partiId))
        {
            var h = Ortak();
            h["malzeme_id"] = k["malzeme_id"];
            h["hareket_turu"] = "cikis_sarj";
            h["miktar_kg"] = k["gercek_kg"];
            // Consigned material, which has an owner account, is posted at zero cost and carries
            // its owner; own stock carries the line's unit cost.
            h["birim_maliyet"] = CY.Veri.Cevir.Bos(k["sahip_cari_id"]) ? k["birim_maliyet"] : 0;
            h["sahip_cari_id"] = CY.Veri.Cevir.Bos(k["sahip_cari_id"]) ? null : k["sahip_cari_id"];
            h["aciklama"] = "Şarj tüketimi";
            HareketYaz(app, h);
        }
        // Pota artığı alaşımın "dönüş" malzemesine iade edilir.
        var alasim = Bul(app, "alasim", p["alasim_id"]);
        // The return is posted only when the alloy names a return material; otherwise the
        // remainder is not posted to stock.
        if (p.Ondalik("pota_artigi_kg") > 0 && alasim != null && !CY.Veri.Cevir.Bos(alasim["donus_malzeme_id"]))
        {
            var h = Ortak();
            h["malzeme_id"] = alasim["donus_malzeme_id"];
            h["hareket_turu"] = "giris_donus";
            h["miktar_kg"] = p["pota_artigi_kg"];
            h["birim_maliyet"] = p["sivi_maliyet_kg"];
            h["aciklama"] = "Pota artığı dönüşü";
            HareketYaz(app, h);
        }
        // Slag is posted only when a waste material for "atik_curuf" is found, and always at zero
        // cost.
        if (p.Ondalik("curuf_kg") > 0 && AtikMalzeme(app, "atik_curuf") is { } curuf)
        {
            var h = Ortak();
            h["malzeme_id"] = curuf.Id;
            h["hareket_turu"] = "giris_atik";
            h["miktar_kg"] = p["curuf_kg"];
            h["birim_maliyet"] = 0;
            h["aciklama"] = "Ergitme cürufu";
            HareketYaz(app, h);
        }
    }

    /// <summary>Döküm kaydı eklenince/değişince/silinince çağrılır; kapanmış parti stok hareketi de düzeltilir.</summary>
    public static void PartiDokumYenile(Uygulama app, long partiId)
    {
        var p = Bul(app, "ergitme_parti", partiId);
        if (p == null)
            return;
        var dokulen = Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`kullanilan_sivi_kg`),0) FROM `dokum_kayit` WHERE `ergitme_parti_id` = ?", partiId), 1);
        var artik = p.Metin("durum") == "kapandi" && p.Ondalik("sivi_metal_kg") > dokulen ? Yuvarla(p.Ondalik("sivi_metal_kg") - dokulen, 1) : 0m;
        var degisim = new CY.Veri.Kayit { ["dokulen_sivi_kg"] = dokulen, ["pota_artigi_kg"] = artik };
        // The first pour moves a melting batch to "dokumde" automatically.
        if (p.Metin("durum") == "ergitiliyor" && dokulen > 0)
            degisim["durum"] = "dokumde";
        app.Db.Guncelle("ergitme_parti", degisim, partiId);
        if (p.Metin("durum") == "kapandi")
            PartiHareketleri(app, app.Bul("ergitme_parti", partiId));
    }

    public static void PartiSilOnce(CY.Veri.Kayit p, Uygulama app)
    {
        // The pour check comes before the closed check, so a closed batch with pours gets the
        // message about pours.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `dokum_kayit` WHERE `ergitme_parti_id` = ?", p.Id) > 0)
            throw new CY.Veri.Hata("Döküm kaydı olan parti silinemez; gerekirse iptal edin.");
        if (p.Metin("durum") == "kapandi")
            throw new CY.Veri.Hata("Kapanmış parti silinemez; stok hareketleri yazılmıştır.");
        // Partinin analiz kayıtları da silinir.
        app.Db.Sorgu("DELETE FROM `spektro_analiz` WHERE `ergitme_parti_id` = ?", p.Id);
    }

    // ---- döküm kaydı (lot) --------------------------------------------------
    /// <summary>Parti numarasıyla: T5-260711-01/L1, T5-260711-01/L2 ...</summary>
    static string LotNo(Uygulama app, CY.Veri.Kayit parti)
    {
        var onEk = (parti?.MetinVeyaNull("parti_no") ?? "LOT") + "/L";
        // As in PartiNo, the count is only a starting guess; the loop steps forward to a number
        // not yet taken, which covers gaps left by deleted lots.
        long i = app.Db.DegerTam("SELECT COUNT(*) FROM `dokum_kayit` WHERE `lot_no` LIKE ?", onEk + "%");
        string no;
        do
        {
            i++;
            no = onEk + i.ToString(Inv);
        } while (app.Db.DegerTam("SELECT COUNT(*) FROM `dokum_kayit` WHERE `lot_no` = ?", no) > 0);
        return no;
    }

    /// <summary>Döküm kaydı başı: lot no, dökülen parça, birim ağırlık ve kullanılan sıvı metal; partide kalan sıvı ve analiz sapma onayı denetlenir.</summary>
    public static CY.Veri.Kayit DokumOnce(CY.Veri.Kayit d, CY.Veri.Kayit eski, Uygulama app)
    {
        var isEmri = Bul(app, "is_emri", d["is_emri_id"]);
        // A lot given only its work order takes the part from it.
        if (isEmri != null && CY.Veri.Cevir.Bos(d["parca_id"]))
            d["parca_id"] = isEmri["parca_id"];
        var parti = Bul(app, "ergitme_parti", d["ergitme_parti_id"]);
        var parca = Bul(app, "parca", d["parca_id"]);
        // Pour figures and pour checks run on a new lot, or when the batch, part or mould count
        // changes; an inspection or cleaning save of an old lot leaves them as poured.
        var dokumDegisti = eski == null || eski.Tam("ergitme_parti_id") != d.Tam("ergitme_parti_id")
            || eski.Tam("parca_id") != d.Tam("parca_id") || eski.Tam("kalip_adedi") != d.Tam("kalip_adedi");
        if (dokumDegisti && parti != null)
        {
            if (parti.Metin("durum") == "iptal")
                throw new CY.Veri.Hata(parti.Metin("parti_no") + " partisi iptal edilmiş; döküm kaydı girilemez.");
            // Son analiz aralık dışındaysa döküm yalnız sapma onayıyla yapılır.
            if (parti.Metin("analiz_durumu") is "uygun_degil" or "duzeltmede" && !d.Bool("sapma_onay"))
                throw new CY.Veri.Hata(parti.Metin("parti_no") + " partisinin son analizi alaşım aralığı dışında; döküm için sapma onayı gerekir.");
        }
        if (dokumDegisti && parca != null)
        {
            var kalip = d.Tam("kalip_adedi");
            // At least one cavity is assumed, as in TeklifKalemHesapla. Example: 30 moulds of 4
            // cavities at 33 kg give 120 parts and 990 kg of liquid.
            d["dokulen_parca"] = kalip * Math.Max(1L, parca.Tam("goz_sayisi"));
            d["birim_kg"] = parca["net_agirlik_kg"];
            d["kullanilan_sivi_kg"] = Yuvarla(kalip * parca.Ondalik("kalip_dokum_agirligi_kg"), 1);
        }
        if (dokumDegisti && parti != null)
        {
            var diger = app.Db.DegerOndalik("SELECT COALESCE(SUM(`kullanilan_sivi_kg`),0) FROM `dokum_kayit` WHERE `ergitme_parti_id` = ? AND `id` != ?", parti.Id, eski?.Id ?? 0);
            var sivi = (decimal)PartiSiviKg(app, parti);
            // The same 2% margin as PartiOnce: 1000 kg of liquid with 900 kg already poured
            // takes up to 120 kg more. An unknown liquid weight (0) skips the check.
            if (sivi > 0 && diger + d.Ondalik("kullanilan_sivi_kg") > sivi * 1.02m)
                throw new CY.Veri.Hata(parti.Metin("parti_no") + " partisinde kalan sıvı metal " + CY.Veri.Tr.SayiBicim(Math.Max(0m, sivi - diger), 0) + " kg; "
                    + CY.Veri.Tr.SayiBicim(d.Ondalik("kullanilan_sivi_kg"), 0) + " kg döküm yapılamaz.");
        }
        // Lot numarası bir kez verilir; güncellemede korunur.
        if (CY.Veri.Cevir.Bos(d["lot_no"]))
            d["lot_no"] = LotNo(app, parti);
        return d;
    }

    /// <summary>Döküm kaydı sonu: kontrol sonuçları (hata kalemleri yazıldıktan sonra), dönüş stoğu, sapma onayı, parti, iş emri, parça ve sipariş.</summary>
    public static void DokumSonra(CY.Veri.Kayit d, CY.Veri.Kayit eski, Uygulama app)
    {
        var lotId = d.Id;
        // The defect lines are on disk only now, so scrap and everything derived from it are
        // worked out here rather than in DokumOnce.
        var hurda = app.Db.DegerTam("SELECT COALESCE(SUM(`adet`),0) FROM `dokum_kayit_kalem` WHERE `dokum_kayit_id` = ?", lotId);
        var kontrol = d.Tam("kontrol_edilen_adet");
        var sivi = d.Ondalik("kullanilan_sivi_kg");
        var birim = d.Ondalik("birim_kg");
        var sonuc = new CY.Veri.Kayit { ["hurda_adet"] = hurda, ["saglam_adet"] = 0L, ["ic_fire_yuzde"] = null, ["dokum_randimani_yuzde"] = null, ["donus_kg"] = 0m };
        if (kontrol > 0)
        {
            // Sound is floored at zero, as the inspection screen shows it. Example: 120 inspected
            // with 6 scrap gives 114 sound and 5% internal scrap; 114 × 6.2 kg over 990 kg poured
            // is a 71.4% casting yield.
            var saglam = Math.Max(0L, kontrol - hurda);
            sonuc["saglam_adet"] = saglam;
            sonuc["ic_fire_yuzde"] = Yuvarla(hurda * 100m / kontrol, 2);
            sonuc["dokum_randimani_yuzde"] = sivi > 0 ? Yuvarla(saglam * birim / sivi * 100m, 2) : null;
            // Runners, risers and scrapped parts go back to the melt: the poured liquid less the
            // parts not scrapped (990 − 114 × 6.2 = 283.2 kg in the example).
            sonuc["donus_kg"] = Yuvarla(Math.Max(0m, sivi - Math.Max(0L, d.Tam("dokulen_parca") - hurda) * birim), 1);
        }
        app.Db.Guncelle("dokum_kayit", sonuc, lotId);
        LotSevkYenile(app, lotId);

        // Dönüş stoğu: eski hareket silinir, kontrol edilmiş lotun dönüşü alaşımın dönüş malzemesine yazılır.
        HareketSil(app, "dokum_kayit", lotId);
        var parti = Bul(app, "ergitme_parti", d["ergitme_parti_id"]);
        var alasim = parti == null ? null : Bul(app, "alasim", parti["alasim_id"]);
        if (CY.Veri.Cevir.Ondalik(sonuc["donus_kg"]) > 0 && alasim != null && !CY.Veri.Cevir.Bos(alasim["donus_malzeme_id"]))
        {
            HareketYaz(app, new CY.Veri.Kayit
            {
                ["tarih"] = Gun(CY.Veri.Cevir.Bos(d["kontrol_tarihi"]) ? d["tarih"] : d["kontrol_tarihi"]),
                ["malzeme_id"] = alasim["donus_malzeme_id"],
                ["hareket_turu"] = "giris_donus",
                ["miktar_kg"] = sonuc["donus_kg"],
                ["birim_maliyet"] = parti["sivi_maliyet_kg"],
                ["kaynak_turu"] = "dokum_kayit",
                ["kaynak_id"] = lotId,
                ["kaynak_no"] = d.Metin("lot_no"),
                ["aciklama"] = "Döküm dönüşü (yolluk, besleyici, hurda parça)"
            });
        }

        // An approved pour from a batch whose analysis is out of range records the deviation on
        // the batch, which PartiAnalizYenile then keeps.
        if (parti != null && d.Bool("sapma_onay") && parti.Metin("analiz_durumu") is "uygun_degil" or "duzeltmede")
            app.Db.Guncelle("ergitme_parti", new CY.Veri.Kayit { ["analiz_durumu"] = "onayli_sapma" }, parti.Id);
        PartiDokumYenile(app, d.Tam("ergitme_parti_id"));
        if (eski != null && eski.Tam("ergitme_parti_id") != d.Tam("ergitme_parti_id"))
            PartiDokumYenile(app, eski.Tam("ergitme_parti_id"));
        DokumBagliYenile(app, d, eski);
    }

    public static void DokumSilOnce(CY.Veri.Kayit d, Uygulama app)
    {
        // Any shipment line pointing at the lot blocks, cancelled ones and returns included, so no
        // shipment is left without its lot.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `sevkiyat_kalem` WHERE `dokum_kayit_id` = ?", d.Id) > 0)
            throw new CY.Veri.Hata(d.Metin("lot_no") + " lotundan sevkiyat yapılmış; lot silinemez.");
        // Lotun dönüş stok hareketi de silinir.
        HareketSil(app, "dokum_kayit", d.Id);
    }

    /// <summary>Döküm kaydı silme sonu: lot artık yok; parti, iş emri, parça ve sipariş yeniden hesaplanır.</summary>
    public static void DokumSilSonra(CY.Veri.Kayit d, Uygulama app)
    {
        PartiDokumYenile(app, d.Tam("ergitme_parti_id"));
        DokumBagliYenile(app, d, null);
    }

    /// <summary>Lotun iş emri, parça ve siparişi; kayıt başka iş emrine/parçaya taşındıysa eskileri de.</summary>
    static void DokumBagliYenile(Uygulama app, CY.Veri.Kayit d, CY.Veri.Kayit eski)
    {
        foreach (var ieId in new[] { d.Tam("is_emri_id"), eski?.Tam("is_emri_id") ?? 0 }.Where(x => x > 0).Distinct())
            IsEmriDokumYenile(app, ieId);
        foreach (var parcaId in new[] { d.Tam("parca_id"), eski?.Tam("parca_id") ?? 0 }.Where(x => x > 0).Distinct())
        {
            var p = Bul(app, "parca", parcaId);
            if (p == null)
                continue;
            // Model sayacı: devir kalıp + bu parçanın tüm dökümleri; son kullanım en son döküm günü.
            var kalip = app.Db.DegerTam("SELECT COALESCE(SUM(`kalip_adedi`),0) FROM `dokum_kayit` WHERE `parca_id` = ?", parcaId);
            var degisim = new CY.Veri.Kayit { ["toplam_kalip"] = p.Tam("devir_kalip") + kalip };
            var son = app.Db.DegerMetin("SELECT MAX(`tarih`) FROM `dokum_kayit` WHERE `parca_id` = ?", parcaId);
            // The last-use date only moves forward, so deleting a lot never clears a date entered
            // by hand.
            if (son != null && string.CompareOrdinal(Gun(son), p.Metin("son_kullanim_tarihi")) > 0)
                degisim["son_kullanim_tarihi"] = Gun(son);
            app.Db.Guncelle("parca", degisim, parcaId);
        }
    }

    /// <summary>İş emrinin dökülen kalıbı ve durumu lotlarından: kısmen dökülen kalıplamada, tamamı dökülen döküldü, kontrolü başlayan kontrolde, tüm lotları kontrol edilen tamamlandı.</summary>
    static void IsEmriDokumYenile(Uygulama app, long isEmriId)
    {
        var ie = Bul(app, "is_emri", isEmriId);
        if (ie == null)
            return;
        var lotOzeti = app.Db.Satir("SELECT COALESCE(SUM(`kalip_adedi`),0) AS `kalip`, COUNT(*) AS `n`, COALESCE(SUM(CASE WHEN `kontrol_edilen_adet` > 0 THEN 1 ELSE 0 END),0) AS `kontrol` FROM `dokum_kayit` WHERE `is_emri_id` = ?", isEmriId);
        var dokulen = lotOzeti.Tam("kalip");
        var durum = ie.Metin("durum");
        // A cancelled work order stays cancelled. Example: 316 moulds required, 200 poured is
        // "kaliplamada"; 316 poured with 3 of 8 lots inspected is "kontrolde". When every lot is
        // gone a poured state falls back to "kaliplamada".
        if (durum != "iptal")
        {
            if (dokulen > 0 && dokulen >= ie.Tam("gerekli_kalip"))
                durum = lotOzeti.Tam("kontrol") == lotOzeti.Tam("n") ? "tamamlandi" : lotOzeti.Tam("kontrol") > 0 ? "kontrolde" : "dokuldu";
            else if (dokulen > 0 || durum is "dokuldu" or "kontrolde" or "tamamlandi")
                durum = "kaliplamada";
        }
        app.Db.Guncelle("is_emri", new CY.Veri.Kayit { ["dokulen_kalip"] = dokulen, ["durum"] = durum }, isEmriId);
        // Sound parts and the order status follow the lots.
        if (ie.Tam("siparis_id") > 0)
            SiparisYenile(app, ie.Tam("siparis_id"));
    }

    /// <summary>Kontrol bekleyen (döküldü / temizlemede) lot, döküm zamanından bu yana sektör ayarı kontrol_saat (24) saati geçtiyse.</summary>
    public static bool KontrolGecikti(CY.Veri.Kayit d, Uygulama app)
    {
        if (d.Metin("durum") is not ("dokuldu" or "temizlemede"))
            return false;
        // An unreadable pour time is never late.
        var tarih = CY.Veri.Cevir.Tarih(d["tarih"]);
        return tarih != null && (CY.Veri.Saat.Simdi - tarih.Value).TotalHours > (double)app.SektorAyarOndalik("kontrol_saat", 24m);
    }

    /// <summary>Lotun iç firesi parçanın hedef fire yüzdesini aşıyor mu (LotZinciri'ndeki karşılaştırmanın aynısı).</summary>
    public static bool FireAsimi(Uygulama app, CY.Veri.Kayit d)
    {
        var parca = Bul(app, "parca", d["parca_id"]);
        return parca != null && d.Ondalik("ic_fire_yuzde") > parca.Ondalik("hedef_fire_yuzde");
    }

    // ---- element analizi ----------------------------------------------------
    public static AnalizDegerlendirmesi AnalizDegerlendir(Uygulama app, CY.Veri.Kayit a)
    {
        var d = new AnalizDegerlendirmesi();
        var alasim = Bul(app, "alasim", a["alasim_id"]);
        if (alasim == null)
            return d;
        var tanim = AlasimTanim(app, alasim.Id);
        var degerlendirilen = 0;
        foreach (var (element, limit) in tanim)
        {
            // Elements with no measured value are skipped and do not count toward the verdict.
            if (Sayi(a[element]) is not { } olcum)
                continue;
            degerlendirilen++;
            var min = Sayi(limit["min_yuzde"]);
            var max = Sayi(limit["max_yuzde"]);
            // A tolerance of 1e-9 keeps a value typed exactly at the limit from being flagged by
            // float noise.
            if (min != null && olcum < min - 1e-9)
                d.Sapan.Add(Sembol[element] + " " + Yuzde(olcum, 3) + " < " + Yuzde(min, 3));
            else if (max != null && olcum > max + 1e-9)
                d.Sapan.Add(Sembol[element] + " " + Yuzde(olcum, 3) + " > " + Yuzde(max, 3));
        }
        // Gri/sfero dökmede CE = C + (Si+P)/3 hesaplanır; alaşımın CE sınırlarıyla karşılaştırılır.
        var grup = alasim.Metin("metal_grubu");
        if (grup == "gri" || grup == "sfero")
        {
            var karbon = Sayi(a["c"]);
            if (karbon != null)
            {
                // Missing Si or P count as zero. For C 3.4, Si 2.1 and P 0.06, CE is 4.12.
                var ce = a.Ondalik("c") + (a.Ondalik("si") + a.Ondalik("p")) / 3m;
                d.Ce = Yuvarla(ce, 3);
                var cmin = Sayi(alasim["ce_min"]);
                var cmax = Sayi(alasim["ce_max"]);
                // CE deviations are only warnings and never make the result "uygun_degil".
                if (cmin != null && ce < alasim.Ondalik("ce_min"))
                    d.Uyari.Add("CE " + Yuzde(ce, 2) + " < " + Yuzde(alasim["ce_min"], 2));
                else if (cmax != null && ce > alasim.Ondalik("ce_max"))
                    d.Uyari.Add("CE " + Yuzde(ce, 2) + " > " + Yuzde(alasim["ce_max"], 2));
            }
        }
        // Mekanik test değerleri alaşımın alt/üst sınırlarıyla karşılaştırılır.
        foreach (var (olcumAd, minAd, maxAd, ad, birim) in new (string, string, string, string, string)[]
                 { ("cekme_mpa", "cekme_min_mpa", null, "Çekme", "MPa"), ("akma_mpa", "akma_min_mpa", null, "Akma", "MPa"), ("uzama_yuzde", "uzama_min_yuzde", null, "Uzama", "%"), ("sertlik_hb", "sertlik_min_hb", "sertlik_max_hb", "Sertlik", "HB") })
        {
            if (Sayi(a[olcumAd]) is not { } olcum)
                continue;
            degerlendirilen++;
            var min = Sayi(alasim[minAd]);
            var max = maxAd == null ? null : Sayi(alasim[maxAd]);
            if (min != null && olcum < min)
                d.Sapan.Add(ad + " " + Yuzde(olcum, 1) + " < " + Yuzde(min, 1) + " " + birim);
            else if (max != null && olcum > max)
                d.Sapan.Add(ad + " " + Yuzde(olcum, 1) + " > " + Yuzde(max, 1) + " " + birim);
        }
        // If nothing was measured, Sonuc stays at its default, so an empty analysis is never
        // marked compliant.
        if (degerlendirilen > 0)
            d.Sonuc = d.Sapan.Count > 0 ? "uygun_degil" : "uygun";
        return d;
    }

    /// <summary>Alaşım element kaleminin hedefi: girilmişse hedef, yoksa min–maks ortası; ikisi de yoksa null.</summary>
    public static double? Hedef(CY.Veri.Kayit alasimKalem)
    {
        if (Sayi(alasimKalem["hedef_yuzde"]) is { } hedef)
            return hedef;
        var min = Sayi(alasimKalem["min_yuzde"]);
        var max = Sayi(alasimKalem["max_yuzde"]);
        // Only a line with both limits has a midpoint; a line with one limit or none has no
        // target. For min 3.1 and max 3.5 it is 3.3.
        return min != null && max != null ? (min + max) / 2 : null;
    }

    /// <summary>Değer element kaleminin min/maks aralığı dışında mı; AnalizDegerlendir ile aynı 1e-9 payıyla.</summary>
    public static bool AralikDisi(double deger, CY.Veri.Kayit alasimKalem)
    {
        var min = Sayi(alasimKalem["min_yuzde"]);
        var max = Sayi(alasimKalem["max_yuzde"]);
        // An empty limit never fails, so a line with no limits is never out of range.
        return (min != null && deger < min - 1e-9) || (max != null && deger > max + 1e-9);
    }

    /// <summary>Analiz kaydından (insert/update) sonuc, ce ve sapan_elementler türetir.</summary>
    public static CY.Veri.Kayit AnalizOnce(CY.Veri.Kayit a, CY.Veri.Kayit eski, Uygulama app)
    {
        var parti = Bul(app, "ergitme_parti", a["ergitme_parti_id"]);
        if (parti != null)
        {
            if (parti.Metin("durum") == "iptal")
                throw new CY.Veri.Hata(parti.Metin("parti_no") + " partisi iptal edilmiş; analiz girilemez.");
            // The alloy always follows the batch, overriding whatever the form sends.
            a["alasim_id"] = parti["alasim_id"];
        }
        var degerlendirme = AnalizDegerlendir(app, a);
        a["ce"] = degerlendirme.Ce;
        a["sonuc"] = degerlendirme.Sonuc;
        var sapmalar = degerlendirme.Sapan.Concat(degerlendirme.Uyari.Select(u => u + " (uyarı)")).ToList();
        // Text is cut to 250 characters with Kisalt.
        a["sapan_elementler"] = sapmalar.Count > 0 ? CY.Veri.Tr.Kisalt(string.Join("; ", sapmalar), 250) : null;
        // Numune no girilmemişse parti numarasından sırayla üretilir.
        if (eski == null && Metin(a["numune_no"]).Length == 0 && parti != null)
        {
            // The sample count includes mechanical-test rows, so a number can repeat after rows
            // are deleted.
            var sayac = app.Say("spektro_analiz", new CY.Veri.Kosul { ["ergitme_parti_id"] = parti.Id });
            a["numune_no"] = parti.Metin("parti_no") + "/N" + (sayac + 1).ToString(Inv);
        }
        return a;
    }

    /// <summary>Partinin analiz durumunu en son sonuçlu analizden günceller.</summary>
    public static void PartiAnalizYenile(Uygulama app, long partiId)
    {
        var parti = Bul(app, "ergitme_parti", partiId);
        if (parti == null)
            return;
        // Mekanik test kayıtları analiz durumunu etkilemez.
        var son = app.Db.Satir("SELECT `sonuc` FROM `spektro_analiz` WHERE `ergitme_parti_id` = ? AND COALESCE(`numune_turu`, '') != 'mekanik_test' AND `sonuc` IS NOT NULL ORDER BY `saat` DESC, `id` DESC LIMIT 1", partiId);
        // Order matters here: a compliant latest result always wins, an approved deviation is
        // kept, and a batch still in "planlandi" or "ergitiliyor" is shown as "duzeltmede" rather
        // than failed.
        var durum = son == null
            ? "bekliyor"
            : son.Metin("sonuc") == "uygun"
                ? "uygun"
                : parti.Metin("analiz_durumu") == "onayli_sapma"
                    ? "onayli_sapma"
                    : parti.Metin("durum") is "planlandi" or "ergitiliyor" ? "duzeltmede" : "uygun_degil";
        app.Db.Guncelle("ergitme_parti", new CY.Veri.Kayit { ["analiz_durumu"] = durum }, partiId);
    }

    /// <summary>Partinin en son analizi; yalnızca-uygun isteniyorsa sapmalı numune alınmaz.</summary>
    public static CY.Veri.Kayit SonAnaliz(Uygulama app, long partiId, bool yalnizUygun = false)
    {
        var sql = "SELECT `id` FROM `spektro_analiz` WHERE `ergitme_parti_id` = ? AND COALESCE(`numune_turu`, '') != 'mekanik_test'" + (yalnizUygun ? " AND `sonuc` = 'uygun'" : string.Empty) + " ORDER BY `saat` DESC, `id` DESC LIMIT 1";
        var id = app.Db.DegerTam(sql, partiId);
        return id <= 0 ? null : app.Bul("spektro_analiz", id);
    }

    /// <summary>Partide girilmiş en son mekanik test sonucu (çekme veya sertlik dolu).</summary>
    public static CY.Veri.Kayit MekanikAnaliz(Uygulama app, long partiId)
    {
        const string Sql = "SELECT `id` FROM `spektro_analiz` WHERE `ergitme_parti_id` = ? AND (`cekme_mpa` IS NOT NULL OR `sertlik_hb` IS NOT NULL) ORDER BY `saat` DESC, `id` DESC LIMIT 1";
        var id = app.Db.DegerTam(Sql, partiId);
        return id <= 0 ? null : app.Bul("spektro_analiz", id);
    }

    public static double PartiSiviKg(Uygulama app, CY.Veri.Kayit parti)
    {
        if (parti.Ondalik("sivi_metal_kg") > 0)
            return (double)parti.Ondalik("sivi_metal_kg");
        var kalemler = app.Kalemler("ergitme_parti", parti.Id);
        var sivi = (double)TahminiSivi(app, kalemler);
        if (sivi > 0)
            return sivi;
        // As a last fallback, planned weights stand in for actual ones; this can still be 0.
        return (double)TahminiSivi(app, kalemler.Select(k => new CY.Veri.Kayit
        {
            ["malzeme_id"] = k["malzeme_id"],
            ["gercek_kg"] = k["planlanan_kg"]
        }));
    }

    /// <summary>Analiz uygun değilse parti için düzeltme hesaplar.</summary>
    public static DuzeltmeSonucu AnalizDuzeltmesi(Uygulama app, CY.Veri.Kayit a)
    {
        if (a.Metin("sonuc") != "uygun_degil")
            return null;
        var parti = Bul(app, "ergitme_parti", a["ergitme_parti_id"]);
        var olcumler = AnalizDegerleri(a);
        if (parti == null || olcumler.Count == 0)
            return null;
        var firin = Bul(app, "ekipman_takip", parti["firin_id"]);
        return Duzeltme(app, a.Tam("alasim_id"), olcumler, PartiSiviKg(app, parti), firin != null ? Sayi(firin["kapasite_kg"]) : null);
    }

    public static Dictionary<string, CY.Veri.Kayit> AlasimTanim(Uygulama app, long alasimId)
    {
        var tanim = new Dictionary<string, CY.Veri.Kayit>(StringComparer.Ordinal);
        if (alasimId <= 0)
            return tanim;
        foreach (var satir in app.Kalemler("alasim", alasimId))
        {
            var element = satir.Metin("element");
            // Rows whose element has no symbol entry are dropped, so every key can be used as a
            // Sembol index.
            if (Sembol.ContainsKey(element))
                tanim[element] = satir;
        }
        return tanim;
    }

    public static string KalanElement(Dictionary<string, CY.Veri.Kayit> tanim)
    {
        foreach (var (element, limit) in tanim)
        {
            // The first row marked "kalan_mi" in dictionary order wins.
            if (limit.Bool("kalan_mi"))
                return element;
        }
        return null;
    }

    /// <summary>Analiz kaydının ölçülen elementleri: element kodu → %. Boş (ölçülmemiş) alanlar alınmaz.</summary>
    public static Dictionary<string, double> AnalizDegerleri(CY.Veri.Kayit analiz)
    {
        var degerler = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var (element, _) in Elementler)
        {
            // A typed 0 is a measurement and is kept; only an empty column is skipped.
            if (Sayi(analiz[element]) is { } olcum)
                degerler[element] = olcum;
        }
        return degerler;
    }

    // ---- şarj hesabı ve düzeltme --------------------------------------------
    /// <summary>Eksik, sıfır ya da negatif verim TahminiSivi'deki gibi %100 sayılır; oran (0–1) döner.</summary>
    static double VerimOrani(object yuzde) => Sayi(yuzde) is { } v && v > 0 ? v / 100 : 1;

    /// <summary>Ana şarj oranlarından hedef sıvı metal için şarj: şarj kg = hedef sıvı / ortalama metal verimi.</summary>
    public static SarjSonucu SarjHesapla(Uygulama app, long alasimId, Dictionary<long, double> oranYuzde, double hedefSiviKg)
    {
        var toplamOran = oranYuzde.Values.Sum();
        // The average metal yield is weighted by the ratios. For 60% at 98 and 40% at 95 it is
        // 96.8%, so 280 kg liquid needs 289.3 kg of charge.
        double verimli = 0;
        foreach (var (malzemeId, oran) in oranYuzde)
            verimli += oran * VerimOrani(Bul(app, "malzeme", malzemeId)?["metal_verimi_yuzde"]);
        var ortalamaVerim = toplamOran > 0 ? verimli / toplamOran * 100 : 0;
        var sarjKg = ortalamaVerim > 0 && hedefSiviKg > 0 ? hedefSiviKg / (ortalamaVerim / 100) : 0;
        var kalemler = new Dictionary<long, double>();
        // Lines are shares of the ratio total, so they add up to the charge even before the
        // caller's 100% check; each is rounded to 0.1 kg. Zero ratios give no line.
        if (sarjKg > 0)
        {
            foreach (var (malzemeId, oran) in oranYuzde)
            {
                if (oran > 0)
                    kalemler[malzemeId] = Yuvarla(sarjKg * oran / toplamOran, 1);
            }
        }
        return new SarjSonucu(toplamOran, Yuvarla(ortalamaVerim, 2), Yuvarla(sarjKg, 1), kalemler, TahminiAnaliz(app, alasimId, kalemler));
    }

    /// <summary>Şarjın tahmini analizi: element % = Σ(kg × element % × element verimi) / Σ(kg × metal verimi); kalan element 100 − diğerleri.</summary>
    public static TahminiAnalizSonucu TahminiAnaliz(Uygulama app, long alasimId, Dictionary<long, double> malzemeKg)
    {
        var tanim = AlasimTanim(app, alasimId);
        var kalan = KalanElement(tanim);
        double sarj = 0, sivi = 0, maliyet = 0;
        var kutle = tanim.Keys.ToDictionary(e => e, _ => 0.0, StringComparer.Ordinal);
        foreach (var (malzemeId, kg) in malzemeKg)
        {
            var m = Bul(app, "malzeme", malzemeId);
            if (m == null || kg <= 0)
                continue;
            sarj += kg;
            sivi += kg * VerimOrani(m["metal_verimi_yuzde"]);
            maliyet += kg * (double)m.Ondalik("ortalama_maliyet_kg");
            // The element's own yield (alasim_kalem.verim_yuzde) applies in the numerator, e.g.
            // Mg at 45% in ductile iron.
            foreach (var (element, satir) in tanim)
                kutle[element] += kg * (double)m.Ondalik(element) / 100 * VerimOrani(satir["verim_yuzde"]);
        }
        // Only the alloy's elements are estimated; with no liquid the analysis stays empty.
        var analiz = new Dictionary<string, double>(StringComparer.Ordinal);
        if (sivi > 0)
        {
            var digerleri = kutle.Where(x => x.Key != kalan).Sum(x => x.Value) / sivi * 100;
            foreach (var (element, k) in kutle)
                analiz[element] = Yuvarla(element == kalan ? Math.Max(0, 100 - digerleri) : k / sivi * 100, 4);
        }
        return new TahminiAnalizSonucu(Yuvarla(sarj, 1), Yuvarla(sivi, 1), analiz, Yuvarla(maliyet, 2));
    }

    /// <summary>
    /// Analizi alaşım aralığına getiren öneri: alt sınırın altındaki element alaşım kalemindeki ilave
    /// malzemesiyle hedefe çekilir, üst sınırı aşan element alaşımın seyreltici malzemesiyle (fırın
    /// kapasitesi içinde) seyreltilir. İlavenin diğer elementleri ve seyrelme hesaba katılarak en
    /// fazla 5 tur yinelenir.
    /// </summary>
    public static DuzeltmeSonucu Duzeltme(Uygulama app, long alasimId, IReadOnlyDictionary<string, double> analiz, double siviKg, double? kapasiteKg)
    {
        var sonuc = new DuzeltmeSonucu { SiviKg = siviKg };
        foreach (var (element, deger) in analiz)
            sonuc.Analiz[element] = deger;
        var tanim = AlasimTanim(app, alasimId);
        var kalan = KalanElement(tanim);
        void Uyar(string mesaj)
        {
            if (!sonuc.Uyarilar.Contains(mesaj))
                sonuc.Uyarilar.Add(mesaj);
        }
        // Unmeasured elements do not count.
        bool AralikIcinde() => tanim.All(kv => !sonuc.Analiz.TryGetValue(kv.Key, out var v) || !AralikDisi(v, kv.Value));
        if (tanim.Count == 0)
        {
            Uyar("Alaşım kartında element aralıkları tanımlı değil; düzeltme hesaplanamadı.");
            return sonuc;
        }
        if (siviKg <= 0)
        {
            Uyar("Sıvı metal miktarı bilinmediği için düzeltme miktarı hesaplanamadı.");
            sonuc.Uygun = AralikIcinde();
            return sonuc;
        }
        var alasim = Bul(app, "alasim", alasimId);
        var seyreltici = alasim != null ? Bul(app, "malzeme", alasim["seyreltici_malzeme_id"]) : null;
        // The melt is followed as kg of each measured element plus kg of liquid; the balance
        // element is always 100 − the others.
        var sivi = siviKg;
        var kutle = analiz.Where(x => x.Key != kalan).ToDictionary(x => x.Key, x => x.Value / 100 * siviKg, StringComparer.Ordinal);
        double ElementVerimi(string element) => tanim.TryGetValue(element, out var satir) ? VerimOrani(satir["verim_yuzde"]) : 1;
        void Ekle(CY.Veri.Kayit m, double kg)
        {
            // Every element the material carries is added at its yield, and the liquid grows by
            // the material's metal yield, which dilutes all the others.
            foreach (var element in kutle.Keys.ToList())
                kutle[element] += kg * (double)m.Ondalik(element) / 100 * ElementVerimi(element);
            sivi += kg * VerimOrani(m["metal_verimi_yuzde"]);
            foreach (var (element, k) in kutle)
                sonuc.Analiz[element] = k / sivi * 100;
            if (kalan != null && sonuc.Analiz.ContainsKey(kalan))
                sonuc.Analiz[kalan] = Math.Max(0, 100 - kutle.Values.Sum() / sivi * 100);
        }
        // Suggestions of the same material and type are merged over the rounds; the reason is
        // kept per element from the round that first asked for it.
        var birikim = new List<(CY.Veri.Kayit Malzeme, string Tur, double Kg, Dictionary<string, string> Neden)>();
        double eklenen = 0;
        void Oner(CY.Veri.Kayit m, string tur, double kg, IEnumerable<(string Element, string Metin)> nedenler)
        {
            var i = birikim.FindIndex(o => o.Malzeme.Id == m.Id && o.Tur == tur);
            if (i < 0)
            {
                birikim.Add((m, tur, 0, new Dictionary<string, string>(StringComparer.Ordinal)));
                i = birikim.Count - 1;
            }
            var o = birikim[i];
            foreach (var (element, metin) in nedenler)
                o.Neden.TryAdd(element, metin);
            birikim[i] = (o.Malzeme, o.Tur, o.Kg + kg, o.Neden);
            eklenen += kg;
            Ekle(m, kg);
        }
        for (var tur = 1; tur <= 5 && !AralikIcinde(); tur++)
        {
            var degisti = false;
            // 1) Alt sınırın altındaki elementler ilave malzemesiyle hedefe çekilir.
            foreach (var (element, satir) in tanim)
            {
                if (element == kalan || !sonuc.Analiz.TryGetValue(element, out var deger))
                    continue;
                var min = Sayi(satir["min_yuzde"]);
                if (min == null || deger >= min - 1e-9)
                    continue;
                var max = Sayi(satir["max_yuzde"]);
                // The aim is the target, else the middle of the range, kept inside the limits.
                var hedef = Math.Max(min.Value, Hedef(satir) ?? min.Value);
                if (max != null)
                    hedef = Math.Min(max.Value, hedef);
                var ilave = Bul(app, "malzeme", satir["ilave_malzeme_id"]);
                if (ilave == null)
                {
                    Uyar(Sembol[element] + " alt sınırın altında; alaşım kartında " + Sembol[element] + " için ilave malzemesi tanımlı değil.");
                    continue;
                }
                // (kg_el + x·a) / (sıvı + x·b) = hedef  →  x = (hedef·sıvı − kg_el) / (a − hedef·b),
                // where a is the element reaching the melt per kg added and b the liquid per kg.
                var a = (double)ilave.Ondalik(element) / 100 * ElementVerimi(element);
                var payda = a - hedef / 100 * VerimOrani(ilave["metal_verimi_yuzde"]);
                if (payda <= 0)
                {
                    Uyar(ilave.Metin("ad") + " " + Sembol[element] + " hedefinden zengin değil; " + Sembol[element] + " bu malzemeyle yükseltilemez.");
                    continue;
                }
                // Rounded up to 0.1 kg so the suggestion reaches the target rather than falling
                // just short of it.
                var kg = Math.Ceiling((hedef / 100 * sivi - kutle[element]) / payda * 10) / 10;
                if (kg <= 0)
                    continue;
                Oner(ilave, "duzeltme", kg, new[] { (element, Sembol[element] + " %" + Yuzde(deger, 3) + " < %" + Yuzde(min, 3) + " → hedef %" + Yuzde(hedef, 3)) });
                degisti = true;
            }
            // 2) Üst sınırı aşan elementler seyreltilir; tek seyreltme en çok gerekeni karşılar.
            double gerekli = 0;
            var nedenler = new List<(string Element, string Metin)>();
            foreach (var (element, satir) in tanim)
            {
                if (element == kalan || !sonuc.Analiz.TryGetValue(element, out var deger))
                    continue;
                var max = Sayi(satir["max_yuzde"]);
                if (max == null || deger <= max + 1e-9)
                    continue;
                if (seyreltici == null)
                {
                    Uyar(Sembol[element] + " üst sınırın üzerinde; alaşım kartında seyreltici malzeme tanımlı değil.");
                    continue;
                }
                // Dilution costs furnace room and metal, so it aims only at the upper limit:
                // x = (kg_el − max·sıvı) / (max·b − a).
                var payda = max.Value / 100 * VerimOrani(seyreltici["metal_verimi_yuzde"]) - (double)seyreltici.Ondalik(element) / 100 * ElementVerimi(element);
                if (payda <= 0)
                {
                    Uyar(seyreltici.Metin("ad") + " " + Sembol[element] + " bakımından zengin; seyreltme " + Sembol[element] + " değerini düşürmez.");
                    continue;
                }
                gerekli = Math.Max(gerekli, (kutle[element] - max.Value / 100 * sivi) / payda);
                nedenler.Add((element, Sembol[element] + " %" + Yuzde(deger, 3) + " > %" + Yuzde(max, 3)));
            }
            if (gerekli > 0)
            {
                gerekli = Math.Ceiling(gerekli * 10) / 10;
                // The melt plus everything suggested so far and the diluent must fit the furnace;
                // what does not fit is cut off and the element may stay above its limit.
                var bos = kapasiteKg is { } kapasite ? Math.Floor((kapasite - siviKg - eklenen) * 10) / 10 : double.MaxValue;
                if (gerekli > bos)
                {
                    Uyar("Fırın kapasitesi (" + Kg(kapasiteKg, 0) + ") seyreltmeye yetmiyor; seyreltme kapasiteyle sınırlandı.");
                    gerekli = Math.Max(0, bos);
                }
                if (gerekli > 0)
                {
                    Oner(seyreltici, "seyreltme", gerekli, nedenler);
                    degisti = true;
                }
            }
            if (!degisti)
                break;
            sonuc.Iterasyon = tur;
        }
        sonuc.Uygun = AralikIcinde();
        // SiviKg is the liquid after the suggested additions.
        sonuc.SiviKg = Yuvarla(sivi, 1);
        foreach (var element in sonuc.Analiz.Keys.ToList())
            sonuc.Analiz[element] = Yuvarla(sonuc.Analiz[element], 4);
        foreach (var (m, tur, kg, neden) in birikim)
            sonuc.Oneriler.Add(new DuzeltmeOnerisi(m.Id, m.Metin("ad"), Yuvarla(kg, 1), tur, m.Ondalik("ortalama_maliyet_kg"), string.Join("; ", neden.Values)));
        return sonuc;
    }
}
