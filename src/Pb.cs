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
        var dilim = Pb.TarifeDagit(app, bas, bit, enerji);
        p["puant_kwh"] = Yuvarla(dilim.Puant, 1);
        p["enerji_maliyeti"] = Yuvarla((decimal)dilim.Maliyet, 2);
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
                p["sivi_metal_kg"] = Yuvarla(Pb.TahminiSivi(app, kalemler), 1);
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
        Pb.PartiHareketleri(app, p);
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
            var cs = Sayi(a["c"]);
            if (cs != null)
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
        var satir = degerlendirme.Sapan.Concat(degerlendirme.Uyari.Select(u => u + " (uyarı)")).ToList();
        // Text is cut to 250 characters with Kisalt.
        a["sapan_elementler"] = satir.Count > 0 ? CY.Veri.Tr.Kisalt(string.Join("; ", satir), 250) : null;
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
}
