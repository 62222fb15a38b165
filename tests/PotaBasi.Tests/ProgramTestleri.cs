/*
 * Tests the program through Uygulama's Kaydet, Bul, Sil and Kalemler calls and the sector's
 * Davranis registrations. Most tests create their own Ortam so they start on an empty database.
 * The two demo tests share one DemoVerisi fixture, load the demo once and only read from it.
 * Rejections are checked by catching the program's Hata and looking for a fragment of its message.
 */
using CY.Arayuz;
using CY.Veri;
using Xunit;

namespace PotaBasi.Tests;

/// <summary>
/// The program as Baslat prepares it: the record rules of the tables no other test class covers,
/// the sector's registrations (defaults, row colours, actions, virtual fields), the self-checks,
/// and the demo with the screen scenarios on the data it leaves.
/// </summary>
public class ProgramTestleri : IClassFixture<ProgramTestleri.DemoVerisi>
{
    /// <summary>One fresh database loaded with the registered demo, shared by the demo tests.</summary>
    public sealed class DemoVerisi : IDisposable
    {
        public Ortam O { get; } = new();
        /// <summary>
        /// xUnit builds this fixture once for the class. O is initialised before this constructor
        /// body runs, so DemoYukle works on its App.
        /// </summary>
        public DemoVerisi() => O.App.Davranis.DemoYukle(O.App);
        public void Dispose() => O.Dispose();
    }

    private readonly Uygulama _demo;
    public ProgramTestleri(DemoVerisi d) => _demo = d.O.App;

    /// <summary>
    /// Assert.Throws requires exactly the Hata type, not a subclass, and returns the exception, so
    /// only its message is passed on.
    /// </summary>
    static string Reddet(Action islem) => Assert.Throws<Hata>(islem).Message;
    /// <summary>
    /// Dates are relative to today so results do not depend on the run date. For example, Gun(-1)
    /// is yesterday as yyyy-MM-dd.
    /// </summary>
    static string Gun(int fark) => DateTime.Today.AddDays(fark).ToString("yyyy-MM-dd");

    /// <summary>
    /// Builds a valid part with a 5-character random parca_no so repeated calls do not clash.
    /// Fields in ek overwrite the defaults. The 2 kg net weight drives the derived prices checked
    /// later.
    /// </summary>
    static long Parca(Uygulama app, long cari, Kayit ek)
    {
        var k = new Kayit { ["parca_no"] = "P-" + Guid.NewGuid().ToString("N")[..5], ["ad"] = "Gövde", ["cari_id"] = cari, ["net_agirlik_kg"] = 2m, ["goz_sayisi"] = 2, ["kalip_dokum_agirligi_kg"] = 6m };
        foreach (var a in ek.Alanlar)
            k[a] = ek[a];
        return app.Kaydet("parca", k);
    }

    [Fact]
    public void Cari_AtikFirmasiLisansli_BireyselHurdaSaticisiGiderPusulasi_SanalAlanlar()
    {
        using var o = new Ortam();
        var app = o.App;
        // A waste firm with no licence data is refused.
        Assert.Contains("lisans", Reddet(() => app.Kaydet("cari", new Kayit { ["unvan"] = "Çevre A.Ş.", ["cari_turu"] = "atik_firmasi" })));
        // An individual scrap seller with no explicit VAT treatment is given gider_pusulasi.
        var satici = app.Kaydet("cari", new Kayit { ["unvan"] = "Ali Veli", ["cari_turu"] = "hurda_saticisi", ["kisi_turu"] = "bireysel", ["vkn_tckn"] = "12345678901" });
        var k = app.Bul("cari", satici)!;
        Assert.Equal("gider_pusulasi", k.Metin("kdv_uygulamasi"));
        // An existing seller keeps the treatment it is given.
        app.Kaydet("cari", new Kayit { ["kdv_uygulamasi"] = "normal" }, satici);
        Assert.Equal("normal", app.Bul("cari", satici)!.Metin("kdv_uygulamasi"));

        var fason = app.Kaydet("cari", new Kayit { ["unvan"] = "Fason Ltd.", ["cari_turu"] = "musteri,fason_musteri", ["fason_fire_payi_yuzde"] = 2m });
        var m = app.Kaydet("malzeme", new Kayit { ["kod"] = "pik", ["ad"] = "Pik", ["sinif"] = "sarj", ["tip"] = "pik_demir" });
        // These 1000 kg are incoming contract stock owned by the contract customer, not the
        // foundry's own stock.
        app.Kaydet("stok_hareket", new Kayit { ["tarih"] = Gun(-1), ["malzeme_id"] = m, ["hareket_turu"] = "giris_fason", ["miktar_kg"] = 1000m, ["sahip_cari_id"] = fason });
        // Turns the cari's virtual fields into a field-to-value dictionary. The indexer below
        // throws if a field is not returned at all.
        var sanal = (long id) => app.Davranis.SanalDegerler("cari", app.Bul("cari", id)!, app).ToDictionary(x => x.Alan, x => x.Deger);
        // The 11-digit number keeps its first three and last two digits, and the six in between
        // are replaced by asterisks.
        Assert.Equal("123******01", sanal(satici)["kimlik_maskeli"]);
        // The field is present for a non-contract seller, but its value is null.
        Assert.Null(sanal(satici)["fason_bakiye_kg"]);
        Assert.Equal(1000m, sanal(fason)["fason_bakiye_kg"]);
    }

    [Fact]
    public void Malzeme_KodBuyukHarf_AtikTipiAtikSinifinda_ElementToplami_KritikStokKirmizi()
    {
        using var o = new Ortam();
        var app = o.App;
        var id = app.Kaydet("malzeme", new Kayit { ["kod"] = "fesi-ı", ["ad"] = "FeSi", ["sinif"] = "sarj", ["tip"] = "ferroalyaj", ["si"] = 75m, ["fe"] = 25.4m, ["kritik_stok_kg"] = 100m });
        // The code is uppercased with Turkish casing, so i becomes İ and ı becomes I.
        Assert.Equal("FESİ-I", app.Bul("malzeme", id)!.Metin("kod"));
        // No stock movements exist, so the stock is below kritik_stok_kg of 100 and the row is
        // shown red.
        Assert.Equal("kirmizi", app.Davranis.Renk("malzeme", app.Bul("malzeme", id)!, app));
        // A waste type (atik_) cannot be stored under the charge class sarj.
        Assert.Contains("Atık", Reddet(() => app.Kaydet("malzeme", new Kayit { ["kod"] = "C", ["ad"] = "Cüruf", ["sinif"] = "sarj", ["tip"] = "atik_curuf" })));
        // Element percentages of 60 + 41 = 101 exceed 100 and are rejected.
        Assert.Contains("100", Reddet(() => app.Kaydet("malzeme", new Kayit { ["kod"] = "X", ["ad"] = "X", ["cu"] = 60m, ["zn"] = 41m })));
    }

    [Fact]
    public void EndeksDegeri_BirimEndekstenGelir_GunBasinaTekDeger()
    {
        using var o = new Ortam();
        var app = o.App;
        var id = app.Kaydet("endeks_deger", new Kayit { ["endeks"] = "ELEKTRIK_PUANT", ["tarih"] = Gun(0), ["deger"] = 4.5m });
        // birim is filled from the chosen index, not from the input.
        Assert.Equal("TRY_kWh", app.Bul("endeks_deger", id)!.Metin("birim"));
        // Updating the same record's value is not treated as a duplicate of itself.
        app.Kaydet("endeks_deger", new Kayit { ["deger"] = 4.6m }, id);
        // A second record for the same index and day is refused.
        Assert.Contains("zaten", Reddet(() => app.Kaydet("endeks_deger", new Kayit { ["endeks"] = "ELEKTRIK_PUANT", ["tarih"] = Gun(0), ["deger"] = 4.7m })));
    }

    [Fact]
    public void FiyatOnerisi_DegisimYuzdesi_YoneticiOnayiParcayaVeAcikSipariseUygulanir_OnayliDegismez()
    {
        using var o = new Ortam();
        var app = o.App;
        var cari = app.Kaydet("cari", new Kayit { ["unvan"] = "Konya Tarım", ["cari_turu"] = "musteri" });
        var parca = Parca(app, cari, new Kayit { ["fiyat_tipi"] = "kg_endeksli", ["endeks"] = "HURDA_HMS", ["kg_fiyat"] = 100m });
        // An open order with one line for 10 pieces of the part.
        var sip = app.Kaydet("siparis", new Kayit { ["tarih"] = Gun(0), ["cari_id"] = cari }, null, [new Kayit { ["parca_id"] = parca, ["adet"] = 10, ["termin"] = Gun(20) }]);
        var oneri = app.Kaydet("fiyat_oneri", new Kayit { ["tarih"] = Gun(0), ["parca_id"] = parca, ["donem"] = "Kasım 2026", ["yeni_kg_fiyat"] = 110m, ["siparise_uygula"] = 1 });
        var f = app.Bul("fiyat_oneri", oneri)!;
        // eski_kg_fiyat is copied from the part's 100, and the change is (110 − 100) / 100 × 100 =
        // 10 %. A new proposal waits for approval.
        Assert.Equal((100m, 10m, "bekliyor"), (f.Ondalik("eski_kg_fiyat"), f.Ondalik("degisim_yuzde"), f.Metin("durum")));

        app.KullaniciOlustur("Burak Aydın", "satis@test", "x", "satis");
        Assert.True(app.Kimlik.GirisYap("satis@test", "x"));
        // A user logged in with the satis role cannot approve. After logout, the same approval
        // goes through.
        Assert.Contains("yönetici", Reddet(() => app.Kaydet("fiyat_oneri", new Kayit { ["durum"] = "onaylandi" }, oneri)));
        app.Kimlik.Cikis();
        app.Kaydet("fiyat_oneri", new Kayit { ["durum"] = "onaylandi" }, oneri);

        var p = app.Bul("parca", parca)!;
        // The unit price follows the kg price: 110 × 2 kg net = 220.
        Assert.Equal((110m, 220m), (p.Ondalik("kg_fiyat"), p.Ondalik("birim_fiyat")));
        var kalem = app.Kalemler("siparis", sip).Single();
        // Because siparise_uygula was set, the open order line is repriced: 110 × 2 kg × 10 pieces
        // = 2200. The order total follows.
        Assert.Equal((110m, 2200m), (kalem.Ondalik("kg_fiyat"), kalem.Ondalik("tutar")));
        Assert.Equal(2200m, app.Bul("siparis", sip)!.Ondalik("toplam_tutar"));
        // Exactly one fiyat_guncellendi log entry is written for the part.
        Assert.Equal(1, app.Db.DegerTam("SELECT COUNT(*) FROM `islem_log` WHERE `islem` = 'fiyat_guncellendi' AND `kayit_id` = ?", parca));
        // Once approved, the proposal can no longer be edited.
        Assert.Contains("Onaylanmış", Reddet(() => app.Kaydet("fiyat_oneri", new Kayit { ["yeni_kg_fiyat"] = 120m }, oneri)));
    }

    [Fact]
    public void SpektroAnaliz_SonucCeNumuneNo_PartininAnalizDurumu_SilinceYenilenir()
    {
        using var o = new Ortam();
        var app = o.App;
        var alasim = app.Kaydet("alasim", new Kayit { ["kod"] = "GJL-250", ["metal_grubu"] = "gri", ["sablon"] = "gri_250" });
        var firin = app.Kaydet("ekipman_takip", new Kayit { ["kod"] = "IND1", ["ad"] = "İndüksiyon 1", ["tur"] = "firin", ["kapasite_kg"] = 2000m });
        var parti = app.Kaydet("ergitme_parti", new Kayit { ["tarih"] = Gun(0), ["firin_id"] = firin, ["alasim_id"] = alasim });
        // Records an ocak_on sample taken dk minutes after midnight today, with carbon c and fixed
        // Si, P and Mn.
        long Analiz(decimal c, int dk) => app.Kaydet("spektro_analiz", new Kayit
        {
            ["ergitme_parti_id"] = parti, ["numune_turu"] = "ocak_on", ["saat"] = DateTime.Today.AddMinutes(dk).ToString("yyyy-MM-dd HH:mm:ss"),
            ["c"] = c, ["si"] = 2.1m, ["p"] = 0.06m, ["mn"] = 0.6m,
        });

        var ilk = app.Bul("spektro_analiz", Analiz(3.0m, 10))!;
        var no = app.Bul("ergitme_parti", parti)!.Metin("parti_no");
        // The analysis takes the batch's alloy. Its sample number is the batch number plus /N and
        // a running count. C at 3.0 fails the alloy template.
        Assert.Equal((alasim, "uygun_degil", no + "/N1"), (ilk.Tam("alasim_id"), ilk.Metin("sonuc"), ilk.Metin("numune_no")));
        Assert.Contains("C", ilk.Metin("sapan_elementler"));
        // A planned batch with a failing analysis is waiting for its correction.
        Assert.Equal("duzeltmede", app.Bul("ergitme_parti", parti)!.Metin("analiz_durumu"));

        var ikinci = app.Bul("spektro_analiz", Analiz(3.4m, 20))!;
        // CE matches C + (Si + P) / 3 = 3.4 + 2.16 / 3 = 4.12. The second sample gets /N2.
        Assert.Equal(("uygun", 4.12m, no + "/N2"), (ikinci.Metin("sonuc"), ikinci.Ondalik("ce"), ikinci.Metin("numune_no")));
        Assert.Equal("uygun", app.Bul("ergitme_parti", parti)!.Metin("analiz_durumu"));
        // Deleting the passing analysis recalculates the batch status from the remaining failing
        // one.
        app.Sil("spektro_analiz", ikinci.Id);
        Assert.Equal("duzeltmede", app.Bul("ergitme_parti", parti)!.Metin("analiz_durumu"));
    }

    [Fact]
    public void Teklif_GecerlilikOnBesGun_SipariseDonusmeElleYapilamaz()
    {
        using var o = new Ortam();
        var app = o.App;
        var cari = app.Kaydet("cari", new Kayit { ["unvan"] = "Konya Tarım", ["cari_turu"] = "musteri" });
        var t = app.Kaydet("teklif", new Kayit { ["tarih"] = "2026-03-10", ["cari_id"] = cari });
        // The validity date is set 15 days after the quote date, and a new quote starts as taslak.
        Assert.Equal(("2026-03-25", "taslak"), (app.Bul("teklif", t)!.Metin("gecerlilik_tarihi"), app.Bul("teklif", t)!.Metin("durum")));
        // The converted status can only be reached through the Siparişe dönüştür action, not by
        // saving the field.
        Assert.Contains("Siparişe dönüştür", Reddet(() => app.Kaydet("teklif", new Kayit { ["durum"] = "siparise_donustu" }, t)));
    }

    [Fact]
    public void Kayitlar_VarsayilanlarSatirRenkleriVeIslemKosullari()
    {
        using var o = new Ortam();
        var app = o.App;
        var d = app.Davranis;
        // The kdv_orani setting of 10 becomes the VAT rate of the purchase receipt created next.
        // Withholding 70 and stopaj 2 come from defaults.
        app.AyarYaz("kdv_orani", "10");
        var cari = app.Kaydet("cari", new Kayit { ["unvan"] = "Hurdacı", ["cari_turu"] = "hurda_saticisi,musteri", ["kdv_uygulamasi"] = "normal", ["aktif"] = 0 });
        var fis = app.Kaydet("hurda_alim", new Kayit { ["tarih"] = Gun(0), ["satici_id"] = cari });
        Assert.Equal((10m, 70m, 2m), (app.Bul("hurda_alim", fis)!.Ondalik("kdv_orani"), app.Bul("hurda_alim", fis)!.Ondalik("tevkifat_orani"), app.Bul("hurda_alim", fis)!.Ondalik("stopaj_orani")));
        var teklif = app.Kaydet("teklif", new Kayit { ["tarih"] = Gun(-30), ["cari_id"] = cari }, null, [new Kayit { ["parca_adi"] = "Kapak", ["net_agirlik_kg"] = 1m, ["siparis_adet"] = 1 }]);
        // A quote line without overhead or margin gets 6 per kg and 18 %.
        Assert.Equal((6m, 18m), (app.Kalemler("teklif", teklif)[0].Ondalik("genel_gider_kg"), app.Kalemler("teklif", teklif)[0].Ondalik("kar_marji_yuzde")));
        app.KullaniciOlustur("Hasan Ateş", "ocak@test", "x", "ocakci");
        app.Kimlik.GirisYap("ocak@test", "x");
        // The furnace and alloy are written with Db.Ekle rather than Kaydet.
        var firin = app.Db.Ekle("ekipman_takip", new Kayit { ["kod"] = "P1", ["ad"] = "Pota 1", ["tur"] = "firin" });
        var alasim = app.Db.Ekle("alasim", new Kayit { ["kod"] = "GJL-250", ["metal_grubu"] = "gri" });
        var parti = app.Kaydet("ergitme_parti", new Kayit { ["tarih"] = Gun(0), ["firin_id"] = firin, ["alasim_id"] = alasim });
        // The logged-in user's name fills the batch's ocakci field.
        Assert.Equal("Hasan Ateş", app.Bul("ergitme_parti", parti)!.Metin("ocakci"));
        app.Kimlik.Cikis();

        string Renk(string t, long id) => d.Renk(t, app.Bul(t, id)!, app);
        // Asks whether the table's first registered action (index 0) is available for the record.
        bool Islem(string t, long id) => d.IslemUygun(t, 0, app.Bul(t, id)!, app);
        var sip = app.Kaydet("siparis", new Kayit { ["tarih"] = Gun(-20), ["cari_id"] = cari, ["termin"] = Gun(-1) });
        // An inactive cari is grey, the new receipt is yellow, and the quote dated 30 days ago,
        // past its 15-day validity, is red.
        Assert.Equal(("gri", "sari", "kirmizi"), (Renk("cari", cari), Renk("hurda_alim", fis), Renk("teklif", teklif)));
        Assert.True(Islem("teklif", teklif) && Islem("siparis", sip) && Islem("ergitme_parti", parti) && Islem("ekipman_takip", firin));
        app.Kaydet("ergitme_parti", new Kayit { ["durum"] = "iptal" }, parti);
        app.Kaydet("siparis", new Kayit { ["durum"] = "iptal" }, sip);
        // Cancelling turns the order and the batch grey and disables their first action.
        Assert.Equal(("gri", "gri"), (Renk("siparis", sip), Renk("ergitme_parti", parti)));
        Assert.False(Islem("siparis", sip) || Islem("ergitme_parti", parti));
        var parca = Parca(app, cari, new Kayit { ["fiyat_tipi"] = "kg_sabit" });
        // For a part priced kg_sabit, the part's first action is not available.
        Assert.False(Islem("parca", parca));
    }

    [Fact]
    public void OzDenetimler_HepsiGecer_VeritabaninaKayitBirakmaz()
    {
        using var o = new Ortam();
        var app = o.App;
        // Exactly four self-checks are registered and each must pass; its Ad is the failure
        // message.
        Assert.Equal(4, app.Davranis.Testler.Count);
        Assert.All(app.Davranis.Testler, t => Assert.True(t.Kontrol(app), t.Ad));
        // Empty malzeme and alasim tables show the checks left no rows behind.
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `malzeme`") + app.Db.DegerTam("SELECT COUNT(*) FROM `alasim`"));
    }

    [Fact]
    public void Demo_TemizVeritabanindaSonunaKadarCalisir_TutarliVeriBirakir()
    {
        var app = _demo;
        // Stock is what the movements add up to (own stock only).
        foreach (var m in app.Listele("malzeme", new Kosul()))
            Assert.Equal(app.Db.DegerOndalik("SELECT COALESCE(SUM(CASE WHEN `yon` = 'giris' THEN `miktar_kg` ELSE -`miktar_kg` END),0) FROM `stok_hareket` WHERE `malzeme_id` = ? AND COALESCE(`sahip_cari_id`,0) = 0", m.Id), m.Ondalik("stok_kg"));
        // Each furnace's meter runs on: a batch starts where the one created before it ended.
        foreach (var firin in app.Db.KolonTam("SELECT DISTINCT `firin_id` FROM `ergitme_parti`"))
        {
            // Only batches with a starting meter value, in creation order.
            var partiler = app.Listele("ergitme_parti", new Kosul { ["firin_id"] = firin, ["kwh_sayac_ilk !="] = null }, "id ASC");
            for (var i = 1; i < partiler.Count; i++)
                Assert.Equal(partiler[i - 1].Ondalik("kwh_sayac_son"), partiler[i].Ondalik("kwh_sayac_ilk"));
        }
        // Closed batches posted their charge; every batch's poured liquid is its lots' liquid.
        foreach (var p in app.Listele("ergitme_parti", new Kosul()))
        {
            // dokulen_sivi_kg equals the sum of kullanilan_sivi_kg over the batch's lots.
            Assert.Equal(app.Db.DegerOndalik("SELECT COALESCE(SUM(`kullanilan_sivi_kg`),0) FROM `dokum_kayit` WHERE `ergitme_parti_id` = ?", p.Id), p.Ondalik("dokulen_sivi_kg"));
            if (p.Metin("durum") == "kapandi")
                Assert.True(app.Db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `kaynak_turu` = 'ergitme_parti' AND `kaynak_id` = ? AND `hareket_turu` = 'cikis_sarj'", p.Id) > 0);
        }
        // Lots and order lines carry what was shipped.
        foreach (var l in app.Listele("dokum_kayit", new Kosul()))
            Assert.Equal(app.Db.DegerTam("SELECT COALESCE(SUM(k.`adet`),0) FROM `sevkiyat_kalem` k JOIN `sevkiyat` s ON s.`id` = k.`sevkiyat_id` WHERE k.`dokum_kayit_id` = ? AND s.`tur` = 'sevk' AND s.`durum` != 'iptal'", l.Id), l.Tam("sevk_edilen"));
        // Each of the two customers with a faulty first shipment sent a return.
        foreach (var unvan in new[] { "Selçuk Fren Sistemleri A.Ş.", "Mevlana Otomotiv Yan Sanayi A.Ş." })
            Assert.Equal(1, app.Db.DegerTam("SELECT COUNT(*) FROM `sevkiyat` s JOIN `cari` c ON c.`id` = s.`cari_id` WHERE s.`tur` = 'musteri_iadesi' AND c.`unvan` = ?", unvan));
        // Remaining quantity never goes negative: 10 ordered and 12 shipped gives 0, and 10
        // ordered and 4 shipped gives 6.
        Assert.All(app.Db.Satirlar("SELECT * FROM `siparis_kalem`"), k => Assert.Equal(Math.Max(0, k.Tam("adet") - k.Tam("sevk_edilen")), k.Tam("kalan")));
        // The first quote became the first order, and the approved price proposal reached its part.
        var teklif = app.Db.Satir("SELECT * FROM `teklif` ORDER BY `id` LIMIT 1")!;
        Assert.Equal("siparise_donustu", teklif.Metin("durum"));
        // The quote and its order point at each other.
        Assert.Equal(teklif.Id, app.Bul("siparis", teklif.Tam("siparis_id"))!.Tam("teklif_id"));
        var onay = app.Listele("fiyat_oneri", new Kosul { ["durum"] = "onaylandi" }).Single();
        // The single approved proposal's new kg price is now the part's kg price.
        Assert.Equal(onay.Ondalik("yeni_kg_fiyat"), app.Bul("parca", onay.Tam("parca_id"))!.Ondalik("kg_fiyat"));
        // Every schema table has at least one demo row; the table name is the failure message.
        Assert.All(app.Sema.Tablolar.Keys, t => Assert.True(app.Db.DegerTam("SELECT COUNT(*) FROM `" + t + "`") > 0, t));
    }

    [Fact]
    public void EkranSenaryolari_KayitliSayfaVeyaRaporuVarOlanKayitlaAcar()
    {
        var app = _demo;
        var tablolar = new Dictionary<string, string> { ["parti"] = "ergitme_parti", ["lot"] = "dokum_kayit", ["alasim"] = "alasim", ["firin"] = "ekipman_takip", ["cari"] = "cari" };
        // The parameters each target reads (its Ciz): a scenario may pass only these.
        var okunan = new Dictionary<string, string[]>
        {
            ["ocak-basi"] = ["parti", "firin"], ["sarj-hesabi"] = ["alasim", "firin", "sivi", "ie", "hesapla"], ["kontrol-giris"] = ["lot"],
            ["endeks-fiyat"] = ["hesapla"], ["teklif-donustur"] = ["v", "id", "teklif"], ["dis-ret"] = ["cari", "bas", "bit"],
        };
        // A new sector instance builds the scenarios against the demo data, and there must be six.
        var senaryolar = new PotaBasiSektoru().EkranSenaryolari(app).ToList();
        Assert.Equal(6, senaryolar.Count);
        foreach (var s in senaryolar)
        {
            // Hedef starts with a two-character prefix. s: means a page and anything else a
            // report, and the rest is the target code.
            var kod = s.Hedef[2..];
            Assert.True(s.Hedef.StartsWith("s:") ? app.Davranis.Sayfalar.ContainsKey(kod) : app.Davranis.Raporlar.ContainsKey(kod), s.Ad);
            var p = SayfaBaglami.Parametrele(s.Parametreler);
            // Each parsed parameter must be one the target reads.
            Assert.All(p.Keys, k => Assert.Contains(k, okunan[kod]));
            var b = new SayfaBaglami(kod, p);
            // Parameters that name a record must carry an id that exists in its table.
            foreach (var (ad, tablo) in tablolar.Where(t => p.ContainsKey(t.Key)))
                Assert.NotNull(app.Bul(tablo, Cevir.Tam(p[ad])));
            // If the context derives an entity, its id must also resolve to a record.
            if (b.Varlik != null)
                Assert.NotNull(app.Bul(b.Varlik, b.Id ?? 0));
        }
    }
}
