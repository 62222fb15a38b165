/*
 * Record rules are checked by saving and deleting records through app.Kaydet and app.Sil in a new
 * environment for each test. Kaydet takes a table name, a header record, an optional id (null
 * makes a new record, an id updates that record) and an optional list of lines. The builders below
 * chain ids: Kur makes the shared customer, return material, alloy, furnace and part, and every
 * later builder takes those ids from the Temel record it returns. Tests then save orders, work
 * orders, batches, pours, inspections and shipments in order, and check derived fields, statuses
 * and row colours. Refusals are caught by Reddet and matched on their message text.
 */
using System.Globalization;
using CY.Veri;
using PotaBasi;
using Xunit;

namespace PotaBasi.Tests;

/// <summary>
/// The record rules of alloys, parts, pattern movements, equipment, orders, work orders and casting
/// lots, through app.Kaydet / app.Sil with the sector's own registrations and the registry's row
/// colours, on records built here.
/// </summary>
public class KayitKurallariTestleri
{
    // ---- record builders -------------------------------------------------------------------
    sealed record Temel(long Cari, long Alasim, long Donus, long Firin, long Parca);

    /// <summary>A customer, a grey-iron alloy (C 3.1–3.5, Fe the remainder) with its return material, a furnace and part P-1.</summary>
    static Temel Kur(Uygulama app)
    {
        // The customer is saved first because both the part and every order point back to its id.
        var cari = app.Kaydet("cari", new Kayit { ["unvan"] = "Acar Makina A.Ş.", ["cari_turu"] = "musteri", ["kisi_turu"] = "tuzel" });
        // The return material is saved before the alloy because the alloy header stores its id.
        // The inspection and deletion tests read this material's stock_kg to see how much metal
        // came back from pours.
        var donus = app.Kaydet("malzeme", new Kayit { ["kod"] = "DON", ["ad"] = "Dönüş GJL", ["sinif"] = "sarj", ["tip"] = "donus_yolluk" });
        // The fourth argument is the alloy's element lines. The fe line has no limits and is only
        // flagged with kalan_mi, while c carries the 3.1–3.5 range that the deviation test breaks
        // with 2.6.
        var alasim = app.Kaydet("alasim", new Kayit { ["kod"] = "GJL-250", ["metal_grubu"] = "gri", ["donus_malzeme_id"] = donus },
            null, [new Kayit { ["element"] = "c", ["min_yuzde"] = 3.1m, ["max_yuzde"] = 3.5m }, new Kayit { ["element"] = "fe", ["kalan_mi"] = 1 }]);
        // Every batch made by Parti uses this furnace, and the lining-limit check updates this
        // same record.
        var firin = app.Kaydet("ekipman_takip", new Kayit { ["kod"] = "T5", ["ad"] = "Fırın T5", ["tur"] = "firin" });
        // The part is built last because it needs both the customer id and the alloy id.
        return new Temel(cari, alasim, donus, firin, Parca(app, cari, alasim, "P-1"));
    }

    /// <summary>6.2 kg net, 4 cavities, 33 kg per mould, 5 % target scrap, 64 per kg, 100 moulds carried over.</summary>
    static long Parca(Uygulama app, long cari, long alasim, string no, Kayit? ek = null) => app.Kaydet("parca", Ile(new Kayit
    {
        ["parca_no"] = no, ["cari_id"] = cari, ["alasim_id"] = alasim, ["net_agirlik_kg"] = 6.2m, ["goz_sayisi"] = 4, ["kalip_dokum_agirligi_kg"] = 33m,
        ["hedef_fire_yuzde"] = 5m, ["fiyat_tipi"] = "kg_sabit", ["kg_fiyat"] = 64m, ["model_durum"] = "kullanima_hazir", ["model_sahiplik"] = "musteri_mali",
        ["raf_konumu"] = "A-1", ["devir_kalip"] = 100,
    }, ek));

    /// <summary>
    /// The 1000 kg default is the liquid figure behind the pour-limit arithmetic in the pour tests.
    /// </summary>
    static long Parti(Uygulama app, Temel t, decimal sivi = 1000m) =>
        app.Kaydet("ergitme_parti", new Kayit { ["tarih"] = Tr.Bugun(), ["firin_id"] = t.Firin, ["alasim_id"] = t.Alasim, ["durum"] = "ergitiliyor", ["sivi_metal_kg"] = sivi });

    /// <summary>
    /// Each tuple becomes one order line, in argument order, so tests can read lines back by index.
    /// The day count becomes a due date relative to today.
    /// </summary>
    static long Siparis(Uygulama app, Temel t, params (long Parca, long Adet, int Gun)[] kalemler) =>
        app.Kaydet("siparis", new Kayit { ["tarih"] = Tr.Bugun(), ["cari_id"] = t.Cari },
            null, kalemler.Select(k => new Kayit { ["parca_id"] = k.Parca, ["adet"] = k.Adet, ["termin"] = Gun(k.Gun) }).ToList());

    /// <summary>
    /// A null order id leaves the work order unattached. The model-readiness test passes
    /// "kaliplamada" as the status so that the check also runs when a record is created.
    /// </summary>
    static long IsEmri(Uygulama app, long parca, long adet, long? siparis = null, string durum = "planlandi") =>
        app.Kaydet("is_emri", new Kayit { ["parca_id"] = parca, ["planlanan_adet"] = adet, ["siparis_id"] = siparis, ["plan_tarihi"] = Tr.Bugun(), ["durum"] = durum });

    /// <summary>A pour given only its batch, work order and mould count; the part comes from the work order.</summary>
    static long Dok(Uygulama app, long parti, long isEmri, long kalip, Kayit? ek = null) =>
        app.Kaydet("dokum_kayit", Ile(new Kayit { ["tarih"] = Tr.Simdi(), ["ergitme_parti_id"] = parti, ["is_emri_id"] = isEmri, ["kalip_adedi"] = kalip }, ek));

    /// <summary>
    /// Inspection is an update of an existing pour, so the lot id goes in the id position. The
    /// defect list becomes the pour's lines, and with no defects given that list is empty.
    /// </summary>
    static void Kontrol(Uygulama app, long lot, long adet, params (string Kod, long Adet)[] hatalar) =>
        app.Kaydet("dokum_kayit", new Kayit { ["kontrol_edilen_adet"] = adet, ["kontrol_eden"] = "Elif Kaya", ["kontrol_tarihi"] = Tr.Bugun() },
            lot, hatalar.Select(h => new Kayit { ["hata_kodu"] = h.Kod, ["adet"] = h.Adet }).ToList());

    /// <summary>
    /// The part id is read back from the stored pour because Dok never sets it, so the shipment
    /// line gets whatever part the pour took from its work order.
    /// </summary>
    static long Sevk(Uygulama app, Temel t, long siparis, long lot, long adet) =>
        app.Kaydet("sevkiyat", new Kayit { ["tur"] = "sevk", ["tarih"] = Tr.Simdi(), ["cari_id"] = t.Cari, ["siparis_id"] = siparis },
            null, [new Kayit { ["dokum_kayit_id"] = lot, ["parca_id"] = app.Bul("dokum_kayit", lot)!["parca_id"], ["adet"] = adet, ["birim_kg"] = 6.2m }]);

    /// <summary>
    /// Fields in ek overwrite the builder's defaults of the same name and add any others. The same
    /// instance k is returned, changed in place.
    /// </summary>
    static Kayit Ile(Kayit k, Kayit? ek)
    {
        // A null ek becomes an empty sequence, so the loop body, and with it the ek! dereference,
        // never runs.
        foreach (var a in ek?.Alanlar ?? [])
            k[a] = ek![a];
        return k;
    }

    /// <summary>
    /// Invariant culture keeps the yyyy-MM-dd text the same on any machine, so it compares equal
    /// with stored dates. A negative fark gives a past date.
    /// </summary>
    static string Gun(int fark) => DateTime.Today.AddDays(fark).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Assert.Throws passes only when the exact type Hata is thrown, not a subclass, and returns
    /// that exception so its message can be matched.
    /// </summary>
    static string Reddet(Action islem) => Assert.Throws<Hata>(islem).Message;

    // ---- alasim ------------------------------------------------------------------------------

    [Fact]
    public void Alasim_SablonluVeKalemsizKaydedilince_KalemlerSablondanGelir_VerilenKalemlereDokunulmaz()
    {
        // Each test builds its own environment and disposes it at the end of the using scope, so
        // no records carry over between tests.
        using var o = new Ortam();
        var app = o.App;
        // Only a template name is given and no lines, so every line the assertions below read must
        // come from the template.
        var id = app.Kaydet("alasim", new Kayit { ["kod"] = "CuSn10", ["sablon"] = "cusn10" });
        var kalemler = app.Kalemler("alasim", id);
        // The expected order is sn first and cu last, which is why index 0 is taken as the sn
        // line.
        Assert.Equal(new[] { "sn", "zn", "pb", "ni", "p", "fe", "cu" }, kalemler.Select(k => k.Metin("element")));
        var sn = kalemler[0];
        Assert.Equal((9m, 10m, 11m, 98m), (sn.Ondalik("min_yuzde"), sn.Ondalik("hedef_yuzde"), sn.Ondalik("max_yuzde"), sn.Ondalik("verim_yuzde")));
        Assert.Equal(new[] { "cu" }, kalemler.Where(k => k.Bool("kalan_mi")).Select(k => k.Metin("element")));

        // A header-only save keeps the lines; an empty line list is filled again from the template.
        app.Kaydet("alasim", new Kayit { ["ad"] = "Kalay bronzu" }, id);
        Assert.Equal(7, app.Kalemler("alasim", id).Count);
        // An explicit empty list is sent here, as opposed to no list argument at all in the save
        // just before it.
        app.Kaydet("alasim", new Kayit(), id, new List<Kayit>());
        Assert.Equal(7, app.Kalemler("alasim", id).Count);

        // Lines are given together with the template, so only the single typed sn line may remain.
        var elle = app.Kaydet("alasim", new Kayit { ["kod"] = "Özel", ["sablon"] = "cusn10" }, null, [new Kayit { ["element"] = "sn", ["min_yuzde"] = 5m }]);
        Assert.Equal(new[] { "sn" }, app.Kalemler("alasim", elle).Select(k => k.Metin("element")));
    }

    // ---- parca -------------------------------------------------------------------------------

    [Fact]
    public void Parca_BeklenenRandimanBirimFiyatVeModelSayaci_FiyatTipineGore()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = Kur(app);
        var p = app.Bul("parca", t.Parca)!;
        // 6.2 kg × 4 cavities / 33 kg = 75.15 %; 64 × 6.2 = 396.80; the counter starts at the carried-over moulds.
        Assert.Equal((75.2m, 396.80m, 100L), (p.Ondalik("beklenen_randiman_yuzde"), p.Ondalik("birim_fiyat"), p.Tam("toplam_kalip")));

        // A goz_sayisi of 0 and a kg price of 50 are both supplied on purpose: under adet_sabit
        // the stored kg price is expected to be dropped, and the zero cavity count is treated as
        // one.
        var adet = Parca(app, t.Cari, t.Alasim, "P-2", new Kayit { ["fiyat_tipi"] = "adet_sabit", ["kg_fiyat"] = 50m, ["birim_fiyat"] = 1180m, ["goz_sayisi"] = 0 });
        p = app.Bul("parca", adet)!;
        Assert.Null(p["kg_fiyat"]);
        // Yield is held to one decimal: 18.788 % becomes 18.8 %, just as 75.15 % became 75.2 % for
        // P-1.
        Assert.Equal(1180m, p.Ondalik("birim_fiyat"));
        // No cavity count counts as one: 6.2 / 33.
        Assert.Equal(18.8m, p.Ondalik("beklenen_randiman_yuzde"));
    }

    // ---- model_hareket -----------------------------------------------------------------------

    [Fact]
    public void ModelHareket_SonHareketModelDurumunuVeRafiBelirler()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = Kur(app);
        // Each movement is dated fark days from today, so the tests can enter movements out of
        // date order.
        long Hareket(string tur, int gun, Kayit? ek = null) =>
            app.Kaydet("model_hareket", Ile(new Kayit { ["tarih"] = Gun(gun), ["tur"] = tur, ["parca_id"] = t.Parca }, ek));
        string Durum() => app.Bul("parca", t.Parca)!.Metin("model_durum");

        // The repair dispatch dated 10 days ago is the newest movement so far, so the part takes
        // the tamirde state.
        var h = Hareket("tamire_gonderim", -10);
        Assert.Equal("tamirde", Durum());
        // No customer is given on the movement, so the expected cari_id is the part's own
        // customer.
        Assert.Equal(t.Cari, app.Bul("model_hareket", h)!.Tam("cari_id"));
        Assert.False(string.IsNullOrEmpty(app.Bul("model_hareket", h)!.Metin("tutanak_no")));

        // This return, 5 days ago, is newer than the dispatch 10 days ago, so both its state and
        // its shelf B-2 are taken over.
        Hareket("tamirden_donus", -5, new Kayit { ["raf_konumu"] = "B-2" });
        var p = app.Bul("parca", t.Parca)!;
        Assert.Equal(("kullanima_hazir", "B-2"), (p.Metin("model_durum"), p.Metin("raf_konumu")));
        // A movement entered late with an older date leaves the newer state alone.
        Hareket("tamire_gonderim", -20);
        Assert.Equal("kullanima_hazir", Durum());

        // A return to the customer dated yesterday is now the newest movement, so it sets the
        // state.
        Hareket("musteriye_iade", -1);
        Assert.Equal("musteriye_iade", Durum());
    }

    // ---- ekipman_takip -----------------------------------------------------------------------

    [Fact]
    public void Ekipman_SonrakiTarihPeriyottan_SatirRengiKalanGunVeAstarSayacindan()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = Kur(app);
        var bugun = DateTime.Today;
        // A new code is drawn on each call so that several equipment records can be made in one
        // test.
        Kayit Ekipman(DateTime? son, long periyot, Kayit? ek = null) => app.Bul("ekipman_takip", app.Kaydet("ekipman_takip", Ile(new Kayit
        {
            ["kod"] = "E" + Guid.NewGuid().ToString("N")[..5], ["ad"] = "Kantar", ["tur"] = "kantar",
            ["son_islem_tarihi"] = son?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["periyot_ay"] = periyot,
        }, ek)))!;
        // The record is read again by id so that the colour is worked out from the stored, derived
        // fields.
        string Renk(Kayit e) => app.Davranis.Renk("ekipman_takip", app.Bul("ekipman_takip", e.Id)!, app);

        // The last job was 12 months ago plus 10 days, with a 12-month period, so the next date
        // falls 10 days ahead. The assertions expect that date and the yellow (sari) colour.
        var yakin = Ekipman(bugun.AddMonths(-12).AddDays(10), 12);
        Assert.Equal(bugun.AddMonths(-12).AddDays(10).AddMonths(12).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), yakin.Metin("sonraki_tarih"));
        Assert.Equal("sari", Renk(yakin));
        // Thirteen months back with a 12-month period puts the next date a month in the past,
        // which is expected to give red (kirmizi).
        Assert.Equal("kirmizi", Renk(Ekipman(bugun.AddMonths(-13), 12)));
        // Done today, the next date is a year away and no colour is expected.
        Assert.Null(Renk(Ekipman(bugun, 12)));
        // The same overdue dates as the red case, but aktif = 0 is expected to give grey (gri)
        // instead.
        Assert.Equal("gri", Renk(Ekipman(bugun.AddMonths(-13), 12, new Kayit { ["aktif"] = 0 })));
        // Without a period a next date typed in stays as entered.
        Assert.Equal(Gun(200), Ekipman(null, 0, new Kayit { ["sonraki_tarih"] = Gun(200) }).Metin("sonraki_tarih"));

        // Furnace lining: red once the batches since relining reach the limit.
        app.Kaydet("ekipman_takip", new Kayit { ["astar_parti_limiti"] = 2 }, t.Firin);
        // With a lining limit of 2, one batch is still below the limit and no colour is expected.
        Parti(app, t);
        Assert.Null(Renk(app.Bul("ekipman_takip", t.Firin)!));
        // The second batch reaches the limit of 2, so red is expected.
        Parti(app, t);
        Assert.Equal("kirmizi", Renk(app.Bul("ekipman_takip", t.Firin)!));
    }

    // ---- siparis -----------------------------------------------------------------------------

    [Fact]
    public void Siparis_KalemVeBelgeToplamlari_TeklifBagi_IsEmriVeSevkiyatSilmeyiEngeller()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = Kur(app);
        // P-2 uses fixed per-piece pricing at 1180, so its order line keeps that price instead of
        // a kg-based one.
        var adetli = Parca(app, t.Cari, t.Alasim, "P-2", new Kayit { ["fiyat_tipi"] = "adet_sabit", ["birim_fiyat"] = 1180m });
        var sid = Siparis(app, t, (t.Parca, 100, 5), (adetli, 10, 2));
        var s = app.Bul("siparis", sid)!;
        var k = app.Kalemler("siparis", sid);
        // kg pricing: 64 × 6.2 = 396.80 a piece; fixed pricing keeps 1180.
        Assert.Equal((396.80m, 39680m, 620m, 100L), (k[0].Ondalik("birim_fiyat"), k[0].Ondalik("tutar"), k[0].Ondalik("toplam_kg"), k[0].Tam("kalan")));
        // 10 × 1180 = 11800 and 10 × 6.2 = 62 kg.
        Assert.Equal((1180m, 11800m, 62m), (k[1].Ondalik("birim_fiyat"), k[1].Ondalik("tutar"), k[1].Ondalik("toplam_kg")));
        // Header totals are the line sums: 39680 + 11800 = 51480 and 620 + 62 = 682 kg. The due
        // date is the earlier of the two, Gun(2).
        Assert.Equal((51480m, 682m, "acik", Gun(2)), (s.Ondalik("toplam_tutar"), s.Ondalik("toplam_kg"), s.Metin("durum"), s.Metin("termin")));

        // Quote link: the order from a quote marks the quote converted; a second conversion fails.
        var teklif = app.Kaydet("teklif", new Kayit { ["cari_id"] = t.Cari, ["durum"] = "kabul" });
        Kayit Teklif() => app.Bul("teklif", teklif)!;
        // The order carries teklif_id, and the rule under test is keyed on that field.
        long TekliftenSiparis() => app.Kaydet("siparis", new Kayit { ["cari_id"] = t.Cari, ["teklif_id"] = teklif }, null, [new Kayit { ["parca_id"] = t.Parca, ["adet"] = 5 }]);
        var ilk = TekliftenSiparis();
        Assert.Equal((ilk, "siparise_donustu"), (Teklif().Tam("siparis_id"), Teklif().Metin("durum")));
        Assert.Contains("zaten", Reddet(() => TekliftenSiparis()));
        // Deleting that order frees the quote for another conversion.
        app.Sil("siparis", ilk);
        // After the order is deleted, the quote's link reads as 0 and its status is back to kabul.
        Assert.Equal((0L, "kabul"), (Teklif().Tam("siparis_id"), Teklif().Metin("durum")));
        var ikinci = TekliftenSiparis();
        Assert.Equal(ikinci, Teklif().Tam("siparis_id"));

        // A work order that points at the second order is enough to block deleting that order.
        IsEmri(app, t.Parca, 5, ikinci);
        Assert.Contains("iş emri", Reddet(() => app.Sil("siparis", ikinci)));
        // A shipment with no lines but pointing at the first order blocks deleting the first
        // order.
        app.Kaydet("sevkiyat", new Kayit { ["tur"] = "sevk", ["cari_id"] = t.Cari, ["siparis_id"] = sid });
        Assert.Contains("sevkiyat", Reddet(() => app.Sil("siparis", sid)));
        // The refused delete leaves the order stored.
        Assert.NotNull(app.Bul("siparis", sid));
    }

    [Fact]
    public void SiparisYenile_UretilenSevkEdilenKalanVeDurum_AyniParcaKalemleriTerminSirasiyla()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = Kur(app);
        var sid = Siparis(app, t, (t.Parca, 10, 9), (t.Parca, 20, 1));
        string Durum() => app.Bul("siparis", sid)!.Metin("durum");
        (long Sevk, long Uretilen, long Kalan)[] Kalemler() =>
            app.Kalemler("siparis", sid).Select(k => (k.Tam("sevk_edilen"), k.Tam("uretilen_saglam"), k.Tam("kalan"))).ToArray();

        // A live work order tied to the order moves the order to uretimde. Cancelling that work
        // order drops it back to acik, and replanning restores uretimde.
        var ie = IsEmri(app, t.Parca, 30, sid);
        Assert.Equal("uretimde", Durum());
        app.Kaydet("is_emri", new Kayit { ["durum"] = "iptal" }, ie);
        Assert.Equal("acik", Durum());
        app.Kaydet("is_emri", new Kayit { ["durum"] = "planlandi" }, ie);
        Assert.Equal("uretimde", Durum());

        // 40 poured, 3 scrapped: 37 sound go to the earlier-due line first, the rest to the last line.
        var lot = Dok(app, Parti(app, t), ie, 10);
        Kontrol(app, lot, 40, ("k01", 3));
        Assert.Equal(new[] { (0L, 17L, 10L), (0L, 20L, 20L) }, Kalemler());

        var sevk = Sevk(app, t, sid, lot, 20);
        Assert.Equal(new[] { (0L, 17L, 10L), (20L, 20L, 0L) }, Kalemler());
        var s = app.Bul("siparis", sid)!;
        // The header due date follows the earliest line still open.
        Assert.Equal(("kismi_sevk", Gun(9)), (s.Metin("durum"), s.Metin("termin")));

        var son = Sevk(app, t, sid, lot, 10);
        Assert.Equal("tamamlandi", Durum());
        Assert.Equal(new[] { (10L, 17L, 0L), (20L, 20L, 0L) }, Kalemler());
        // A cancelled shipment no longer counts.
        app.Kaydet("sevkiyat", new Kayit { ["durum"] = "iptal" }, son);
        Assert.Equal(("kismi_sevk", 10L), (Durum(), Kalemler()[0].Kalan));
        // A cancelled order stays cancelled whatever moves.
        app.Kaydet("siparis", new Kayit { ["durum"] = "iptal" }, sid);
        // Deleting the first shipment still updates the line (20 kalan again), but the header
        // status stays iptal.
        app.Sil("sevkiyat", sevk);
        Assert.Equal("iptal", Durum());
        Assert.Equal(20L, Kalemler()[1].Kalan);
    }

    [Fact]
    public void Sevkiyat_KalemTutariAdetCarpiBirimFiyat_ToplamKalemlerden_HerKaydetmede()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = Kur(app);
        // An order for 30 pieces. The shipment lines below take their price from it when no unit
        // price is typed.
        var sid = Siparis(app, t, (t.Parca, 30, 5));
        // 10 moulds × 4 cavities = 40 pieces poured for the work order.
        var lot = Dok(app, Parti(app, t), IsEmri(app, t.Parca, 30, sid), 10);
        // No defects are given, so all 40 pieces count as sound and can be shipped.
        Kontrol(app, lot, 40);
        // A null unit price leaves the price to be filled from the order's part pricing.
        Kayit Satir(long adet, decimal? birimFiyat = null) =>
            new() { ["dokum_kayit_id"] = lot, ["parca_id"] = t.Parca, ["adet"] = adet, ["birim_kg"] = 6.2m, ["birim_fiyat"] = birimFiyat };
        // The lines' amounts, then the shipment total.
        decimal[] Tutarlar(long id) => [.. app.Kalemler("sevkiyat", id).Select(k => k.Ondalik("tutar")), app.Bul("sevkiyat", id)!.Ondalik("toplam_tutar")];

        // 64 per kg from the order × 6.2 kg = 396.80 a piece.
        var sevk = app.Kaydet("sevkiyat", new Kayit { ["tur"] = "sevk", ["cari_id"] = t.Cari, ["siparis_id"] = sid }, null, [Satir(10), Satir(5)]);
        // 10 × 396.80 = 3968 and 5 × 396.80 = 1984, for a total of 5952.
        Assert.Equal(new[] { 3968m, 1984m, 5952m }, Tutarlar(sevk));
        // The stored first line comes back with a new count; the second line is removed.
        var ilk = app.Kalemler("sevkiyat", sevk)[0];
        ilk["adet"] = 5;
        // The list holds only the first line, so the second line is removed and the total drops to
        // that single line's 1984.
        app.Kaydet("sevkiyat", new Kayit(), sevk, [ilk]);
        Assert.Equal(new[] { 1984m, 1984m }, Tutarlar(sevk));
        // A typed unit price: 2 × 400.
        app.Kaydet("sevkiyat", new Kayit(), sevk, [ilk, Satir(2, 400m)]);
        // 1984 from the changed first line plus 800 from the typed price gives 2784.
        Assert.Equal(new[] { 1984m, 800m, 2784m }, Tutarlar(sevk));
    }

    // ---- is_emri -----------------------------------------------------------------------------

    [Fact]
    public void IsEmri_AlasimGerekliKalipVeSivi_ModelHazirOlmadanKaliplamaYok()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = Kur(app);
        // 1200 / 0.95 = 1263.2 pieces, and / 4 cavities = 315.8, which rounds up to 316 moulds.
        // 316 × 33 kg = 10428 kg. The alloy is taken from the part.
        var ie = app.Bul("is_emri", IsEmri(app, t.Parca, 1200))!;
        // ceil(1200 / 0.95 / 4) = 316 moulds × 33 kg.
        Assert.Equal((t.Alasim, 316L, 10428m, 0L), (ie.Tam("alasim_id"), ie.Tam("gerekli_kalip"), ie.Ondalik("gerekli_sivi_kg"), ie.Tam("dokulen_kalip")));
        // An exact quotient is not rounded up; no cavities counts as one; scrap is capped at 90 %.
        Assert.Equal((100L, 7L, 0L, 10L), (Pb.GerekliKalip(95, 5m, 1), Pb.GerekliKalip(7, 0m, 0), Pb.GerekliKalip(0, 5m, 4), Pb.GerekliKalip(1, 95m, 1)));

        // The part's model state is tamir_gerekli, not ready for use.
        var bozuk = Parca(app, t.Cari, t.Alasim, "P-2", new Kayit { ["model_durum"] = "tamir_gerekli" });
        // Planning a work order for a part whose model is not ready is allowed; the refusal only
        // applies to moulding.
        var plan = IsEmri(app, bozuk, 10);
        // Moving an existing work order to kaliplamada is refused while the model is not ready.
        Assert.Contains("kullanıma hazır değil", Reddet(() => app.Kaydet("is_emri", new Kayit { ["durum"] = "kaliplamada" }, plan)));
        // Creating a work order directly in kaliplamada is refused in the same way.
        Assert.Contains("kullanıma hazır değil", Reddet(() => IsEmri(app, bozuk, 10, null, "kaliplamada")));
        // The same status change passes for the ready part P-1.
        app.Kaydet("is_emri", new Kayit { ["durum"] = "kaliplamada" }, IsEmri(app, t.Parca, 10));
    }

    // ---- dokum_kayit -------------------------------------------------------------------------

    [Fact]
    public void Dokum_LotNoParcaVeSivi_SiviSiniri_PartiIsEmriVeModelSayaciYenilenir()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = Kur(app);
        var parti = Parti(app, t);
        var ie = IsEmri(app, t.Parca, 40);
        // 10 moulds are poured into the new batch. No part is given, so it must come from the work
        // order.
        var lot = app.Bul("dokum_kayit", Dok(app, parti, ie, 10))!;
        // The batch number is read back rather than assumed, and lot numbers are expected to be
        // built on it.
        var partiNo = app.Bul("ergitme_parti", parti)!.Metin("parti_no");
        // 10 moulds × 4 cavities; 10 × 33 kg of liquid; the unit weight is the part's net weight.
        Assert.Equal((partiNo + "/L1", t.Parca, 40L, 6.2m, 330m), (lot.Metin("lot_no"), lot.Tam("parca_id"), lot.Tam("dokulen_parca"), lot.Ondalik("birim_kg"), lot.Ondalik("kullanilan_sivi_kg")));
        // The batch records the 330 kg poured and moves to dokumde.
        var p = app.Bul("ergitme_parti", parti)!;
        Assert.Equal((330m, "dokumde"), (p.Ondalik("dokulen_sivi_kg"), p.Metin("durum")));
        var e = app.Bul("is_emri", ie)!;
        // The work order counts 10 poured moulds and is in kaliplamada, since 10 is below the 11
        // it needs.
        Assert.Equal((10L, "kaliplamada"), (e.Tam("dokulen_kalip"), e.Metin("durum")));
        var parca = app.Bul("parca", t.Parca)!;
        // The part's mould counter goes from the 100 carried over to 110, and its last-use date
        // becomes today.
        Assert.Equal((110L, Tr.Bugun()), (parca.Tam("toplam_kalip"), parca.Metin("son_kullanim_tarihi")));

        // 1000 kg liquid with a 2 % margin: 330 + 693 kg is over 1020, 330 + 33 is not.
        Assert.Contains("kalan sıvı metal", Reddet(() => Dok(app, parti, ie, 21)));
        // 330 + 33 = 363 kg stays within the 1020 kg limit, and the second lot from the same batch
        // is numbered L2.
        var ikinci = Dok(app, parti, ie, 1);
        Assert.Equal(partiNo + "/L2", app.Bul("dokum_kayit", ikinci)!.Metin("lot_no"));
        // All 11 required moulds poured: "dokuldu", then "kontrolde" with one lot inspected, "tamamlandi" with both.
        Assert.Equal((11L, "dokuldu"), (app.Bul("is_emri", ie)!.Tam("dokulen_kalip"), app.Bul("is_emri", ie)!.Metin("durum")));
        // 40 pieces from the 10-mould lot.
        Kontrol(app, lot.Id, 40);
        Assert.Equal("kontrolde", app.Bul("is_emri", ie)!.Metin("durum"));
        // 4 pieces from the 1-mould lot. With both lots inspected, the work order completes.
        Kontrol(app, ikinci, 4);
        Assert.Equal("tamamlandi", app.Bul("is_emri", ie)!.Metin("durum"));

        // A second batch is made and cancelled; pouring into it is refused with a message naming
        // iptal.
        var iptal = Parti(app, t);
        app.Kaydet("ergitme_parti", new Kayit { ["durum"] = "iptal" }, iptal);
        Assert.Contains("iptal", Reddet(() => Dok(app, iptal, ie, 1)));
    }

    [Fact]
    public void Dokum_AnalizAralikDisindaysaSapmaOnayiGerekir_OnayliDokumPartiyeOnayliSapmaYazar()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = Kur(app);
        var parti = Parti(app, t);
        // A carbon reading of 2.6 is below the alloy's 3.1 minimum, which puts the batch into
        // duzeltmede.
        app.Kaydet("spektro_analiz", new Kayit { ["ergitme_parti_id"] = parti, ["saat"] = Tr.Simdi(), ["c"] = 2.6m });
        Assert.Equal("duzeltmede", app.Bul("ergitme_parti", parti)!.Metin("analiz_durumu"));
        var ie = IsEmri(app, t.Parca, 40);

        // Without sapma_onay the pour is refused.
        Assert.Contains("sapma onayı", Reddet(() => Dok(app, parti, ie, 2)));
        // The refused pour leaves no pour record behind; the count runs with an empty condition.
        Assert.Equal(0, app.Say("dokum_kayit", new Kosul()));
        // The approved pour is saved and writes onayli_sapma onto the batch's analysis state.
        Dok(app, parti, ie, 2, new Kayit { ["sapma_onay"] = 1 });
        Assert.Equal("onayli_sapma", app.Bul("ergitme_parti", parti)!.Metin("analiz_durumu"));
        // Once the deviation is approved, further pours need no approval of their own.
        Dok(app, parti, ie, 2);
    }

    [Fact]
    public void Dokum_KontrolSonuclari_SaglamFireRandimanVeDonusStoku_LotSevkeHazir()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = Kur(app);
        // One lot of 10 moulds: 40 pieces from 330 kg of liquid.
        var lot = Dok(app, Parti(app, t), IsEmri(app, t.Parca, 40), 10);

        // Two defect codes, 2 + 1 = 3 scrapped pieces.
        Kontrol(app, lot, 40, ("k01", 2), ("d03", 1));
        var d = app.Bul("dokum_kayit", lot)!;
        // 40 − 3 = 37 sound; 3 / 40 = 7.5 %; 37 × 6.2 / 330 = 69.52 %; 330 − 37 × 6.2 = 100.6 kg back to the melt.
        Assert.Equal((3L, 37L, 7.5m, 69.52m, 100.6m), (d.Tam("hurda_adet"), d.Tam("saglam_adet"), d.Ondalik("ic_fire_yuzde"), d.Ondalik("dokum_randimani_yuzde"), d.Ondalik("donus_kg")));
        // With nothing shipped, all 37 sound pieces are still available.
        Assert.Equal(("kontrol_edildi", 37L), (d.Metin("durum"), d.Tam("kalan_saglam")));
        // The return material started with no stock, so its stock equals this lot's 100.6 kg.
        Assert.Equal(100.6m, app.Bul("malzeme", t.Donus)!.Ondalik("stok_kg"));

        // A second inspection replaces the first, stock included.
        Kontrol(app, lot, 40, ("k01", 1));
        d = app.Bul("dokum_kayit", lot)!;
        // 40 − 1 = 39 sound and 330 − 39 × 6.2 = 88.2 kg.
        Assert.Equal((39L, 88.2m), (d.Tam("saglam_adet"), d.Ondalik("donus_kg")));
        // Stock is 88.2 rather than 100.6 + 88.2, so the earlier return was taken back out.
        Assert.Equal(88.2m, app.Bul("malzeme", t.Donus)!.Ondalik("stok_kg"));
    }

    [Fact]
    public void Dokum_Silme_SevkEdilenLotSilinmez_SilinenLotPartiIsEmriModelVeStoktanDuser()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = Kur(app);
        var sid = Siparis(app, t, (t.Parca, 40, 5));
        var parti = Parti(app, t);
        var ie = IsEmri(app, t.Parca, 40, sid);
        // The lot that will be shipped: 10 moulds, 40 pieces, 330 kg.
        var sevkli = Dok(app, parti, ie, 10);
        // A second lot of 1 mould (4 pieces) brings the work order to the 11 moulds it needs.
        var lot = Dok(app, parti, ie, 1);
        Kontrol(app, sevkli, 40);
        Kontrol(app, lot, 4, ("k01", 1));
        Sevk(app, t, sid, sevkli, 10);
        // Sound pieces are 40 + 3 = 43, counted on the order line across both lots.
        Assert.Equal(("tamamlandi", 43L), (app.Bul("is_emri", ie)!.Metin("durum"), app.Kalemler("siparis", sid)[0].Tam("uretilen_saglam")));

        // A lot with shipped pieces cannot be deleted.
        Assert.Contains("sevkiyat", Reddet(() => app.Sil("dokum_kayit", sevkli)));
        // A work order that still has pours cannot be deleted.
        Assert.Contains("döküm kaydı", Reddet(() => app.Sil("is_emri", ie)));

        app.Sil("dokum_kayit", lot);
        // Deleting the 1-mould lot takes its 33 kg off the batch: 363 − 33 = 330.
        Assert.Equal(330m, app.Bul("ergitme_parti", parti)!.Ondalik("dokulen_sivi_kg"));
        var e = app.Bul("is_emri", ie)!;
        // The work order drops back to 10 moulds, below the 11 required, so it returns to
        // kaliplamada.
        Assert.Equal((10L, "kaliplamada"), (e.Tam("dokulen_kalip"), e.Metin("durum")));
        // The part counter was 100 + 10 + 1 = 111 and loses the deleted lot's mould.
        Assert.Equal(110L, app.Bul("parca", t.Parca)!.Tam("toplam_kalip"));
        // The deleted lot's 3 sound pieces leave the order line, so it is back to the shipped
        // lot's 40.
        Assert.Equal(40L, app.Kalemler("siparis", sid)[0].Tam("uretilen_saglam"));
        // Only the shipped lot's return is left in stock: 330 − 40 × 6.2 = 82 kg.
        Assert.Equal(82m, app.Bul("malzeme", t.Donus)!.Ondalik("stok_kg"));
    }

    [Fact]
    public void Dokum_SatirRengi_GecikenKontrolKirmizi_FireAsimiSari_SevkEdilenGri()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = Kur(app);
        var sid = Siparis(app, t, (t.Parca, 40, 5));
        // The pour is dated 30 hours ago and has not been inspected yet.
        var lot = Dok(app, Parti(app, t), IsEmri(app, t.Parca, 40, sid), 10,
            new Kayit { ["tarih"] = DateTime.Now.AddHours(-30).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) });
        string Renk() => app.Davranis.Renk("dokum_kayit", app.Bul("dokum_kayit", lot)!, app);

        // A pour left uninspected for 30 hours is red under the default setting.
        Assert.Equal("kirmizi", Renk());
        // Raising kontrol_saat to 48 hours puts the 30-hour-old pour inside the window, so no
        // colour is expected.
        app.AyarYaz("kontrol_saat", "48");
        Assert.Null(Renk());
        // 3 of 40 is 7.5 %, above the part's 5 % target; 2 of 40 is exactly 5 %.
        Kontrol(app, lot, 40, ("k01", 3));
        // The lot is inspected now, so the scrap rate rather than the overdue check sets the
        // colour: 7.5 % is above the part's 5 % target, which gives yellow.
        Assert.Equal("sari", Renk());
        Kontrol(app, lot, 40, ("k01", 2));
        // Re-inspecting with 2 defects replaces the earlier result, and a rate equal to the target
        // gives no colour.
        Assert.Null(Renk());
        // 40 − 2 = 38 sound pieces, all shipped, which is expected to turn the row grey.
        Sevk(app, t, sid, lot, 38);
        Assert.Equal("gri", Renk());
    }

    // ---- element kalemi ve endeksli fiyat ----------------------------------------------------

    [Fact]
    public void Hedef_YoksaMinMaksOrtasi_AralikDisi_SinirdakiDegerIcinde()
    {
        var kalem = new Kayit { ["min_yuzde"] = 3.1m, ["max_yuzde"] = 3.5m };
        // With no target given, the midpoint of 3.1 and 3.5 is expected, compared to nine decimal
        // places so that floating-point rounding does not fail the check.
        Assert.Equal(3.3, Pb.Hedef(kalem)!.Value, 9);
        // A typed target is expected to win over the midpoint.
        Assert.Equal(3.2, Pb.Hedef(new Kayit { ["min_yuzde"] = 3.1m, ["hedef_yuzde"] = 3.2m, ["max_yuzde"] = 3.5m }));
        // With only a maximum and no minimum or target, no target is expected.
        Assert.Null(Pb.Hedef(new Kayit { ["max_yuzde"] = 0.1m }));
        // A value typed at the limit, with float noise, is inside; beyond it is outside.
        Assert.False(Pb.AralikDisi(3.1 - 1e-12, kalem));
        Assert.False(Pb.AralikDisi(3.5 + 1e-12, kalem));
        // 3.09 and 3.51 are each 0.01 outside the range and are flagged.
        Assert.True(Pb.AralikDisi(3.09, kalem));
        Assert.True(Pb.AralikDisi(3.51, kalem));
        // A line with no limits never flags a value, not even 99.
        Assert.False(Pb.AralikDisi(99, new Kayit()));
    }

    [Fact]
    public void EndeksliKgFiyati_DonemDegeriYoksaNull_VarsaYeniKgFiyat()
    {
        using var o = new Ortam();
        var app = o.App;
        var t = Kur(app);
        // Indexed kg pricing against LME_AL: base price 6.1 at base index 2400, with a metal share
        // of 1.
        var parca = app.Bul("parca", Parca(app, t.Cari, t.Alasim, "P-E", new Kayit
        {
            ["fiyat_tipi"] = "kg_endeksli", ["endeks"] = "LME_AL", ["doviz"] = "EUR", ["kg_fiyat"] = 6.1m,
            ["baz_kg_fiyat"] = 6.1m, ["baz_endeks"] = 2400m, ["metal_payi"] = 1m,
        }))!;
        // No index value exists yet for the pricing period, so no new price is expected.
        Assert.Null(Pb.EndeksliKgFiyati(app, parca));
        // Only the first element of the returned tuple is used, as the date for an index value
        // that falls inside the period.
        var (bas, _, _) = Pb.EndeksDonemi("onceki_ay_ort");
        // One value of 2500 on that date is enough for a price to be worked out.
        app.Kaydet("endeks_deger", new Kayit { ["endeks"] = "LME_AL", ["tarih"] = bas, ["deger"] = 2500m });
        // 6.10 + (2500 − 2400) / 1000 × 1 = 6.20.
        Assert.Equal(6.20m, Pb.EndeksliKgFiyati(app, parca)!.YeniKgFiyat);
    }
}
