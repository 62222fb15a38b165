using System.Globalization;
using CY.Veri;
using PotaBasi;
using Xunit;

namespace PotaBasi.Tests;

/// <summary>
/// The business rules of the Pb files through a real Uygulama: batch numbering and save checks,
/// tariff split, scrap purchase tax and approval, shipment lot balance and returns, stock and
/// average cost, index price, quote pricing, the charge calculation and the correction.
/// </summary>
public class IsKurallariTestleri
{
    // ---- record builders -------------------------------------------------------------------

    static long Firin(Uygulama app, string kod = "T-5", decimal kapasite = 1000, string tur = "firin") =>
        app.Kaydet("ekipman_takip", new Kayit { ["kod"] = kod, ["ad"] = "Fırın " + kod, ["tur"] = tur, ["kapasite_kg"] = kapasite, ["aktif"] = 1 });

    static long Malzeme(Uygulama app, string kod, decimal verim = 100, decimal maliyet = 0, string bilesim = "",
        string sinif = "sarj", string tip = "saf_metal", Kayit? ek = null)
    {
        var k = new Kayit { ["kod"] = kod, ["ad"] = kod, ["sinif"] = sinif, ["tip"] = tip, ["metal_verimi_yuzde"] = verim, ["ortalama_maliyet_kg"] = maliyet, ["aktif"] = 1 };
        foreach (var oz in bilesim.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = oz.Split('=');
            k[p[0]] = decimal.Parse(p[1], CultureInfo.InvariantCulture);
        }
        foreach (var a in ek?.Alanlar ?? [])
            k[a] = ek![a];
        return app.Kaydet("malzeme", k);
    }

    static long Alasim(Uygulama app, long? seyreltici, params (string El, double? Min, double? Hedef, double? Max, double Verim, bool Kalan, long? Ilave)[] elementler) =>
        app.Kaydet("alasim", new Kayit { ["kod"] = "AL-" + Guid.NewGuid().ToString("N")[..6], ["metal_grubu"] = "bronz", ["seyreltici_malzeme_id"] = seyreltici, ["aktif"] = 1 },
            null, elementler.Select(e => new Kayit
            {
                ["element"] = e.El, ["min_yuzde"] = e.Min, ["hedef_yuzde"] = e.Hedef, ["max_yuzde"] = e.Max,
                ["verim_yuzde"] = e.Verim, ["kalan_mi"] = e.Kalan ? 1 : 0, ["ilave_malzeme_id"] = e.Ilave,
            }).ToList());

    /// <summary>A tin bronze: Sn 9–11 (target 10, yield 98, added with SNZ), Zn ≤ 0.5 (yield 90), Cu balance, diluted with CU.</summary>
    static (long Alasim, long Don, long Cu, long Snz) Bronz(Uygulama app)
    {
        var don = Malzeme(app, "DON", 97, 300, "cu=90;sn=10");
        var cu = Malzeme(app, "CU", 99, 400, "cu=99.95");
        var snz = Malzeme(app, "SNZ", 99, 1500, "sn=96;zn=3");
        var al = Alasim(app, cu, ("sn", 9, 10, 11, 98, false, snz), ("zn", null, 0.2, 0.5, 90, false, null), ("cu", null, null, null, 100, true, null));
        return (al, don, cu, snz);
    }

    static long Cari(Uygulama app, string unvan, string tur, Kayit? ek = null)
    {
        var k = new Kayit { ["unvan"] = unvan, ["cari_turu"] = tur, ["kisi_turu"] = "tuzel" };
        foreach (var a in ek?.Alanlar ?? [])
            k[a] = ek![a];
        return app.Kaydet("cari", k);
    }

    static Hata Hatali(Action islem) => Assert.Throws<Hata>(islem);

    static string GunOnce(int gun) => DateTime.Today.AddDays(-gun).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // ---- ergitme partisi ---------------------------------------------------------------------

    [Fact]
    public void PartiNo_FirinKoduVeGunleSiraliVerilir_GuncellemedeKorunur_SilinenNumarayaCakismaz()
    {
        using var o = new Ortam();
        var app = o.App;
        var firin = Firin(app, "t-5");
        var al = Alasim(app, null);
        long Yeni(string tarih) => app.Kaydet("ergitme_parti", new Kayit { ["tarih"] = tarih, ["firin_id"] = firin, ["alasim_id"] = al });
        string No(long id) => app.Bul("ergitme_parti", id)!.Metin("parti_no");

        var p1 = Yeni("2025-03-10");
        var p2 = Yeni("2025-03-10");
        var p3 = Yeni("2025-03-11");
        Assert.Equal("T5-250310-01", No(p1));
        Assert.Equal("T5-250310-02", No(p2));
        Assert.Equal("T5-250311-01", No(p3));

        // A number typed into the form is ignored on update.
        app.Kaydet("ergitme_parti", new Kayit { ["parti_no"] = "ELLE", ["notlar"] = "x" }, p1);
        Assert.Equal("T5-250310-01", No(p1));

        // After -01 is deleted one number is left, so the guess -02 is taken and the next free is -03.
        app.Sil("ergitme_parti", p1);
        Assert.Equal("T5-250310-03", No(Yeni("2025-03-10")));
    }

    [Fact]
    public void PartiOnce_KayitDenetimleri_VeKapanista_SiviVePotaArtigi()
    {
        using var o = new Ortam();
        var app = o.App;
        var firin = Firin(app);
        var kantar = Firin(app, "K1", 0, "kantar");
        var al = Alasim(app, null);
        var m = Malzeme(app, "HUR", 92, 10);
        var satir = new Kayit { ["malzeme_id"] = m, ["ilave_turu"] = "ana_sarj", ["planlanan_kg"] = 500m, ["gercek_kg"] = 500m, ["birim_maliyet"] = 10m };
        Kayit Parti(Kayit ek)
        {
            var k = new Kayit { ["tarih"] = "2025-03-10", ["firin_id"] = firin, ["alasim_id"] = al };
            foreach (var a in ek.Alanlar)
                k[a] = ek[a];
            return k;
        }

        Assert.Contains("fırın değil", Hatali(() => app.Kaydet("ergitme_parti", Parti(new Kayit { ["firin_id"] = kantar }))).Message);
        Assert.Contains("sayacının son değeri", Hatali(() => app.Kaydet("ergitme_parti", Parti(new Kayit { ["kwh_sayac_ilk"] = 100m, ["kwh_sayac_son"] = 90m }))).Message);
        Assert.Contains("bitiş saati", Hatali(() => app.Kaydet("ergitme_parti", Parti(new Kayit { ["baslangic_saati"] = "2025-03-10 10:00:00", ["bitis_saati"] = "2025-03-10 09:00:00" }))).Message);
        Assert.Contains("Gerçek şarj", Hatali(() => app.Kaydet("ergitme_parti", Parti(new Kayit { ["durum"] = "kapandi" }))).Message);
        Assert.Contains("şarj toplamından büyük", Hatali(() => app.Kaydet("ergitme_parti", Parti(new Kayit { ["sivi_metal_kg"] = 600m }), null, [satir])).Message);
        Assert.Equal(0, app.Say("ergitme_parti", new Kosul()));

        // The analysis status is the hook's, never the form's.
        var p = app.Kaydet("ergitme_parti", Parti(new Kayit { ["durum"] = "ergitiliyor", ["analiz_durumu"] = "uygun" }), null, [satir]);
        Assert.Equal("bekliyor", app.Bul("ergitme_parti", p)!.Metin("analiz_durumu"));
        // A pour of 10 moulds at 30 kg: 300 kg.
        var parca = app.Kaydet("parca", new Kayit { ["parca_no"] = "P-1", ["kalip_dokum_agirligi_kg"] = 30m });
        app.Kaydet("dokum_kayit", new Kayit { ["ergitme_parti_id"] = p, ["parca_id"] = parca, ["kalip_adedi"] = 10 });
        Assert.Contains("iptal edilemez", Hatali(() => app.Kaydet("ergitme_parti", new Kayit { ["durum"] = "iptal" }, p)).Message);
        // 300 kg poured allows a liquid of 300 / 1.02 at least; 290 is too little.
        Assert.Contains("300 kg döküm", Hatali(() => app.Kaydet("ergitme_parti", new Kayit { ["sivi_metal_kg"] = 290m }, p)).Message);

        // Closing with no liquid weight fills it from the yield: 500 kg at 92% = 460 kg; 160 kg is left in the ladle.
        app.Kaydet("ergitme_parti", new Kayit { ["durum"] = "kapandi" }, p);
        var kapanan = app.Bul("ergitme_parti", p)!;
        Assert.Equal(460m, kapanan.Ondalik("sivi_metal_kg"));
        Assert.Equal(300m, kapanan.Ondalik("dokulen_sivi_kg"));
        Assert.Equal(160m, kapanan.Ondalik("pota_artigi_kg"));
        Assert.False(Cevir.Bos(kapanan["bitis_saati"]));
        Assert.Equal(-500m, app.Bul("malzeme", m)!.Ondalik("stok_kg"));
    }

    [Fact]
    public void TarifeDagit_DilimlereBoler_EndeksFiyatiGunOncesindenYoksaAyardan()
    {
        using var o = new Ortam();
        var app = o.App;
        void Endeks(string endeks, string tarih, decimal deger) => app.Kaydet("endeks_deger", new Kayit { ["endeks"] = endeks, ["tarih"] = tarih, ["deger"] = deger });
        Endeks("ELEKTRIK_GUNDUZ", "2025-03-01", 3m);
        Endeks("ELEKTRIK_GUNDUZ", "2025-03-20", 9m); // after the melt day: not used for it
        Endeks("ELEKTRIK_PUANT", "2025-02-01", 5m);
        app.AyarYaz("elektrik_gece", "2"); // no ELEKTRIK_GECE value: the setting is used

        // 16:00–23:00 with 700 kWh: 1 h day (16), 5 h peak (17–21), 1 h night (22) → 100 / 500 / 100.
        var p = app.Kaydet("ergitme_parti", new Kayit
        {
            ["tarih"] = "2025-03-10", ["firin_id"] = Firin(app), ["alasim_id"] = Alasim(app, null),
            ["baslangic_saati"] = "2025-03-10 16:00:00", ["bitis_saati"] = "2025-03-10 23:00:00", ["kwh_sayac_ilk"] = 1000m, ["kwh_sayac_son"] = 1700m,
        });
        var parti = app.Bul("ergitme_parti", p)!;
        Assert.Equal(500m, parti.Ondalik("puant_kwh"));
        Assert.Equal(100 * 3 + 500 * 5 + 100 * 2m, parti.Ondalik("enerji_maliyeti"));
        var d = Pb.TarifeDagit(app, "2025-03-10 16:00:00", "2025-03-10 23:00:00", 700);
        Assert.Equal((100.0, 100.0, 420), (Math.Round(d.Gunduz, 6), Math.Round(d.Gece, 6), d.Dakika));

        // Night runs until the day band's start, 6 by default, then the setting saat_gunduz.
        d = Pb.TarifeDagit(app, "2025-03-10 04:30:00", "2025-03-10 06:30:00", 200);
        Assert.Equal((150.0, 50.0, 450.0), (Math.Round(d.Gece, 6), Math.Round(d.Gunduz, 6), Math.Round(d.Maliyet, 6)));
        app.AyarYaz("saat_gunduz", "7");
        d = Pb.TarifeDagit(app, "2025-03-10 04:30:00", "2025-03-10 06:30:00", 200);
        Assert.Equal((200.0, 400.0), (Math.Round(d.Gece, 6), Math.Round(d.Maliyet, 6)));

        // No end: one block in the start hour's band; no start: day band at today's price.
        d = Pb.TarifeDagit(app, "2025-03-10 18:10:00", "", 100);
        Assert.Equal((100.0, 500.0), (d.Puant, d.Maliyet));
        d = Pb.TarifeDagit(app, null, null, 10);
        Assert.Equal((10.0, 90.0), (d.Gunduz, d.Maliyet));
    }

    // ---- hurda alımı -------------------------------------------------------------------------

    static long Fis(Uygulama app, long satici, long malzeme, decimal kg, decimal fiyat, Kayit? ek = null)
    {
        var k = new Kayit { ["satici_id"] = satici, ["tarih"] = "2025-03-10 10:00:00", ["kantar_brut_kg"] = kg, ["kantar_dara_kg"] = 0m, ["odeme_sekli"] = "banka" };
        foreach (var a in ek?.Alanlar ?? [])
            k[a] = ek![a];
        return app.Kaydet("hurda_alim", k, null, [new Kayit { ["malzeme_id"] = malzeme, ["tartilan_kg"] = kg, ["birim_fiyat_kg"] = fiyat }]);
    }

    [Fact]
    public void HurdaVergi_SaticininKdvUygulamasinaGore()
    {
        using var o = new Ortam();
        var app = o.App;
        var m = Malzeme(app, "CHUR", tip: "celik_hurda");
        // Each slip takes its treatment from the seller; 100 kg × 10 = 1000 subtotal.
        Kayit Vergi(long satici, Kayit? ek = null) => app.Bul("hurda_alim", Fis(app, satici, m, 100, 10, ek))!;

        var normal = Vergi(Cari(app, "Normal", "hurda_saticisi", new Kayit { ["kdv_uygulamasi"] = "normal" }));
        Assert.Equal((1000m, 200m, 0m, 0m, 1200m), (normal.Ondalik("ara_toplam"), normal.Ondalik("kdv_tutari"), normal.Ondalik("tevkif_edilen_kdv"), normal.Ondalik("stopaj_tutari"), normal.Ondalik("odenecek_tutar")));
        var tevkifatli = Vergi(Cari(app, "Tevkifatlı", "hurda_saticisi", new Kayit { ["kdv_uygulamasi"] = "tevkifatli" }));
        Assert.Equal((200m, 140m, 1060m), (tevkifatli.Ondalik("kdv_tutari"), tevkifatli.Ondalik("tevkif_edilen_kdv"), tevkifatli.Ondalik("odenecek_tutar")));
        var istisna = Vergi(Cari(app, "İstisna", "hurda_saticisi", new Kayit { ["kdv_uygulamasi"] = "istisna_17_4g" }));
        Assert.Equal((0m, 1000m), (istisna.Ondalik("kdv_tutari"), istisna.Ondalik("odenecek_tutar")));
        // A private seller with no treatment becomes gider pusulası (CariOnce): 2% stoppage, no VAT.
        var gp = Vergi(Cari(app, "Bireysel", "hurda_saticisi", new Kayit { ["kisi_turu"] = "bireysel" }));
        Assert.Equal(("gider_pusulasi", 0m, 20m, 980m), (gp.Metin("belge_tipi"), gp.Ondalik("kdv_tutari"), gp.Ondalik("stopaj_tutari"), gp.Ondalik("odenecek_tutar")));
        // A rate typed on the slip wins over the setting, and the slip keeps it.
        var oranli = Vergi(normal.Tam("satici_id"), new Kayit { ["kdv_orani"] = 10m });
        Assert.Equal((10m, 100m, 1100m), (oranli.Ondalik("kdv_orani"), oranli.Ondalik("kdv_tutari"), oranli.Ondalik("odenecek_tutar")));
    }

    [Fact]
    public void HurdaOnce_OnayDenetimleri_RolKantarKimlikVeNakit()
    {
        using var o = new Ortam();
        var app = o.App;
        var m = Malzeme(app, "CHUR", tip: "celik_hurda");
        var satici = Cari(app, "Bursa Metal", "hurda_saticisi", new Kayit { ["kdv_uygulamasi"] = "normal", ["vkn_tckn"] = "1234567890" });
        var eksikTckn = Cari(app, "Ali", "hurda_saticisi", new Kayit { ["kisi_turu"] = "bireysel", ["vkn_tckn"] = "123" });
        var tamTckn = Cari(app, "Veli", "hurda_saticisi", new Kayit { ["kisi_turu"] = "bireysel", ["vkn_tckn"] = "123 456 789 01" });
        app.KullaniciOlustur("Kantarcı", "kantar@x", "1", "kantar");
        app.KullaniciOlustur("Muhasebeci", "muhasebe@x", "1", "muhasebe");
        var onay = new Kayit { ["durum"] = "onaylandi" };

        Assert.True(app.Kimlik.GirisYap("kantar@x", "1"));
        var f = Fis(app, satici, m, 1000, 40);
        Assert.Contains("yalnızca muhasebe ya da yönetici onaylayabilir", Hatali(() => app.Kaydet("hurda_alim", onay, f)).Message);

        Assert.True(app.Kimlik.GirisYap("muhasebe@x", "1"));
        // Net 1010 against 1000 weighed: 10 kg is over 0.5% of 1010.
        Assert.Contains("toleransı aşıyor", Hatali(() => app.Kaydet("hurda_alim", new Kayit { ["durum"] = "onaylandi", ["kantar_brut_kg"] = 1010m }, f)).Message);
        // 48 000 payable in cash is over the 30 000 limit for a non-admin user.
        Assert.Contains("nakit ödeme sınırını", Hatali(() => app.Kaydet("hurda_alim", new Kayit { ["durum"] = "onaylandi", ["odeme_sekli"] = "nakit" }, f)).Message);
        app.Kaydet("hurda_alim", onay, f);
        Assert.Equal(1000m, app.Bul("malzeme", m)!.Ondalik("stok_kg"));

        var g1 = Fis(app, eksikTckn, m, 100, 10);
        Assert.Contains("11 haneli TCKN", Hatali(() => app.Kaydet("hurda_alim", onay, g1)).Message);
        var g2 = Fis(app, tamTckn, m, 100, 10);
        Assert.Contains("kimlik görseli", Hatali(() => app.Kaydet("hurda_alim", onay, g2)).Message);
        app.Kaydet("hurda_alim", new Kayit { ["durum"] = "onaylandi", ["kimlik_dosyada"] = 1 }, g2);

        Assert.True(app.Kimlik.GirisYap("kantar@x", "1"));
        Assert.Contains("yalnızca muhasebe ya da yönetici değiştirebilir", Hatali(() => app.Kaydet("hurda_alim", new Kayit { ["sofor"] = "x" }, f)).Message);
    }

    // ---- sevkiyat ----------------------------------------------------------------------------

    static long Parca(Uygulama app, long cari, string no = "P-1") =>
        app.Kaydet("parca", new Kayit { ["parca_no"] = no, ["cari_id"] = cari, ["net_agirlik_kg"] = 2m, ["aktif"] = 1 });

    /// <summary>A lot with no defects, poured from a batch of its own: all it inspected is sound.</summary>
    static long Lot(Uygulama app, long parca, string no, long kontrol) =>
        app.Kaydet("dokum_kayit", new Kayit
        {
            ["lot_no"] = no, ["parca_id"] = parca, ["kontrol_edilen_adet"] = kontrol,
            ["ergitme_parti_id"] = app.Kaydet("ergitme_parti", new Kayit { ["tarih"] = GunOnce(0), ["firin_id"] = Firin(app, "F-" + no), ["alasim_id"] = Alasim(app, null) }),
        });

    static long Sevk(Uygulama app, long cari, string tur, long? id, params (long Lot, long Parca, long Adet, string? HataKodu)[] kalemler) =>
        app.Kaydet("sevkiyat", new Kayit { ["cari_id"] = cari, ["tur"] = tur }, id,
            kalemler.Select(k => new Kayit { ["dokum_kayit_id"] = k.Lot == 0 ? null : k.Lot, ["parca_id"] = k.Parca, ["adet"] = k.Adet, ["birim_kg"] = 2m, ["hata_kodu"] = k.HataKodu }).ToList());

    [Fact]
    public void SevkiyatOnce_LotBakiyesi_KendiSatirlariHaric_CikanVeSilinenLotlarYenilenir()
    {
        using var o = new Ortam();
        var app = o.App;
        var cari = Cari(app, "Konya Tarım", "musteri");
        var parca = Parca(app, cari);
        var l1 = Lot(app, parca, "L1", 100);
        var l2 = Lot(app, parca, "L2", 50);
        (long, string) Durum(long lot) { var k = app.Bul("dokum_kayit", lot)!; return (k.Tam("sevk_edilen"), k.Metin("durum")); }

        var s1 = Sevk(app, cari, "sevk", null, (l1, parca, 70, null));
        Assert.Equal((70L, "kontrol_edildi"), Durum(l1));
        // 30 left: a lot split over two lines is added up, so 20 + 20 is refused.
        Assert.Contains("sevk edilebilir sağlam adet 30; 40 adet", Hatali(() => Sevk(app, cari, "sevk", null, (l1, parca, 20, null), (l1, parca, 20, null))).Message);
        // Editing s1 does not count its own 70 against it: 100 fits, and the lot is fully shipped.
        Sevk(app, cari, "sevk", s1, (l1, parca, 100, null));
        Assert.Equal((100L, "sevk_edildi"), Durum(l1));
        // Moving s1 to L2 gives L1 back its count (the lots from before the save are refreshed too).
        Sevk(app, cari, "sevk", s1, (l2, parca, 40, null));
        Assert.Equal((0L, "kontrol_edildi"), Durum(l1));
        Assert.Equal((40L, "kontrol_edildi"), Durum(l2));
        // Deleting the shipment refreshes the lots it had.
        app.Sil("sevkiyat", s1);
        Assert.Equal(0L, Durum(l2).Item1);
    }

    [Fact]
    public void SevkiyatOnce_LotDenetimleri_KontrolParcaMusteriVeSertifika()
    {
        using var o = new Ortam();
        var app = o.App;
        var cari = Cari(app, "Konya Tarım", "musteri");
        var baska = Cari(app, "Selçuk Fren", "musteri");
        var sertifikali = Cari(app, "Anadolu Pompa", "musteri", new Kayit { ["sertifika_istiyor"] = 1, ["varsayilan_sertifika"] = "en10204_3_1" });
        var parca = Parca(app, cari);
        var baskaParca = Parca(app, baska, "P-2");

        Assert.Contains("henüz kontrol edilmedi", Hatali(() => Sevk(app, cari, "sevk", null, (Lot(app, parca, "L0", 0), parca, 1, null))).Message);
        var baskaLot = Lot(app, baskaParca, "L2", 10);
        Assert.Contains("parçasına ait değil", Hatali(() => Sevk(app, cari, "sevk", null, (baskaLot, parca, 1, null))).Message);
        Assert.Contains("bu müşteriye ait değil", Hatali(() => Sevk(app, cari, "sevk", null, (baskaLot, baskaParca, 1, null))).Message);
        Assert.Contains("sertifika istiyor", Hatali(() => Sevk(app, sertifikali, "sevk", null, (0, parca, 1, null))).Message);
        // Without a certificate requirement a line with no lot is allowed.
        Sevk(app, cari, "sevk", null, (0, parca, 1, null));
    }

    [Fact]
    public void MusteriIadesi_SevkEdilenEksiIadeEdileniAsamaz_HataKoduZorunlu()
    {
        using var o = new Ortam();
        var app = o.App;
        var cari = Cari(app, "Konya Tarım", "musteri");
        var parca = Parca(app, cari);
        var lot = Lot(app, parca, "L1", 100);
        Sevk(app, cari, "sevk", null, (lot, parca, 20, null));

        Assert.Contains("(20) aşamaz", Hatali(() => Sevk(app, cari, "musteri_iadesi", null, (lot, parca, 25, "d03"))).Message);
        Assert.Contains("hata kodu", Hatali(() => Sevk(app, cari, "musteri_iadesi", null, (lot, parca, 5, null))).Message);
        var iade = Sevk(app, cari, "musteri_iadesi", null, (lot, parca, 5, "d03"));
        Assert.Contains("(15) aşamaz", Hatali(() => Sevk(app, cari, "musteri_iadesi", null, (lot, parca, 16, "d03"))).Message);
        // The lines of one lot are added up: 8 + 8 is over 15 too.
        Assert.Contains("(15) aşamaz", Hatali(() => Sevk(app, cari, "musteri_iadesi", null, (lot, parca, 8, "d03"), (lot, parca, 8, "d03"))).Message);
        // Editing the return leaves its own 5 out.
        Sevk(app, cari, "musteri_iadesi", iade, (lot, parca, 20, "d03"));
    }

    [Fact]
    public void DisRetPpm_BitisTarihiOGunuKapsar_SonrakiSevkVeIadeSayilmaz()
    {
        using var o = new Ortam();
        var app = o.App;
        var cari = Cari(app, "Konya Tarım", "musteri");
        var parca = Parca(app, cari);
        var lot = Lot(app, parca, "L1", 100);
        void Tarih(long sevk, string tarih) => app.Db.Guncelle("sevkiyat", new Kayit { ["tarih"] = tarih }, sevk);
        Tarih(Sevk(app, cari, "sevk", null, (lot, parca, 40, null)), "2026-12-04 16:30:00");
        Tarih(Sevk(app, cari, "sevk", null, (lot, parca, 50, null)), "2026-12-05 08:00:00");
        Tarih(Sevk(app, cari, "musteri_iadesi", null, (lot, parca, 2, "d03")), "2026-12-05 09:00:00");

        Assert.Equal(new Pb.DisRet(40, 0, 0), Pb.DisRetPpm(app, cari, "2026-12-01", bit: "2026-12-04"));
        // Without an end date: 2 of 90 = 22,222 ppm.
        Assert.Equal(new Pb.DisRet(90, 2, 22222), Pb.DisRetPpm(app, cari, "2026-12-01"));
    }

    // ---- stok --------------------------------------------------------------------------------

    static long Hareket(Uygulama app, long malzeme, string tur, decimal kg, decimal? maliyet = null, Kayit? ek = null, string tarih = "2025-03-10")
    {
        var k = new Kayit { ["tarih"] = tarih, ["malzeme_id"] = malzeme, ["hareket_turu"] = tur, ["miktar_kg"] = kg, ["birim_maliyet"] = maliyet };
        foreach (var a in ek?.Alanlar ?? [])
            k[a] = ek![a];
        return app.Kaydet("stok_hareket", k);
    }

    static (decimal Stok, decimal Ort) StokDurumu(Uygulama app, long malzeme)
    {
        var k = app.Bul("malzeme", malzeme)!;
        return (k.Ondalik("stok_kg"), k.Ondalik("ortalama_maliyet_kg"));
    }

    [Fact]
    public void StokHareketi_StokVeAgirlikliOrtalamaMaliyet()
    {
        using var o = new Ortam();
        var app = o.App;
        var m = Malzeme(app, "CHUR", tip: "celik_hurda");
        var fason = Cari(app, "Ege Armatür", "fason_musteri");

        // A new movement saved by hand is always manual, whatever source the form gives.
        var h1 = Hareket(app, m, "giris_alim", 100, 10, new Kayit { ["kaynak_turu"] = "hurda_alim", ["kaynak_no"] = "HF-1" });
        Assert.Equal(("elle", "giris"), (app.Bul("stok_hareket", h1)!.Metin("kaynak_turu"), app.Bul("stok_hareket", h1)!.Metin("yon")));
        Hareket(app, m, "giris_alim", 50, 16);
        Assert.Equal((150m, 12m), StokDurumu(app, m));
        Assert.Equal(16m, app.Bul("malzeme", m)!.Ondalik("son_alis_fiyati_kg"));
        // A count surplus adds stock but not cost; toll metal (with an owner) adds neither.
        Hareket(app, m, "sayim_artis", 10, 30);
        Hareket(app, m, "giris_fason", 500, 50, new Kayit { ["sahip_cari_id"] = fason });
        Assert.Equal((160m, 12m), StokDurumu(app, m));
        // An issue with no cost is costed at the average; deleting it gives the stock back.
        var cikis = Hareket(app, m, "cikis_sarf", 60);
        Assert.Equal(("cikis", 12m), (app.Bul("stok_hareket", cikis)!.Metin("yon"), app.Bul("stok_hareket", cikis)!.Ondalik("birim_maliyet")));
        Assert.Equal(100m, StokDurumu(app, m).Stok);
        app.Sil("stok_hareket", cikis);
        Assert.Equal(160m, StokDurumu(app, m).Stok);
        // Negative stock counts as zero in the average: -40 kg then 10 kg at 20 gives 20.
        Hareket(app, m, "cikis_sarf", 200);
        Hareket(app, m, "giris_alim", 10, 20);
        Assert.Equal((-30m, 20m), StokDurumu(app, m));
    }

    [Fact]
    public void StokHareketi_KaynakliKorunur_AtikTeslimiDenetlenir_DepolamaSonu()
    {
        using var o = new Ortam();
        var app = o.App;
        var m = Malzeme(app, "CHUR", tip: "celik_hurda");
        var curuf = Malzeme(app, "CURUF", sinif: "atik", tip: "atik_curuf", ek: new Kayit { ["depolama_limit_gun"] = 180 });
        var alici = Cari(app, "Çevre Geri Kazanım", "atik_firmasi", new Kayit { ["atik_lisans_no"] = "GKT-1" });
        var teslim = new Kayit { ["atik_alici_id"] = alici, ["motat_form_no"] = "M-1" };

        // An approved scrap slip posts a sourced movement, which cannot be edited or deleted by hand.
        var satici = Cari(app, "Bursa Metal", "hurda_saticisi", new Kayit { ["kdv_uygulamasi"] = "normal" });
        Hareket(app, m, "giris_alim", 100, 20);
        var fis = Fis(app, satici, m, 100, 10, new Kayit { ["durum"] = "onaylandi" });
        Assert.Equal((200m, 15m), StokDurumu(app, m));
        // Re-saving the slip takes its entry out of the average before posting it again, and
        // un-approving it gives back the average from before the slip.
        app.Kaydet("hurda_alim", new Kayit { ["notlar"] = "tekrar" }, fis);
        Assert.Equal((200m, 15m), StokDurumu(app, m));
        app.Kaydet("hurda_alim", new Kayit { ["durum"] = "taslak" }, fis);
        Assert.Equal((100m, 20m), StokDurumu(app, m));
        app.Kaydet("hurda_alim", new Kayit { ["durum"] = "onaylandi" }, fis);
        var kaynakli = app.Listele("stok_hareket", new Kosul { ["kaynak_turu"] = "hurda_alim" }).Single();
        Assert.Contains("düzenlemek için", Hatali(() => app.Kaydet("stok_hareket", new Kayit { ["miktar_kg"] = 1m }, kaynakli.Id)).Message);
        Assert.Contains("silmek için", Hatali(() => app.Sil("stok_hareket", kaynakli.Id)).Message);

        // Waste is stored at most depolama_limit_gun from its oldest open entry.
        Hareket(app, curuf, "giris_atik", 100, 0, tarih: "2025-01-10");
        Assert.Equal("2025-07-09", app.Bul("malzeme", curuf)!.Metin("depolama_son_tarih"));
        Assert.Contains("MoTAT", Hatali(() => Hareket(app, curuf, "cikis_atik_teslim", 100)).Message);
        Assert.Contains("yalnızca atık sınıfındaki", Hatali(() => Hareket(app, m, "cikis_atik_teslim", 10, null, teslim)).Message);
        Hareket(app, curuf, "cikis_atik_teslim", 100, null, teslim);
        var c = app.Bul("malzeme", curuf)!;
        Assert.Equal((0m, true), (c.Ondalik("stok_kg"), Cevir.Bos(c["depolama_son_tarih"])));
    }

    // ---- endeksli fiyat ve teklif ------------------------------------------------------------

    [Fact]
    public void YeniKgFiyat_EndeksVeKurOrtalamasindan_EksikVeriVeEsik()
    {
        using var o = new Ortam();
        var app = o.App;
        var ay = DateTime.Today.AddDays(1 - DateTime.Today.Day).AddMonths(-1);
        string Gun(int n) => ay.AddDays(n).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        void Endeks(string endeks, int gun, decimal deger) => app.Kaydet("endeks_deger", new Kayit { ["endeks"] = endeks, ["tarih"] = Gun(gun), ["deger"] = deger });
        Kayit Parca(Kayit ek)
        {
            var k = new Kayit { ["endeks"] = "LME_CU", ["endeks_donemi"] = "onceki_ay_ort", ["doviz"] = "TRY", ["baz_kg_fiyat"] = 10m, ["baz_endeks"] = 9000m, ["baz_kur"] = 30m, ["metal_payi"] = 0.6m, ["kg_fiyat"] = 17m };
            foreach (var a in ek.Alanlar)
                k[a] = ek[a];
            return k;
        }

        var yok = Pb.YeniKgFiyat(app, Parca(new Kayit()));
        Assert.Null(yok.YeniKgFiyat);
        Assert.Contains("endeksinin dönem değeri yok", yok.Eksik);
        Endeks("LME_CU", 0, 9000);
        Endeks("LME_CU", 14, 9200);
        var kursuz = Pb.YeniKgFiyat(app, Parca(new Kayit()));
        Assert.Equal((9100m, (decimal?)null), (kursuz.OrtEndeks, kursuz.YeniKgFiyat));
        Assert.Contains("USD/TRY", kursuz.Eksik);
        Endeks("USD_TRY", 0, 30);
        Endeks("USD_TRY", 14, 32);

        // 10 + (9100 × 31 − 9000 × 30) / 1000 × 0.6 = 17.26; +1.53% against 17 is under the 2% threshold.
        var h = Pb.YeniKgFiyat(app, Parca(new Kayit()));
        Assert.Equal((31m, 17.26m, 1.53m, true), (h.OrtKur, h.YeniKgFiyat, h.DegisimYuzde, h.EsikAlti));
        // Latest values: 10 + (9200 × 32 − 270000) / 1000 × 0.6 = 24.64.
        Assert.Equal(24.64m, Pb.YeniKgFiyat(app, Parca(new Kayit { ["endeks_donemi"] = "son_deger" })).YeniKgFiyat);
        // Not in TRY: no rate, 10 + 100 / 1000 × 0.6; no old price gives no change and no flag.
        var eur = Pb.YeniKgFiyat(app, Parca(new Kayit { ["doviz"] = "EUR", ["kg_fiyat"] = 0m }));
        Assert.Equal(((decimal?)null, 10.06m, (decimal?)null, false), (eur.OrtKur, eur.YeniKgFiyat, eur.DegisimYuzde, eur.EsikAlti));
    }

    [Fact]
    public void TeklifKalemHesapla_SiviMaliyetiSonUcAyKapananPartilerden_ElleFiyatKorunur()
    {
        using var o = new Ortam();
        var app = o.App;
        var a = Alasim(app, null);
        var diger = Alasim(app, null);
        var bilinmeyen = Alasim(app, null);
        // Batches are inserted directly so their cost figures stay as given (PartiOnce would recompute energy).
        void Parti(long alasim, string durum, int gunOnce, decimal metal, decimal enerji, decimal sivi, decimal kayip) =>
            app.Db.Ekle("ergitme_parti", new Kayit
            {
                ["alasim_id"] = alasim, ["durum"] = durum, ["tarih"] = GunOnce(gunOnce), ["metal_maliyeti"] = metal,
                ["enerji_maliyeti"] = enerji, ["sivi_metal_kg"] = sivi, ["ergitme_kaybi_yuzde"] = kayip,
            });
        Parti(a, "kapandi", 10, 40000, 5000, 2000, 4);
        Parti(a, "kapandi", 20, 9000, 1000, 500, 2);
        Parti(a, "kapandi", 120, 999999, 0, 100, 0); // older than 3 months
        Parti(a, "dokumde", 5, 999999, 0, 100, 0);   // not closed
        Parti(diger, "kapandi", 5, 999999, 0, 100, 0);

        var cari = Cari(app, "Konya Tarım", "musteri");
        var t = app.Kaydet("teklif", new Kayit { ["cari_id"] = cari, ["tarih"] = "2025-03-10" }, null,
        [
            new Kayit
            {
                ["parca_adi"] = "Gövde", ["alasim_id"] = a, ["net_agirlik_kg"] = 2m, ["goz_sayisi"] = 4, ["kalip_dokum_agirligi_kg"] = 10m,
                ["siparis_adet"] = 100, ["kaliplama_maliyet_kalip"] = 8m, ["maca_maliyet_parca"] = 1m, ["temizleme_maliyet_kg"] = 1m,
                ["hedef_fire_yuzde"] = 10m, ["model_bedeli"] = 500m,
            },
            new Kayit { ["parca_adi"] = "Kapak", ["alasim_id"] = a, ["net_agirlik_kg"] = 1m, ["siparis_adet"] = 10, ["sivi_metal_maliyet_kg"] = 30m, ["kg_fiyat_elle"] = 1, ["kg_fiyat"] = 50m },
            new Kayit { ["parca_adi"] = "Flanş", ["alasim_id"] = bilinmeyen, ["net_agirlik_kg"] = 1m, ["siparis_adet"] = 1 },
        ]);
        var k = app.Kalemler("teklif", t);

        // Liquid cost (45000 + 10000) / 2500 = 22; remelt 6000 / 2500 + 22 × 3% = 3.06; yield 2 × 4 / 10 = 0.8,
        // so 22 + 0.25 × 3.06 = 22.765; + moulding 1 + core 0.5 + cleaning 1 + overhead 6, / 0.9 = 34.74 cost;
        // + 18% margin = 40.99 per kg, 81.98 per piece, × 100 + 500 model = 8698.
        Assert.Equal((22m, 34.74m, 40.99m, 81.98m, 8698m),
            (k[0].Ondalik("sivi_metal_maliyet_kg"), k[0].Ondalik("maliyet_kg"), k[0].Ondalik("kg_fiyat"), k[0].Ondalik("birim_fiyat"), k[0].Ondalik("tutar")));
        // A typed liquid cost and a flagged manual kg price are kept (cost 30 + overhead 6).
        Assert.Equal((30m, 36m, 50m, 500m), (k[1].Ondalik("sivi_metal_maliyet_kg"), k[1].Ondalik("maliyet_kg"), k[1].Ondalik("kg_fiyat"), k[1].Ondalik("tutar")));
        // An alloy with no closed batches has no known liquid cost, and none is written.
        Assert.True(Cevir.Bos(k[2]["sivi_metal_maliyet_kg"]));
        Assert.Equal(8698m + 500m + k[2].Ondalik("tutar"), app.Bul("teklif", t)!.Ondalik("ara_toplam"));
    }

    // ---- şarj hesabı ve düzeltme -------------------------------------------------------------

    [Fact]
    public void SarjHesapla_OrtalamaVerimdenSarj_TahminiAnalizElementVerimiyle()
    {
        using var o = new Ortam();
        var app = o.App;
        var (al, don, cu, _) = Bronz(app);

        // Average yield (50 × 97 + 50 × 99) / 100 = 98%, so 200 kg liquid needs 204.1 kg: 102 kg each.
        var s = Pb.SarjHesapla(app, al, new Dictionary<long, double> { [don] = 50, [cu] = 50 }, 200);
        Assert.Equal((100.0, 98.0, 204.1), (s.ToplamOran, s.OrtalamaVerim, s.SarjKg));
        Assert.Equal(new Dictionary<long, double> { [don] = 102.0, [cu] = 102.0 }, s.Kalemler);
        // Liquid 102 × 0.97 + 102 × 0.99 = 199.92; Sn = 102 × 10% × 0.98 / 199.92 = 5%; Cu is the balance.
        var t = s.Tahmin;
        Assert.Equal((204.0, 199.9, 102 * 300 + 102 * 400.0), (t.SarjKg, t.SiviKg, t.Maliyet));
        Assert.Equal(new Dictionary<string, double> { ["sn"] = 5.0, ["zn"] = 0.0, ["cu"] = 95.0 }, t.Analiz);

        // A ratio total other than 100 is reported as is; no ratios and no liquid give an empty charge.
        Assert.Equal(80.0, Pb.SarjHesapla(app, al, new Dictionary<long, double> { [don] = 30, [cu] = 50 }, 200).ToplamOran);
        var bos = Pb.SarjHesapla(app, al, new Dictionary<long, double>(), 0);
        Assert.Equal((0.0, 0.0, 0, 0), (bos.ToplamOran, bos.SarjKg, bos.Kalemler.Count, bos.Tahmin.Analiz.Count));
    }

    [Fact]
    public void AnalizDuzeltmesi_OlculenElementlerden_IlaveMalzemeyleHedefe()
    {
        using var o = new Ortam();
        var app = o.App;
        var (al, don, cu, snz) = Bronz(app);
        var p = app.Kaydet("ergitme_parti", new Kayit { ["tarih"] = "2025-03-10", ["firin_id"] = Firin(app), ["alasim_id"] = al, ["durum"] = "ergitiliyor" }, null,
            [new Kayit { ["malzeme_id"] = don, ["gercek_kg"] = 102m }, new Kayit { ["malzeme_id"] = cu, ["gercek_kg"] = 102m }]);
        long Analiz(Kayit degerler)
        {
            degerler["ergitme_parti_id"] = p;
            degerler["saat"] = "2025-03-10 11:00:00";
            return app.Kaydet("spektro_analiz", degerler);
        }

        // Zn is not measured, so it is left out of the values and of the correction.
        var a = app.Bul("spektro_analiz", Analiz(new Kayit { ["sn"] = 5m, ["cu"] = 95m }))!;
        Assert.Equal(new Dictionary<string, double> { ["cu"] = 95.0, ["sn"] = 5.0 }, Pb.AnalizDegerleri(a));
        var d = Pb.AnalizDuzeltmesi(app, a)!;
        // Liquid from the lines 199.92 kg; SNZ (Sn 96%, yield 99, Sn yield 98):
        // x = (10% × 199.92 − 9.996) / (0.96 × 0.98 − 0.1 × 0.99) = 11.87 → 11.9 kg.
        var oneri = Assert.Single(d.Oneriler);
        Assert.Equal((snz, "SNZ", 11.9, "duzeltme", 1500m), (oneri.MalzemeId, oneri.Ad, oneri.Kg, oneri.Tur, oneri.BirimMaliyet));
        Assert.Contains("Sn", oneri.Aciklama);
        Assert.Equal((1, true, false, 211.7), (d.Iterasyon, d.Uygun, d.Analiz.ContainsKey("zn"), d.SiviKg));
        Assert.InRange(d.Analiz["sn"], 10.0, 10.05);
        Assert.Equal(100.0, d.Analiz["sn"] + d.Analiz["cu"], 6);

        // A compliant analysis needs no correction.
        Assert.Null(Pb.AnalizDuzeltmesi(app, app.Bul("spektro_analiz", Analiz(new Kayit { ["sn"] = 10m, ["zn"] = 0.2m, ["cu"] = 89.8m }))!));
    }

    [Fact]
    public void Duzeltme_IlaveninDigerElementiSeyreltilir_TurlarBoyuncaBirlesir()
    {
        using var o = new Ortam();
        var app = o.App;
        var (al, _, cu, snz) = Bronz(app);

        // In range: nothing to do.
        var tamam = Pb.Duzeltme(app, al, new Dictionary<string, double> { ["sn"] = 10, ["zn"] = 0.3, ["cu"] = 89.7 }, 200, null);
        Assert.Equal((0, 0, 0, true), (tamam.Oneriler.Count, tamam.Uyarilar.Count, tamam.Iterasyon, tamam.Uygun));

        // Sn is low; SNZ brings Sn and 3% Zn, which takes Zn over 0.5, so CU dilutes it, which takes
        // Sn below 9 again: a second round adds more of both. Each material is one suggestion.
        var d = Pb.Duzeltme(app, al, new Dictionary<string, double> { ["sn"] = 5, ["zn"] = 0.45, ["cu"] = 94.55 }, 200, null);
        Assert.Equal((2, true, 0), (d.Iterasyon, d.Uygun, d.Uyarilar.Count));
        Assert.Equal(new[] { (snz, "duzeltme", 15.8), (cu, "seyreltme", 50.2) }, d.Oneriler.Select(x => (x.MalzemeId, x.Tur, x.Kg)));
        Assert.Equal(400m, d.Oneriler[1].BirimMaliyet);
        Assert.Contains("Zn", d.Oneriler[1].Aciklama);
        Assert.Equal((9.3709, 0.5, 90.1292, 265.3), (d.Analiz["sn"], d.Analiz["zn"], d.Analiz["cu"], d.SiviKg));
    }

    [Fact]
    public void Duzeltme_KapasiteSiniri_VeEksikTanimUyarilari()
    {
        using var o = new Ortam();
        var app = o.App;
        var (al, _, cu, snz) = Bronz(app);
        var yuksek = new Dictionary<string, double> { ["sn"] = 5, ["zn"] = 0.8, ["cu"] = 94.2 };

        // Zn 0.8 at 200 kg in a 220 kg furnace: dilution would need 121 kg, only 20 kg fit.
        var d = Pb.Duzeltme(app, al, new Dictionary<string, double> { ["sn"] = 10, ["zn"] = 0.8, ["cu"] = 89.2 }, 200, 220);
        var oneri = Assert.Single(d.Oneriler);
        Assert.Equal((cu, "seyreltme", 20.0, false), (oneri.MalzemeId, oneri.Tur, oneri.Kg, d.Uygun));
        Assert.Contains("kapasite", Assert.Single(d.Uyarilar));

        // No addition material and no diluent on the alloy card.
        var tanimsiz = Alasim(app, null, ("sn", 9, 10, 11, 98, false, null), ("zn", null, 0.2, 0.5, 90, false, null), ("cu", null, null, null, 100, true, null));
        d = Pb.Duzeltme(app, tanimsiz, yuksek, 200, null);
        Assert.Equal((0, 0, false), (d.Oneriler.Count, d.Iterasyon, d.Uygun));
        Assert.Equal(2, d.Uyarilar.Count);
        Assert.Contains(d.Uyarilar, u => u.Contains("ilave malzemesi tanımlı değil"));
        Assert.Contains(d.Uyarilar, u => u.Contains("seyreltici malzeme tanımlı değil"));

        // An addition poorer in Sn than the target, and a diluent richer in Zn than the limit.
        var ters = Alasim(app, snz, ("sn", 9, 10, 11, 98, false, cu), ("zn", null, 0.2, 0.5, 90, false, null), ("cu", null, null, null, 100, true, null));
        d = Pb.Duzeltme(app, ters, yuksek, 200, null);
        Assert.Empty(d.Oneriler);
        Assert.Contains(d.Uyarilar, u => u.Contains("yükseltilemez"));
        Assert.Contains(d.Uyarilar, u => u.Contains("düşürmez"));

        // No element ranges, or no liquid weight: nothing is computed, and the reason is given.
        Assert.Contains("aralıkları tanımlı değil", Assert.Single(Pb.Duzeltme(app, Alasim(app, cu), yuksek, 200, null).Uyarilar));
        Assert.Contains("Sıvı metal", Assert.Single(Pb.Duzeltme(app, al, yuksek, 0, null).Uyarilar));
    }
}
