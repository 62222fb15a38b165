/*
 * Checks each printed document end to end: a test writes the rows it needs straight into the
 * database through Kur and the small Ekle, Yaz, Malzeme, Analiz and Lot helpers, renders one
 * record with a document code, and asserts on the squeezed text, the set of bold words and the
 * page sizes. Rows go in through App.Db's plain insert and update, so every stored total, average
 * or derived figure a document prints is one the test put there. Most tests render twice, editing
 * rows between the renders so that the empty, missing or alternative form of a section is checked
 * against the same record. The last test checks that a renderer is registered for every document
 * the schema declares, and which records each document is offered for.
 */
using CY.Belge;
using CY.Veri;
using UglyToad.PdfPig;
using Xunit;

namespace PotaBasi.Tests;

/// <summary>
/// The 15 printed documents, rendered through BelgeServisi.Uret from records built here and read
/// back with PdfPig. Text is compared in drawing order with all whitespace removed, so a wrapped
/// line or a table row can be checked as one string.
/// </summary>
public class BelgeTestleri
{
    // ------------------------------------------------------------------ helpers
    private sealed record Pdf(string Metin, HashSet<string> Kalin, List<(double En, double Boy)> Sayfalar)
    {
        /// <summary>
        /// Strips every whitespace character, so line wraps, gaps between table cells and spaces
        /// inside values do not matter on either side of a comparison; "OSB 3. Cadde" becomes
        /// "OSB3.Cadde".
        /// </summary>
        private static string Sik(string s) => string.Concat(s.Where(c => !char.IsWhiteSpace(c)));
        /// <summary>
        /// Counts matches of the squeezed needle in the squeezed text, restarting one character
        /// after each hit, so overlapping matches count too; tests use it where a block must appear
        /// exactly once.
        /// </summary>
        public int Say(string s) { var (m, a) = (Sik(Metin), Sik(s)); int n = 0; for (int i = m.IndexOf(a); i >= 0; i = m.IndexOf(a, i + 1)) n++; return n; }
        /// <summary>
        /// Fails on the first needle not found, putting the whole extracted text into the message
        /// so the actual layout can be read from the failure.
        /// </summary>
        public void Var(params string[] l) { foreach (var s in l) Assert.True(Say(s) > 0, "Belgede yok: " + s + "\n" + Metin); }
        /// <summary>
        /// Fails on the first needle that is found; because whitespace is squeezed, a forbidden
        /// label is caught even when it was wrapped across lines.
        /// </summary>
        public void Yok(params string[] l) { foreach (var s in l) Assert.True(Say(s) == 0, "Belgede olmamalı: " + s + "\n" + Metin); }
        /// <summary>
        /// Position of the first match in the squeezed text, or -1 when absent; tests compare two
        /// positions only to check their order.
        /// </summary>
        public int Sira(string s) => Sik(Metin).IndexOf(Sik(s));
    }

    /// <summary>
    /// Renders the record under the given document code and reads the PDF back into text, bold
    /// words and page sizes.
    /// </summary>
    private static Pdf Uret(Ortam o, string tablo, long id, string kod)
    {
        // The PDF is opened from the bytes in memory and disposed when the method returns, after
        // everything needed has been copied into the record.
        using var pdf = PdfDocument.Open(BelgeServisi.Uret(o.App, tablo, id, kod).PdfBaytlari());
        // Materialised once because the pages are walked three times below.
        var sayfalar = pdf.GetPages().ToList();
        // Page texts are joined without a separator, so text running onto the next page reads on.
        // A word counts as bold only when each of its letters uses a font whose name contains
        // "Bold"; entries are single words, so a bold "Acar Makina A.Ş." is checked through
        // "A.Ş.". Sizes are width and height in PDF points.
        return new Pdf(string.Concat(sayfalar.Select(p => p.Text)),
            sayfalar.SelectMany(p => p.GetWords()).Where(w => w.Letters.All(l => l.FontName.Contains("Bold"))).Select(w => w.Text).ToHashSet(),
            sayfalar.Select(p => (p.Width, p.Height)).ToList());
    }

    /// <summary>
    /// Goes straight to App.Db.Ekle: only the given fields are written, an "id" field is dropped,
    /// and the new row id comes back for linking further rows.
    /// </summary>
    private static long Ekle(Ortam o, string tablo, Kayit k) => o.App.Db.Ekle(tablo, k);
    /// <summary>
    /// Updates only the named fields of an existing row; fields left out keep their values, and a
    /// null clears one, which is how the tests switch optional sections off.
    /// </summary>
    private static void Yaz(Ortam o, string tablo, long id, Kayit k) => o.App.Db.Guncelle(tablo, k, id);

    /// <summary>
    /// Row ids of the shared fixture that the tests link their own records to.
    /// </summary>
    private sealed record Temel(long Cari, long Alasim, long Firin, long Parca, long Parti);

    /// <summary>Customer, alloy GJS-400 (C, Si, Mg limits; Fe the remainder), furnace, part and one melt.</summary>
    private static Temel Kur(Ortam o)
    {
        // The issuing company's name is a setting, not a row.
        o.App.AyarYaz("firma_adi", "Deneme Dökümhanesi");
        var cari = Ekle(o, "cari", new() { ["unvan"] = "Acar Makina A.Ş.", ["vkn_tckn"] = "4440012345", ["vergi_dairesi"] = "Çorlu", ["adres"] = "OSB 3. Cadde No 7 Çorlu", ["yetkili"] = "Ece Acar" });
        // These limits feed the charge sheet's casting temperature line and the certificate's
        // condition row (≥ 400, ≥ 250, ≥ 15, 130 – 180).
        var alasim = Ekle(o, "alasim", new() { ["kod"] = "GJS-400", ["ad"] = "Sfero 400", ["standart"] = "EN 1563", ["dokum_sicakligi_min"] = 1380, ["dokum_sicakligi_max"] = 1420,
            ["cekme_min_mpa"] = 400, ["akma_min_mpa"] = 250, ["uzama_min_yuzde"] = 15m, ["sertlik_min_hb"] = 130, ["sertlik_max_hb"] = 180 });
        // One row per element with min, target and max percent; Fe has no limits and is flagged as
        // the remainder (kalan_mi = 1), which prints as "Fe (kalan)" on the charge sheet and "—–—"
        // on the melt report, and is left off the certificate.
        foreach (var (el, min, hedef, max) in new (string, decimal?, decimal?, decimal?)[] { ("c", 3.4m, 3.6m, 3.8m), ("si", 2.3m, 2.5m, 2.7m), ("mg", 0.03m, 0.045m, 0.06m), ("fe", null, null, null) })
            Ekle(o, "alasim_kalem", new() { ["alasim_id"] = alasim, ["element"] = el, ["min_yuzde"] = min, ["hedef_yuzde"] = hedef, ["max_yuzde"] = max, ["kalan_mi"] = el == "fe" ? 1 : 0 });
        // The furnace is printed by its name, İndüksiyon 2, not its code.
        var firin = Ekle(o, "ekipman_takip", new() { ["kod"] = "IF-2", ["ad"] = "İndüksiyon 2", ["tur"] = "firin" });
        // Besides identity fields the part carries the mould data the work order card prints (2
        // cavities, 3 cores, 48,75 kg per mould, 4,5 % target scrap) and the pattern data used by
        // the work order and the pattern custody record, with a mould counter of 1.250 against a
        // life of 5.000.
        var parca = Ekle(o, "parca", new() { ["parca_no"] = "P-7781", ["ad"] = "Pompa gövdesi", ["musteri_resim_no"] = "RS-55-A", ["cari_id"] = cari, ["alasim_id"] = alasim,
            ["goz_sayisi"] = 2, ["maca_adedi_kalip"] = 3, ["kalip_dokum_agirligi_kg"] = 48.75m, ["hedef_fire_yuzde"] = 4.5m, ["kaliplama_tipi"] = "furan", ["isil_islem"] = "normalizasyon",
            ["model_no"] = "M-318", ["raf_konumu"] = "R4-B2", ["model_turu"] = "el_kalip_modeli", ["model_malzemesi"] = "aluminyum", ["model_durum"] = "kullanima_hazir",
            ["maca_sandigi_sayisi"] = 2, ["toplam_kalip"] = 1250, ["kalip_omru"] = 5000, ["son_kullanim_tarihi"] = "2026-11-20" });
        // The one melt that lots and analyses hang from; its number and shift 2 appear on most
        // production and shipment documents.
        var parti = Ekle(o, "ergitme_parti", new() { ["parti_no"] = "IF2-261201-01", ["tarih"] = "2026-12-01", ["vardiya"] = "2", ["firin_id"] = firin, ["alasim_id"] = alasim,
            ["hedef_sivi_kg"] = 1500m, ["ocakci"] = "Hasan Er", ["durum"] = "kapandi" });
        return new Temel(cari, alasim, firin, parca, parti);
    }

    /// <summary>
    /// The code is the upper-cased name and the class is "sarj"; only the name reaches the
    /// documents.
    /// </summary>
    private static long Malzeme(Ortam o, string ad) => Ekle(o, "malzeme", new() { ["kod"] = ad.ToUpperInvariant(), ["ad"] = ad, ["sinif"] = "sarj" });

    /// <summary>
    /// Base sample fields are set first and the caller's fields copied over them, so a caller can
    /// replace a base value, as the mechanical sample of heat A does with numune_turu.
    /// </summary>
    private static long Analiz(Ortam o, Temel t, long parti, string no, string saat, string sonuc, Kayit degerler)
    {
        var k = new Kayit { ["numune_no"] = no, ["ergitme_parti_id"] = parti, ["alasim_id"] = t.Alasim, ["numune_turu"] = "ocak_on", ["saat"] = saat, ["sonuc"] = sonuc };
        foreach (var a in degerler.Alanlar) k[a] = degerler[a];
        return Ekle(o, "spektro_analiz", k);
    }

    /// <summary>
    /// Every lot gets the casting time 2026-12-01 17:40, which the lot label prints as "01.12.2026
    /// 17:40"; the melt report test rewrites it for its second lot.
    /// </summary>
    private static long Lot(Ortam o, Temel t, long parti, string no) =>
        Ekle(o, "dokum_kayit", new() { ["lot_no"] = no, ["tarih"] = "2026-12-01 17:40:00", ["ergitme_parti_id"] = parti, ["parca_id"] = t.Parca });

    // ------------------------------------------------------------------ sales documents
    [Fact]
    public void TeklifFormu_MusteriKalemlerFormulNotuVeImzalar()
    {
        // Each test owns one Ortam and disposes it when done.
        using var o = new Ortam();
        var t = Kur(o);
        // A user with the sales role; the quote links to it through olusturan_id and its name
        // prints under "Teklifi veren".
        var satici = o.App.KullaniciOlustur("Mert Yılmaz", "mert@pota.test", "gizli", "satis");
        // The stored subtotal equals the two line amounts, 1.269.100 + 11.520 = 1.280.620, and
        // prints as the KDV-exclusive total; doviz EUR prints as "Euro (EUR)".
        var id = Ekle(o, "teklif", new() { ["teklif_no"] = "TKL-2026-0042", ["cari_id"] = t.Cari, ["tarih"] = "2026-03-02", ["gecerlilik_tarihi"] = "2026-04-01", ["doviz"] = "EUR",
            ["ara_toplam"] = 1280620m, ["olusturan_id"] = satici, ["fiyat_formulu_notu"] = "kg fiyatı = baz + (LME − 2.100) **aylık**", ["notlar"] = "Teslim **EXW** fabrika" });
        Ekle(o, "teklif_kalem", new() { ["teklif_id"] = id, ["parca_id"] = t.Parca, ["parca_adi"] = "Pompa gövdesi döküm", ["alasim_id"] = t.Alasim, ["net_agirlik_kg"] = 12.345m,
            ["siparis_adet"] = 1200, ["kg_fiyat"] = 85.5m, ["birim_fiyat"] = 1055.5m, ["model_bedeli"] = 2500m, ["tutar"] = 1269100m });
        // A free line with no part, alloy or pattern cost, so its row has no part number or alloy
        // and shows 0,00 ₺ for the pattern.
        Ekle(o, "teklif_kalem", new() { ["teklif_id"] = id, ["parca_adi"] = "Kapak", ["net_agirlik_kg"] = 3.2m, ["siparis_adet"] = 40, ["kg_fiyat"] = 90m, ["birim_fiyat"] = 288m, ["tutar"] = 11520m });

        var p = Uret(o, "teklif", id, "teklif-formu");
        // The customer title is printed bold.
        Assert.Contains("A.Ş.", p.Kalin);
        // Turkish number format throughout: dot for thousands, comma for decimals, net weight with
        // three decimals (12,345) and counts without decimals (1.200).
        p.Var("SayınAcar Makina A.Ş.Ece AcarOSB 3. Cadde No 7 Çorlu", "No: TKL-2026-0042Tarih: 02.03.2026Geçerlilik: 01.04.2026Ödeme: — · Döviz: Euro (EUR)",
            // A line tied to a part shows the part under its own name; a free line does not.
            "1Pompa gövdesi dökümP-7781GJS-40012,3451.20085,50 ₺1.055,50 ₺2.500,00 ₺1.269.100,00 ₺",
            "2Kapak3,2004090,00 ₺288,00 ₺0,00 ₺11.520,00 ₺Toplam (KDV hariç)1.280.620,00 ₺",
            // The formula note is plain text and the user's note is escaped: both print their ** as typed.
            "Fiyat / endeks formülükg fiyatı = baz + (LME − 2.100) **aylık**", "Teslim **EXW** fabrika",
            "Teklifi verenMert YılmazOnaylayan (müşteri)Ece Acar");

        // Clearing both note fields removes their whole sections, headings included.
        Yaz(o, "teklif", id, new() { ["fiyat_formulu_notu"] = null, ["notlar"] = null });
        Uret(o, "teklif", id, "teklif-formu").Yok("Fiyat / endeks formülü", "Teslim **EXW**");
    }

    [Fact]
    public void SiparisOnay_VergiNoFasonVeToplamSatiri()
    {
        using var o = new Ortam();
        var t = Kur(o);
        // Certificate code en10204_3_1 prints as "EN 10204 3.1", and fason_mi = 1 adds the
        // toll-casting mark.
        var id = Ekle(o, "siparis", new() { ["siparis_no"] = "SIP-2026-0007", ["cari_id"] = t.Cari, ["musteri_siparis_no"] = "PO-4471", ["tarih"] = "2026-03-05",
            ["sertifika_tipi"] = "en10204_3_1", ["fason_mi"] = 1, ["toplam_kg"] = 1850.25m, ["toplam_tutar"] = 98765.4m });
        Ekle(o, "siparis_kalem", new() { ["siparis_id"] = id, ["parca_id"] = t.Parca, ["adet"] = 150, ["toplam_kg"] = 1850.25m, ["kg_fiyat"] = 53.38m, ["birim_fiyat"] = 658.44m,
            ["tutar"] = 98765.4m, ["termin"] = "2026-04-15" });

        var p = Uret(o, "siparis", id, "siparis-onay");
        // Kilograms print with one decimal, so the stored 1.850,25 appears as 1.850,3 in the line
        // and in the total row.
        p.Var("MüşteriAcar Makina A.Ş.OSB 3. Cadde No 7 ÇorluVKN/TCKN: 4440012345",
            "No: SIP-2026-0007Müşteri sipariş no: PO-4471Tarih: 05.03.2026Sertifika: EN 10204 3.1 · Fason (müşteri metali)",
            "1P-77811501.850,353,38 ₺658,44 ₺98.765,40 ₺15.04.2026Toplam1.850,398.765,40 ₺");

        // A customer without a tax number, an own-metal order without a customer order number.
        var cari2 = Ekle(o, "cari", new() { ["unvan"] = "Demir Döküm Ltd." });
        // Changing only the customer id moves the address block to the other customer; a null
        // customer order number prints "—" rather than vanishing.
        Yaz(o, "siparis", id, new() { ["cari_id"] = cari2, ["fason_mi"] = 0, ["musteri_siparis_no"] = null });
        p = Uret(o, "siparis", id, "siparis-onay");
        p.Var("MüşteriDemir Döküm Ltd.Sipariş", "Müşteri sipariş no: —");
        p.Yok("VKN/TCKN", "Fason");
    }

    // ------------------------------------------------------------------ production documents
    [Fact]
    public void IsEmriKarti_SiparisBagiModelSayaciVeGereksinimler()
    {
        using var o = new Ortam();
        var t = Kur(o);
        // A bare order is enough for the card to print its number with the customer's title.
        var sip = Ekle(o, "siparis", new() { ["siparis_no"] = "SIP-2026-0007", ["cari_id"] = t.Cari });
        // gerekli_kalip and gerekli_sivi_kg are stored here, not worked out; they agree with the
        // part, 210 moulds × 48,75 kg = 10.237,5 kg. Codes such as makine_hatti_2 and acil print
        // as their labels.
        var id = Ekle(o, "is_emri", new() { ["is_emri_no"] = "IE-2026-0031", ["siparis_id"] = sip, ["parca_id"] = t.Parca, ["alasim_id"] = t.Alasim, ["planlanan_adet"] = 400,
            ["plan_tarihi"] = "2026-03-10", ["kalip_hatti"] = "makine_hatti_2", ["oncelik"] = "acil", ["gerekli_kalip"] = 210, ["gerekli_sivi_kg"] = 10237.5m, ["notlar"] = "Maçalar bir gün önce hazır" });

        var p = Uret(o, "is_emri", id, "is-emri-karti");
        p.Var("İş emriIE-2026-0031SiparişSIP-2026-0007 · Acar Makina A.Ş.ParçaP-7781 Pompa gövdesiMüşteri resim noRS-55-AAlaşımGJS-400",
            "Plan tarihi / hat10.03.2026 · Makine hattı 2ÖncelikAcil",
            "Model noM-318Raf konumuR4-B2Model türüEl kalıp modeliDurumKullanıma hazırKalıp sayacı1.250 / 5.000",
            "Planlanan sağlam adet400Göz sayısı2Maça adedi (kalıp)3Kalıp döküm ağırlığı48,75 kgHedef iç fire%4,5Kalıplama tipiFuran (reçineli kum)",
            "Gerekli kalıp210Gerekli sıvı metal10.237,5 kg", "Maçalar bir gün önce hazır");
        // The required mould count and the shelf position are printed bold.
        Assert.Contains("210", p.Kalin);
        Assert.Contains("R4-B2", p.Kalin);

        // No sales order: "—"; no mould life: the counter alone.
        Yaz(o, "is_emri", id, new() { ["siparis_id"] = null });
        // A mould life of 0 drops the "/ life" part of the counter.
        Yaz(o, "parca", t.Parca, new() { ["kalip_omru"] = 0 });
        p = Uret(o, "is_emri", id, "is-emri-karti");
        p.Var("Sipariş—Parça", "Kalıp sayacı1.250Kalıplama bilgisi");
    }

    [Fact]
    public void SarjFoyu_HedefAnalizSarjSatirlariVeOcakBasiBoslukları()
    {
        using var o = new Ortam();
        var t = Kur(o);
        // The first addition is weighed, 1.000,4 kg of a planned 1.010,0; the second has gercek_kg
        // 0 and counts as not yet weighed.
        Ekle(o, "ergitme_parti_kalem", new() { ["ergitme_parti_id"] = t.Parti, ["malzeme_id"] = Malzeme(o, "Pik demir"), ["ilave_turu"] = "ana_sarj", ["planlanan_kg"] = 1010m, ["gercek_kg"] = 1000.4m });
        Ekle(o, "ergitme_parti_kalem", new() { ["ergitme_parti_id"] = t.Parti, ["malzeme_id"] = Malzeme(o, "FeSiMg"), ["ilave_turu"] = "duzeltme", ["planlanan_kg"] = 15.5m, ["gercek_kg"] = 0m });
        // Planned total 1.010,0 + 15,5 = 1.025,5; an actual charge total of 0 leaves the total's
        // actual cell blank.
        Yaz(o, "ergitme_parti", t.Parti, new() { ["planlanan_toplam_kg"] = 1025.5m, ["sarj_toplam_kg"] = 0m });

        var p = Uret(o, "ergitme_parti", t.Parti, "sarj-foyu");
        // Shift "2" prints with its ordinal and its hours, 16:00–24:00.
        p.Var("Parti no: IF2-261201-01Tarih / vardiya: 01.12.2026 · 2. vardiya (16:00–24:00)Fırın: İndüksiyon 2Ocakçı: Hasan Er",
            "GJS-400 Sfero 400Standart: EN 1563Hedef sıvı metal: 1.500 kgDöküm sıcaklığı: 1.380 – 1.420 °C",
            "Hedef analiz (%)", "C3,43,63,8Si2,32,52,7Mg0,030,0450,06Fe (kalan)",
            // An addition not yet weighed leaves its cell, and the total of an unweighed charge, blank.
            "1Pik demirAna şarj1.010,01.000,42FeSiMgİlave15,5Toplam1.025,5Ocak başı kayıtları",
            "Başlangıç saati / kWh sayaç ilk……… · ………Bitiş saati / kWh sayaç son……… · ………Döküm sıcaklığı (°C)………Sıvı metal / cüruf (kg)……… · ………");
        // Target values, the middle column, are bold, so 3,6 for carbon.
        Assert.Contains("3,6", p.Kalin);

        // Filled furnace-side readings; a melt without an alloy definition has no target table.
        Yaz(o, "ergitme_parti", t.Parti, new() { ["alasim_id"] = null, ["sarj_toplam_kg"] = 1000.4m, ["baslangic_saati"] = "2026-12-01 16:30:00", ["kwh_sayac_ilk"] = 10000m,
            ["bitis_saati"] = "2026-12-01 17:30:00", ["kwh_sayac_son"] = 10720m, ["dokum_sicakligi"] = 1405, ["sivi_metal_kg"] = 1440m, ["curuf_kg"] = 35m });
        // With the readings filled in each dotted blank is replaced: times as dd.MM.yyyy HH:mm,
        // meter readings and kilograms with thousands dots; with no alloy the temperature range
        // turns to "—".
        p = Uret(o, "ergitme_parti", t.Parti, "sarj-foyu");
        p.Var("Alaşım—Standart:", "Döküm sıcaklığı: —", "Toplam1.025,51.000,4Ocak başı kayıtları",
            "Başlangıç saati / kWh sayaç ilk01.12.2026 16:30 · 10.000Bitiş saati / kWh sayaç son01.12.2026 17:30 · 10.720Döküm sıcaklığı (°C)1.405Sıvı metal / cüruf (kg)1.440 · 35");
        p.Yok("Hedef analiz", "………");
    }

    [Fact]
    public void PartiRaporu_EnerjiDilimleriAnalizlerDokumlerVeRoleGoreMaliyet()
    {
        using var o = new Ortam();
        var t = Kur(o);
        // Stored figures printed as given; they agree with each other: 1.440 kg liquid from a
        // 1.500 kg charge is the 4 % loss, and 720 kWh over 1,44 t is 500 kWh/t.
        Yaz(o, "ergitme_parti", t.Parti, new() { ["analiz_durumu"] = "uygun", ["baslangic_saati"] = "2026-12-01 16:30:00", ["bitis_saati"] = "2026-12-01 17:30:00",
            ["enerji_kwh"] = 720m, ["kwh_ton"] = 500m, ["sarj_toplam_kg"] = 1500m, ["sivi_metal_kg"] = 1440m, ["ergitme_kaybi_yuzde"] = 4m, ["curuf_kg"] = 35m,
            ["metal_maliyeti"] = 30000m, ["enerji_maliyeti"] = 2592.5m, ["sivi_maliyet_kg"] = 22.63m, ["dokulen_sivi_kg"] = 1380m, ["pota_artigi_kg"] = 60m, ["karbon_kg"] = 316m });
        Ekle(o, "ergitme_parti_kalem", new() { ["ergitme_parti_id"] = t.Parti, ["malzeme_id"] = Malzeme(o, "Pik demir"), ["ilave_turu"] = "ana_sarj", ["planlanan_kg"] = 1010m,
            ["gercek_kg"] = 1000m, ["birim_maliyet"] = 20m, ["tutar"] = 20000m });
        // Inserted before N-901 but timed later, so the report, ordering by time, lists N-901
        // first.
        Analiz(o, t, t.Parti, "N-902", "2026-12-01 17:20:00", "uygun", new() { ["c"] = 3.6m, ["si"] = 2.6m, ["mg"] = 0.05m });
        // No Mg value is given, so its cell prints "—".
        Analiz(o, t, t.Parti, "N-901", "2026-12-01 17:00:00", "uygun_degil", new() { ["c"] = 3.62m, ["si"] = 2.91m });
        var l1 = Lot(o, t, t.Parti, "LOT-A1");
        var l2 = Lot(o, t, t.Parti, "LOT-A2");
        // The lot total row adds moulds 100 + 50 = 150, poured 200 + 100 = 300, metal 900,5 +
        // 479,5 = 1.380,0 kg and good parts 190 + 98 = 288; the scrap percent gets no total.
        Yaz(o, "dokum_kayit", l1, new() { ["kalip_adedi"] = 100, ["dokulen_parca"] = 200, ["kullanilan_sivi_kg"] = 900.5m, ["saglam_adet"] = 190, ["ic_fire_yuzde"] = 5m });
        Yaz(o, "dokum_kayit", l2, new() { ["tarih"] = "2026-12-01 17:50:00", ["kalip_adedi"] = 50, ["dokulen_parca"] = 100, ["kullanilan_sivi_kg"] = 479.5m, ["saglam_adet"] = 98, ["ic_fire_yuzde"] = 2m });

        var p = Uret(o, "ergitme_parti", t.Parti, "parti-raporu");
        // The stored 720 kWh over 16:30–17:30 is expected as 360 in the day band, 360 at peak and
        // none at night.
        p.Var("PartiIF2-261201-01Fırınİndüksiyon 2AlaşımGJS-400Ergitme01.12.2026 16:30 – 01.12.2026 17:30Analiz durumuUygun",
            "Şarj / sıvı metal1.500 kg / 1.440 kgErgitme kaybı%4Cüruf35 kgEnerji720 kWh · 500 kWh/tDilimlerGündüz 360 · Puant 360 · Gece 0 kWh",
            "MalzemeTürPlan kgGerçek kg₺/kgTutarPik demirAna şarj1.010,01.000,020,00 ₺20.000,00 ₺",
            // Columns follow the alloy definition; analyses run in time order; an unmeasured element prints "—".
            "NumuneCSiMgFeSonuçMin / maks3,4–3,82,3–2,70,03–0,06—–—N-9013,622,91——Uygun değilN-9023,62,60,05—Uygun",
            "LOT-A1P-7781100200900,5190%5LOT-A2P-778150100479,598%2Toplam1503001.380,0288",
            "Metal maliyeti30.000,00 ₺Enerji maliyeti2.592,50 ₺Sıvı metal kg maliyeti22,63 ₺",
            "Karbon göstergesi: 316 kg CO₂", "Pota artığı 60 kg dönüş malzemesi");

        // A melter may not see costs: the charge table loses its cost columns and the cost totals go.
        o.App.KullaniciOlustur("Hasan Er", "ocak@pota.test", "gizli", "ocakci");
        // The login holds for the rest of this test, so the next render is made for the melter's
        // role.
        Assert.True(o.App.Kimlik.GirisYap("ocak@pota.test", "gizli"));
        p = Uret(o, "ergitme_parti", t.Parti, "parti-raporu");
        // The quantity columns stay, and the text runs straight on to the analyses heading, so no
        // cost block is left between them.
        p.Var("MalzemeTürPlan kgGerçek kgPik demirAna şarj1.010,01.000,0Analizler");
        p.Yok("₺/kg", "Metal maliyeti", "20.000,00 ₺");
    }

    [Fact]
    public void AnalizRaporu_DegerlendirmeCeMekanikVeSonuc()
    {
        using var o = new Ortam();
        var t = Kur(o);
        // The stored CE follows the printed formula with no P value: 3,62 + 2,91 / 3 = 3,62 + 0,97
        // = 4,59.
        var id = Analiz(o, t, t.Parti, "N-901", "2026-12-01 17:00:00", "uygun_degil", new() { ["laborant"] = "Selin Ak", ["c"] = 3.62m, ["si"] = 2.91m, ["ce"] = 4.59m,
            ["cekme_mpa"] = 430, ["uzama_yuzde"] = 16.5m, ["sapan_elementler"] = "Si" });

        var p = Uret(o, "spektro_analiz", id, "analiz-raporu");
        p.Var("NumuneN-901Numune türüOcak önüZaman01.12.2026 17:00PartiIF2-261201-01AlaşımGJS-400LaborantSelin Ak",
            // In range, out of range, and not measured (no verdict either).
            "C3,43,63,83,62UygunSi2,32,52,72,91Aralık dışıMg0,030,0450,06——",
            "Karbon eşdeğeri CE = C + (Si + P) / 3 = 4,59", "Mekanik test", "Çekme (MPa)430Akma (MPa)—Uzama (%)16,5Sertlik (HB)—",
            "Sonuç: Uygun değil — Si");
        // The carbon equivalent is bold.
        Assert.Contains("4,59", p.Kalin);

        // Hardness alone also opens the mechanical section; no CE, a passing result without deviations.
        Yaz(o, "spektro_analiz", id, new() { ["ce"] = null, ["cekme_mpa"] = null, ["uzama_yuzde"] = null, ["sertlik_hb"] = 172, ["sonuc"] = "uygun", ["sapan_elementler"] = null });
        // A passing result with no deviating elements prints no "— element" suffix, so the verdict
        // runs into the next label.
        p = Uret(o, "spektro_analiz", id, "analiz-raporu");
        p.Var("Çekme (MPa)—Akma (MPa)—Uzama (%)—Sertlik (HB)172", "Sonuç: UygunLaborant");
        p.Yok("Karbon eşdeğeri");

        // With all four mechanical values null, the section and its heading are gone.
        Yaz(o, "spektro_analiz", id, new() { ["sertlik_hb"] = null });
        Uret(o, "spektro_analiz", id, "analiz-raporu").Yok("Mekanik test");
    }

    [Fact]
    public void LotEtiketi_A6SayfaVeKontrolDurumu()
    {
        using var o = new Ortam();
        var t = Kur(o);
        var id = Lot(o, t, t.Parti, "L-261201-07");
        // 40 poured, 40 inspected, 37 good; the inspection date and inspector print after the good
        // count.
        Yaz(o, "dokum_kayit", id, new() { ["dokulen_parca"] = 40, ["kontrol_edilen_adet"] = 40, ["saglam_adet"] = 37, ["kontrol_tarihi"] = "2026-12-03", ["kontrol_eden"] = "Ayşe Kaya" });

        var p = Uret(o, "dokum_kayit", id, "lot-etiketi");
        // A6 is 105 × 148 mm, that is 297,6 × 419,5 points; each page is compared after rounding
        // to whole points.
        Assert.All(p.Sayfalar, s => { Assert.Equal(297.6, s.En, 0); Assert.Equal(419.5, s.Boy, 0); });
        p.Var("L-261201-07ParçaP-7781AdPompa gövdesiMüşteriAcar Makina A.Ş.AlaşımGJS-400PartiIF2-261201-01Döküm01.12.2026 17:40",
            "Sağlam adet37Kontrol03.12.2026 · Ayşe Kaya");
        // The good count is bold.
        Assert.Contains("37", p.Kalin);

        // Before inspection the poured count stands in for the good count.
        Yaz(o, "dokum_kayit", id, new() { ["kontrol_edilen_adet"] = 0 });
        // 0 inspected counts as not inspected: the poured 40 is shown and the inspection cell
        // reads "Kontrol bekliyor".
        Uret(o, "dokum_kayit", id, "lot-etiketi").Var("Sağlam adet40KontrolKontrol bekliyor");
    }

    // ------------------------------------------------------------------ shipment documents
    [Fact]
    public void MuayeneBelgesi_Tip22Ve31BaslikEkVeBeyan()
    {
        using var o = new Ortam();
        var t = Kur(o);
        var sip = Ekle(o, "siparis", new() { ["siparis_no"] = "SIP-2026-0007", ["cari_id"] = t.Cari, ["musteri_siparis_no"] = "PO-4471" });
        var id = Ekle(o, "sevkiyat", new() { ["irsaliye_no"] = "IRS-2026-0101", ["tur"] = "sevk", ["tarih"] = "2026-12-05 09:30:00", ["cari_id"] = t.Cari, ["siparis_id"] = sip,
            ["sertifika_tipi"] = "en10204_3_1" });

        // The document number is the waybill number with the type as suffix, here /31.
        var p = Uret(o, "sevkiyat", id, "muayene-belgesi");
        p.Var("EN 10204:2004 — Tip 3.1 Muayene belgesi", "AlıcıAcar Makina A.Ş.Sipariş: PO-4471", "İrsaliye: IRS-2026-0101Tarih: 05.12.2026Belge no: IRS-2026-0101/31",
            "bağımsız yetkili muayene temsilcisince yapılan spesifik muayene");
        // The wording of the two types excludes each other.
        p.Yok("Tip 2.2", "spesifik olmayan");

        // Switching the certificate type changes title, number suffix (/31 to /22) and declaration
        // together.
        Yaz(o, "sevkiyat", id, new() { ["sertifika_tipi"] = "en10204_2_2" });
        p = Uret(o, "sevkiyat", id, "muayene-belgesi");
        p.Var("EN 10204:2004 — Tip 2.2 Muayene raporu (test raporu)", "Belge no: IRS-2026-0101/22", "rutin muayene sonuçlarını beyan eder (spesifik olmayan muayene)");
        p.Yok("Tip 3.1", "/31", "bağımsız yetkili");
    }

    [Fact]
    public void MuayeneBelgesi_LotlarBirlesirUygunAnalizMekanikVeOnayliSapma()
    {
        using var o = new Ortam();
        var t = Kur(o);
        // Heat A: the passing analysis is preferred over a later failing one; a mechanical test exists.
        Analiz(o, t, t.Parti, "N-A1", "2026-12-01 10:00:00", "uygun", new() { ["c"] = 3.55m, ["si"] = 2.45m, ["mg"] = 0.044m });
        // Later and failing, with all three elements off target; its 3,91 must not reach the
        // certificate.
        Analiz(o, t, t.Parti, "N-A2", "2026-12-01 11:00:00", "uygun_degil", new() { ["c"] = 3.91m, ["si"] = 2.81m, ["mg"] = 0.021m });
        // Overrides the sample type; its tensile, yield, elongation and hardness fill heat A's
        // mechanical row.
        Analiz(o, t, t.Parti, "M-A", "2026-12-01 12:00:00", "uygun", new() { ["numune_turu"] = "mekanik_test", ["cekme_mpa"] = 455, ["akma_mpa"] = 290, ["uzama_yuzde"] = 17.5m, ["sertlik_hb"] = 172 });
        // Heat B: released under an approved deviation, no analysis.
        var partiB = Ekle(o, "ergitme_parti", new() { ["parti_no"] = "IF2-261202-04", ["firin_id"] = t.Firin, ["alasim_id"] = t.Alasim, ["analiz_durumu"] = "onayli_sapma" });
        var lotA = Lot(o, t, t.Parti, "LOT-A17");
        var lotB = Lot(o, t, partiB, "LOT-B23");
        var id = Ekle(o, "sevkiyat", new() { ["irsaliye_no"] = "IRS-2026-0102", ["tur"] = "sevk", ["tarih"] = "2026-12-05 09:30:00", ["cari_id"] = t.Cari, ["sertifika_tipi"] = "en10204_3_1" });
        // Lot A is on two lines (100 + 50 pieces, 1.200 + 600 kg) and must merge into one block of
        // 150 pieces · 1.800,0 kg; the line without a lot adds to neither lot.
        foreach (var (lot, adet, kg) in new (long?, int, decimal)[] { (lotA, 100, 1200m), (lotB, 20, 240.5m), (lotA, 50, 600m), (null, 7, 70m) })
            Ekle(o, "sevkiyat_kalem", new() { ["sevkiyat_id"] = id, ["dokum_kayit_id"] = lot, ["parca_id"] = t.Parca, ["adet"] = adet, ["toplam_kg"] = kg });

        var p = Uret(o, "sevkiyat", id, "muayene-belgesi");
        // Exactly one block for lot A despite its two lines.
        Assert.Equal(1, p.Say("Lot LOT-A17"));
        Assert.True(p.Sira("Lot LOT-A17") < p.Sira("Lot LOT-B23"));
        p.Var("ÜrünP-7781 Pompa gövdesiResim noRS-55-AMalzemeGJS-400 (EN 1563)Ergitme partisi (heat)IF2-261201-01Adet / ağırlık150 adet · 1.800,0 kgIsıl işlemNormalizasyon",
            // The remainder element Fe is left out of the certificate table.
            "%CSiMgMin3,42,30,03Maks3,82,70,06Ölçülen3,552,450,044",
            "MekanikÇekme MPaAkma MPaUzama %Sertlik HBŞart≥ 400≥ 250≥ 15130 – 180Ölçülen45529017,5172",
            "Adet / ağırlık20 adet · 240,5 kg", "Ölçülen———Not: Bu partide alaşım aralığı dışındaki analiz için üretim şefi onaylı sapma kaydı vardır.");
        // Neither the failing analysis's value nor the remainder element Fe may appear anywhere.
        p.Yok("3,91", "Fe");
        // Only heat A has a mechanical test, so its table appears once; the deviation note
        // likewise appears once, for heat B.
        Assert.Equal(1, p.Say("Çekme MPa"));
        Assert.Equal(1, p.Say("onaylı sapma kaydı"));
    }

    [Fact]
    public void SevkIrsaliyesi_TamBilgiVeEksikKontrolu()
    {
        using var o = new Ortam();
        var t = Kur(o);
        var sip = Ekle(o, "siparis", new() { ["siparis_no"] = "SIP-2026-0007", ["cari_id"] = t.Cari });
        var nakliyeci = Ekle(o, "cari", new() { ["unvan"] = "Hızlı Lojistik" });
        var lot = Lot(o, t, t.Parti, "LOT-C9");
        // A complete shipment: delivery address, vehicle, driver, carrier, weighed kilograms,
        // certificate type and a sent e-irsaliye with its ETTN.
        var id = Ekle(o, "sevkiyat", new() { ["irsaliye_no"] = "IRS-2026-0101", ["tur"] = "sevk", ["tarih"] = "2026-12-05 09:30:00", ["cari_id"] = t.Cari, ["siparis_id"] = sip,
            ["teslim_adresi"] = "Depo 2, Ergene OSB", ["arac_plaka"] = "59 ABC 123", ["sofor_adi"] = "Veli Can", ["sofor_tckn"] = "12345678901", ["nakliyeci_id"] = nakliyeci,
            ["tartilan_kg"] = 1850m, ["sertifika_tipi"] = "en10204_3_1", ["e_irsaliye_durumu"] = "gonderildi", ["e_irsaliye_ettn"] = "5f1c2a9e-77b0", ["toplam_adet"] = 170, ["toplam_kg"] = 2040.5m });
        // Weights print rounded: 12,345 kg each keeps three decimals, the line's 1.851,75 shows as
        // 1.851,8.
        Ekle(o, "sevkiyat_kalem", new() { ["sevkiyat_id"] = id, ["dokum_kayit_id"] = lot, ["parca_id"] = t.Parca, ["adet"] = 150, ["birim_kg"] = 12.345m, ["toplam_kg"] = 1851.75m });
        // A line without a lot shows "—" in the lot column; 9,4375 prints as 9,438 and 188,75 as
        // 188,8.
        Ekle(o, "sevkiyat_kalem", new() { ["sevkiyat_id"] = id, ["parca_id"] = t.Parca, ["adet"] = 20, ["birim_kg"] = 9.4375m, ["toplam_kg"] = 188.75m });

        var p = Uret(o, "sevkiyat", id, "sevk-irsaliyesi");
        // The total row uses the shipment's stored totals, 170 pieces and 2.040,5 kg, which match
        // the lines: 150 + 20 and 1.851,75 + 188,75.
        p.Var("AlıcıAcar Makina A.Ş.VKN/TCKN: 4440012345 · Çorlu V.D.Teslim: Depo 2, Ergene OSB",
            "No: IRS-2026-0101Düzenleme / sevk: 05.12.2026 09:30Sipariş: SIP-2026-0007e-İrsaliye: Gönderildi · ETTN 5f1c2a9e-77b0",
            "1P-7781Pompa gövdesiLOT-C915012,3451.851,82P-7781Pompa gövdesi—209,438188,8Toplam1702.040,5",
            "Araç plakası59 ABC 123ŞoförVeli CanŞoför TCKN12345678901NakliyeciHızlı LojistikTartılan1.850 kgSertifikaEN 10204 3.1");
        // With a delivery address given, the customer's own address is not printed, and a complete
        // form lists no pre-send gaps.
        p.Yok("OSB 3. Cadde", "e-İrsaliye öncesi kontrol:");

        // Nothing filled in: blanks to write on, "—" where final, and the gaps listed before sending.
        var cari2 = Ekle(o, "cari", new() { ["unvan"] = "Demir Döküm Ltd." });
        // Only number, type, date and a customer without tax number: the fields written by hand
        // get dotted blanks, the others "—".
        var id2 = Ekle(o, "sevkiyat", new() { ["irsaliye_no"] = "IRS-2026-0103", ["tur"] = "sevk", ["tarih"] = "2026-12-06 14:00:00", ["cari_id"] = cari2 });
        p = Uret(o, "sevkiyat", id2, "sevk-irsaliyesi");
        // The gap list names the missing fields in a fixed order and ends with a full stop.
        p.Var("AlıcıDemir Döküm Ltd.Teslim:İrsaliye", "Sipariş: —e-İrsaliye:",
            "Araç plakası………Şoför………Şoför TCKN………Nakliyeci—Tartılan—Sertifika—",
            "e-İrsaliye öncesi kontrol: eksik bilgi — araç plakası, şoför adı, şoför TCKN, alıcı VKN/TCKN, teslim adresi.");
        p.Yok("VKN/TCKN:", "ETTN");
    }

    [Fact]
    public void IadeRaporu_PpmLotPartiAnalizZinciriVeHata()
    {
        using var o = new Ortam();
        var t = Kur(o);
        // Dates are built from today so the twelve-month window holds whenever the test runs.
        var bugun = DateTime.Today.ToString("yyyy-MM-dd");
        // Shipped 4.000 in the last year (an older shipment is outside the window), 12 returned.
        foreach (var (tarih, adet) in new[] { (bugun + " 08:00:00", 4000), (DateTime.Today.AddDays(-400).ToString("yyyy-MM-dd"), 1000) })
        {
            // Two sevk shipments: 4.000 pieces today and 1.000 pieces 400 days ago, outside the
            // window.
            var s = Ekle(o, "sevkiyat", new() { ["irsaliye_no"] = "IRS-" + adet, ["tur"] = "sevk", ["tarih"] = tarih, ["cari_id"] = t.Cari });
            Ekle(o, "sevkiyat_kalem", new() { ["sevkiyat_id"] = s, ["parca_id"] = t.Parca, ["adet"] = adet });
        }
        Analiz(o, t, t.Parti, "N-R1", "2026-12-01 10:00:00", "uygun", new() { ["c"] = 3.6m });
        // The later, failing analysis of the same heat; the report shows this one because it is
        // the latest.
        Analiz(o, t, t.Parti, "N-R2", "2026-12-01 11:00:00", "uygun_degil", new() { ["mg"] = 0.021m, ["sapan_elementler"] = "Mg" });
        var lot = Lot(o, t, t.Parti, "LOT-R5");
        // The return itself is of type musteri_iadesi; its 10 + 2 = 12 pieces are the rejects.
        var id = Ekle(o, "sevkiyat", new() { ["irsaliye_no"] = "IADE-2026-0003", ["tur"] = "musteri_iadesi", ["tarih"] = bugun + " 10:15:00", ["cari_id"] = t.Cari, ["notlar"] = "Müşteri 8D raporu istedi" });
        // Defect code d03 prints as "D03" with its name and the category Döküm; k01 below prints
        // as "K01" under Kalıp.
        Ekle(o, "sevkiyat_kalem", new() { ["sevkiyat_id"] = id, ["dokum_kayit_id"] = lot, ["parca_id"] = t.Parca, ["adet"] = 10, ["hata_kodu"] = "d03", ["iade_nedeni"] = "Çekinti boşluğu" });
        Ekle(o, "sevkiyat_kalem", new() { ["sevkiyat_id"] = id, ["parca_id"] = t.Parca, ["adet"] = 2, ["hata_kodu"] = "k01", ["iade_nedeni"] = "Kum izi" });

        var p = Uret(o, "sevkiyat", id, "iade-raporu");
        // 12 / 4.000 × 1.000.000 = 3.000 ppm; the 1.000 old pieces stay out of the base, and the
        // returned pieces are not added to it.
        p.Var("Son 12 ay dış ret: 3.000 ppm (12 / 4.000)", "Belge: IADE-2026-0003Tarih: " + DateTime.Today.ToString("dd.MM.yyyy") + " 10:15",
            // The latest analysis of the lot's heat, whatever its result; a line without a lot breaks the chain.
            "P-7781LOT-R5IF2-261201-0110D03 ÇekintiDökümÇekinti boşluğuUygun değilMg",
            "P-7781—2K01 Kum kalıntısıKalıpKum izi—Kök neden", "Müşteri 8D raporu istedi");
    }

    // ------------------------------------------------------------------ purchase documents
    private static (long Satici, long Fis) Hurda(Ortam o)
    {
        o.App.AyarYaz("firma_adi", "Deneme Dökümhanesi");
        // An 11-digit identity number as the tax number; the scrap slip prints it masked and the
        // gider pusulası in full.
        var satici = Ekle(o, "cari", new() { ["unvan"] = "Yusuf Kaya", ["vkn_tckn"] = "12345678901", ["adres"] = "Sanayi Sitesi 4. Blok" });
        // Stored figures: net 12.500 − 4.300 = 8.200 kg; a 1 % deduction of 82 kg leaves 8.118 kg;
        // 8.118 × 12,12 = 98.390,16; KDV 20 % is 19.678,03, half of it withheld 9.839,02; stopaj 2
        // % is 1.967,80; payable 98.390,16 − 1.967,80 = 96.422,36.
        var fis = Ekle(o, "hurda_alim", new() { ["fis_no"] = "HA-2026-0015", ["tarih"] = "2026-12-04 08:05:00", ["satici_id"] = satici, ["arac_plaka"] = "34 HRD 77",
            ["kantar_brut_kg"] = 12500m, ["kantar_dara_kg"] = 4300m, ["kantar_net_kg"] = 8200m, ["odeme_sekli"] = "banka", ["durum"] = "taslak",
            ["kdv_orani"] = 20m, ["tevkifat_orani"] = 50m, ["stopaj_orani"] = 2m, ["ara_toplam"] = 98390.16m, ["kdv_tutari"] = 19678.03m, ["tevkif_edilen_kdv"] = 9839.02m,
            ["stopaj_tutari"] = 1967.8m, ["odenecek_tutar"] = 96422.36m, ["tartilan_toplam_kg"] = 8200m, ["kesinti_toplam_kg"] = 82m, ["odenecek_toplam_kg"] = 8118m });
        Ekle(o, "hurda_alim_kalem", new() { ["hurda_alim_id"] = fis, ["malzeme_id"] = Malzeme(o, "Çelik hurda"), ["tartilan_kg"] = 8200m, ["kesinti_yuzde"] = 1m, ["kesinti_kg"] = 82m,
            ["odenecek_kg"] = 8118m, ["birim_fiyat_kg"] = 12.12m, ["tutar"] = 98390.16m });
        return (satici, fis);
    }

    [Fact]
    public void HurdaAlimFisi_KantarKalemlerVeKdvUygulamasinaGoreToplamlar()
    {
        using var o = new Ortam();
        var (_, id) = Hurda(o);
        // The tevkifatli treatment shows the KDV and withheld KDV lines; the payable amount
        // printed is the stored one.
        Yaz(o, "hurda_alim", id, new() { ["kdv_uygulamasi"] = "tevkifatli" });

        var p = Uret(o, "hurda_alim", id, "hurda-alim-fisi");
        p.Var("Fiş: HA-2026-0015 · 04.12.2026 08:05Plaka: 34 HRD 77 · Şoför: —Brüt 12.500 kg − dara 4.300 kg = net 8.200 kg",
            "1Çelik hurda8.200,0%1 · 82,0 kg8.118,012,12 ₺98.390,16 ₺Toplam8.200,082,08.118,098.390,16 ₺",
            "Ara toplam98.390,16 ₺KDV (%20)19.678,03 ₺Tevkif edilen KDV (%50)−9.839,02 ₺Ödenecek tutar96.422,36 ₺",
            "Yalnız doksan altı bin dört yüz yirmi iki Türk lirası otuz altı kuruş. Ödeme şekli: Banka / havale. Uygulama: Tevkifatlı KDV.",
            "Taslak fiş — muhasebe onayından sonra stok girişi yapılır.", "Teslim eden (satıcı)Yusuf KayaKantarMuhasebe onayı");
        // The seller number is masked on this slip, and neither the stopaj line nor the 17/4-g
        // note belongs to the tevkifatli treatment.
        p.Yok("12345678901", "stopajı", "17/4-g");

        // Each treatment adds only its own lines; an approved slip drops the draft warning.
        Yaz(o, "hurda_alim", id, new() { ["durum"] = "onaylandi" });
        // Each tuple holds a treatment, texts that must appear and texts that must not. Only
        // kdv_uygulamasi changes, not the stored amounts, so the payable amount stays 96.422,36 in
        // every case.
        foreach (var (kdv, olan, olmayan) in new[] {
            ("normal", new[] { "Ara toplam98.390,16 ₺KDV (%20)19.678,03 ₺Ödenecek tutar" }, new[] { "Tevkif", "stopajı", "17/4-g" }),
            ("gider_pusulasi", new[] { "Ara toplam98.390,16 ₺Gelir vergisi stopajı (%2)−1.967,80 ₺Ödenecek tutar" }, new[] { "KDV (%", "Tevkif", "17/4-g" }),
            ("istisna_17_4g", new[] { "Ara toplam98.390,16 ₺Ödenecek tutar96.422,36 ₺", "Teslim KDV Kanunu 17/4-g maddesi uyarınca KDV'den istisnadır." }, new[] { "KDV (%", "stopajı" }) })
        {
            Yaz(o, "hurda_alim", id, new() { ["kdv_uygulamasi"] = kdv });
            p = Uret(o, "hurda_alim", id, "hurda-alim-fisi");
            p.Var(olan);
            p.Yok(olmayan);
            // The approved status written before the loop holds for every render.
            p.Yok("Taslak fiş");
        }
        // The masked identity number prints its asterisks as they are, not as bold markup.
        p.Var("SatıcıYusuf KayaVKN/TCKN: 123******01Sanayi Sitesi 4. Blok");
    }

    [Fact]
    public void GiderPusulasi_SaticiStopajVeNetOdeme()
    {
        using var o = new Ortam();
        var (_, id) = Hurda(o);
        Yaz(o, "hurda_alim", id, new() { ["kdv_uygulamasi"] = "gider_pusulasi" });

        // Unlike the scrap slip, this document prints the seller's identity number in full and
        // shows stopaj as a plain amount without a minus sign.
        var p = Uret(o, "hurda_alim", id, "gider-pusulasi");
        p.Var("İşi yapan / malı satanYusuf KayaTCKN: 12345678901Sanayi Sitesi 4. Blok", "Seri / sıra: HA-2026-0015Tarih: 04.12.2026Satıcı belge no: —",
            "Çelik hurda8.118,012,12 ₺98.390,16 ₺", "Brüt tutar98.390,16 ₺Gelir vergisi stopajı (%2)1.967,80 ₺Net ödenen96.422,36 ₺",
            "Yalnız doksan altı bin dört yüz yirmi iki Türk lirası otuz altı kuruş net ödenmiştir.", "Malı satanYusuf KayaDüzenleyenDeneme Dökümhanesi");
        // The slip number is bold.
        Assert.Contains("HA-2026-0015", p.Kalin);
    }

    // ------------------------------------------------------------------ other documents
    [Fact]
    public void ModelEmanetTutanagi_SahipRafDurumVeHareketTuruneGoreMetin()
    {
        using var o = new Ortam();
        var t = Kur(o);
        // teslim_alma is the intake of a customer's pattern; the movement's own shelf R9-A1 is
        // shown instead of the part's R4-B2, next to the part's pattern data (M-318, 2 core boxes,
        // 1.250 moulds, last use 20.11.2026).
        var id = Ekle(o, "model_hareket", new() { ["tutanak_no"] = "MT-2026-0004", ["tarih"] = "2026-02-10", ["tur"] = "teslim_alma", ["parca_id"] = t.Parca, ["cari_id"] = t.Cari,
            ["teslim_eden"] = "Ece Acar", ["teslim_alan"] = "Mehmet Usta", ["parca_sayisi"] = 3, ["durum_aciklamasi"] = "Sol maça sandığı çatlak", ["raf_konumu"] = "R9-A1" });

        var p = Uret(o, "model_hareket", id, "model-emanet-tutanagi");
        p.Var("Model sahibiAcar Makina A.Ş.OSB 3. Cadde No 7 Çorlu", "No: MT-2026-0004Tarih: 10.02.2026İşlem: Teslim alma",
            "ParçaP-7781 Pompa gövdesiModel noM-318Model türü / malzemesiEl kalıp modeli · AlüminyumModel parça adedi3Maça sandığı2Raf konumuR9-A1Toplam kalıp1.250Son kullanım20.11.2026",
            "Teslimdeki durum ve eksikler Sol maça sandığı çatlak", "model müşteri malı olarak emanete alınmıştır", "Teslim edenEce AcarTeslim alanMehmet Usta");

        // No owner: "—"; no shelf on the movement: the part's shelf; no condition text: no section.
        Yaz(o, "model_hareket", id, new() { ["cari_id"] = null, ["raf_konumu"] = null, ["durum_aciklamasi"] = null });
        // For every other movement type the intake sentence is gone; tamire_gonderim gets a
        // general sentence.
        foreach (var (tur, metin) in new[] { ("musteriye_iade", "eksiksiz olarak sahibine iade edilmiştir; emanet sona ermiştir."),
                                             ("imha", "Müşterinin yazılı onayıyla model imha edilmiştir."), ("tamire_gonderim", "Model hareketi kayıt altına alınmıştır.") })
        {
            Yaz(o, "model_hareket", id, new() { ["tur"] = tur });
            p = Uret(o, "model_hareket", id, "model-emanet-tutanagi");
            // The owner "—" runs straight into the next heading, and the shelf falls back to the
            // part's.
            p.Var("Model sahibi—Tutanak", "Raf konumuR4-B2", metin);
            p.Yok("Teslimdeki durum", "emanete alınmıştır");
        }
    }

    [Fact]
    public void EndeksliFiyatListesi_YalnizAktifEndeksliParcalarDonemOrtalamasiVeKur()
    {
        using var o = new Ortam();
        var t = Kur(o);
        // First day of the previous month: back to the 1st of this month, then one month earlier;
        // on 15.12.2026 this gives 01.11.2026.
        var onceki = DateTime.Today.AddDays(1 - DateTime.Today.Day).AddMonths(-1);
        var donem = Tr.AyAdi(onceki.Month) + " " + onceki.Year + " ortalaması";
        // Days 3 and 20 of that month fall in the period, day 40 lies in a later month and is left
        // out: LME_AL averages (2.400 + 2.500) / 2 = 2.450,00 and USD_TRY (32,4 + 32,6) / 2 =
        // 32,5.
        foreach (var (endeks, gun, deger) in new[] { ("LME_AL", 3, 2400m), ("LME_AL", 20, 2500m), ("USD_TRY", 3, 32.4m), ("USD_TRY", 20, 32.6m), ("LME_AL", 40, 9000m) })
            Ekle(o, "endeks_deger", new() { ["endeks"] = endeks, ["tarih"] = onceki.AddDays(gun - 1).ToString("yyyy-MM-dd"), ["deger"] = deger });
        var diger = Ekle(o, "cari", new() { ["unvan"] = "Demir Döküm Ltd." });
        // Five parts for the filter: E-200 and E-100 qualify; E-300 is inactive, E-400 is
        // fixed-price and E-500 belongs to another customer.
        foreach (var (no, cari, tip, aktif) in new[] { ("E-200", t.Cari, "kg_endeksli", 1), ("E-100", t.Cari, "kg_endeksli", 1), ("E-300", t.Cari, "kg_endeksli", 0),
                                                        ("E-400", t.Cari, "kg_sabit", 1), ("E-500", diger, "kg_endeksli", 1) })
            Ekle(o, "parca", new() { ["parca_no"] = no, ["ad"] = "Gövde " + no, ["cari_id"] = cari, ["fiyat_tipi"] = tip, ["aktif"] = aktif, ["endeks"] = no == "E-100" ? "LME_CU" : "LME_AL",
                ["doviz"] = no == "E-100" ? "EUR" : "TRY", ["baz_kg_fiyat"] = 95.5m, ["baz_endeks"] = 2300m, ["baz_kur"] = 30m, ["metal_payi"] = 0.85m, ["kg_fiyat"] = 118.4m,
                ["birim_fiyat"] = 1420.8m, ["son_fiyat_guncelleme"] = no == "E-100" ? "2026-11-03" : "2026-12-01" });

        // Rendered from the customer record, not a part.
        var p = Uret(o, "cari", t.Cari, "endeksli-fiyat-listesi");
        p.Var("Sayın Acar Makina A.Ş.",
            // In part-number order; a part whose index has no value in the period shows "—".
            "E-100Gövde E-100LME Bakır" + donem + "95,50 ₺2.300,00—0,85118,40 ₺1.420,80 ₺",
            "E-200Gövde E-200LME Alüminyum" + donem + "95,50 ₺2.300,002.450,00× 32,50000,85118,40 ₺1.420,80 ₺",
            "Güncel kg fiyatı son onaylanan fiyat güncellemesidir (03.11.2026, 01.12.2026).");
        // E-100 was inserted after E-200 but lists first, so rows follow part number.
        Assert.True(p.Sira("E-100Gövde") < p.Sira("E-200Gövde"));
        // The current kg price is bold.
        Assert.Contains("118,40", p.Kalin);
        p.Yok("E-300", "E-400", "E-500");
    }

    [Fact]
    public void AtikTeslimKaydi_UreticiAliciLisansVeTehlikeDurumu()
    {
        using var o = new Ortam();
        // The producer block comes from these two settings.
        o.App.AyarYaz("firma_adi", "Deneme Dökümhanesi");
        o.App.AyarYaz("firma_adres", "Ergene OSB 1. Cadde No 2 Tekirdağ");
        var atik = Ekle(o, "malzeme", new() { ["kod"] = "ATK-1", ["ad"] = "Atık döküm kumu", ["sinif"] = "atik", ["atik_kodu"] = "10 09 08", ["tehlikeli_atik"] = 1 });
        // The receiver's licence number prints next to its title.
        var alici = Ekle(o, "cari", new() { ["unvan"] = "Ekoloji Geri Kazanım A.Ş.", ["atik_lisans_no"] = "LS-2023-118" });
        var id = Ekle(o, "stok_hareket", new() { ["tarih"] = "2026-12-06", ["malzeme_id"] = atik, ["hareket_turu"] = "cikis_atik_teslim", ["yon"] = "cikis", ["miktar_kg"] = 12500m,
            ["atik_alici_id"] = alici, ["motat_form_no"] = "MTF-88412", ["arac_plaka"] = "59 TK 404", ["aciklama"] = "Big-bag 25 adet" });

        var p = Uret(o, "stok_hareket", id, "atik-teslim-kaydi");
        p.Var("Atık üreticisiDeneme DökümhanesiErgene OSB 1. Cadde No 2 TekirdağAlıcı (lisanslı)Ekoloji Geri Kazanım A.Ş.Lisans no: LS-2023-118",
            "Teslim tarihi06.12.2026AtıkAtık döküm kumuAtık kodu10 09 08TehlikeliEvetMiktar12.500,0 kgMoTAT taşıma formuMTF-88412Araç plakası59 TK 404AçıklamaBig-bag 25 adet");
        Assert.Contains("MTF-88412", p.Kalin);

        // Dropping the hazard flag on the material and the receiver on the movement gives "Hayır"
        // and a licence of "—".
        Yaz(o, "malzeme", atik, new() { ["tehlikeli_atik"] = 0 });
        Yaz(o, "stok_hareket", id, new() { ["atik_alici_id"] = null });
        Uret(o, "stok_hareket", id, "atik-teslim-kaydi").Var("Lisans no: —", "TehlikeliHayır");
    }

    // ------------------------------------------------------------------ registration and conditions
    [Fact]
    public void Belgeler_HepsiKayitliVeKosullarSunulacakKayitlariSecer()
    {
        using var o = new Ortam();
        var app = o.App;
        // Both key lists are sorted before comparing, so the schema's documents and the registered
        // renderers must match as sets.
        Assert.Equal(app.Sema.Belgeler.Keys.OrderBy(x => x), app.Davranis.Belgeler.Keys.OrderBy(x => x));
        Assert.Equal(15, app.Davranis.Belgeler.Count);

        // BelgeUygun takes the document code, a record and the app; the records below are built in
        // memory with only the fields a condition reads.
        bool Uygun(string kod, Kayit k) => app.Davranis.BelgeUygun(kod, k, app);
        // Builds an unsaved record from name–value pairs.
        Kayit K(params (string, object)[] a) { var k = new Kayit(); foreach (var (x, y) in a) k[x] = y; return k; }

        Assert.True(Uygun("siparis-onay", K(("durum", "acik"))));
        Assert.False(Uygun("siparis-onay", K(("durum", "iptal"))));
        Assert.True(Uygun("sarj-foyu", K(("durum", "planlandi"))));
        Assert.False(Uygun("sarj-foyu", K(("durum", "iptal"))));
        Assert.True(Uygun("parti-raporu", K(("durum", "dokumde"))) && Uygun("parti-raporu", K(("durum", "kapandi"))));
        Assert.False(Uygun("parti-raporu", K(("durum", "ergitiliyor"))));
        // The certificate needs a sevk shipment that is not cancelled.
        Assert.True(Uygun("muayene-belgesi", K(("tur", "sevk"), ("durum", "sevk_edildi"))));
        Assert.False(Uygun("muayene-belgesi", K(("tur", "sevk"), ("durum", "iptal"))));
        Assert.False(Uygun("muayene-belgesi", K(("tur", "musteri_iadesi"), ("durum", "sevk_edildi"))));
        // The waybill is offered for a sevk shipment even when cancelled, unlike the certificate.
        Assert.True(Uygun("sevk-irsaliyesi", K(("tur", "sevk"), ("durum", "iptal"))));
        Assert.False(Uygun("sevk-irsaliyesi", K(("tur", "musteri_iadesi"))));
        Assert.True(Uygun("iade-raporu", K(("tur", "musteri_iadesi"))));
        Assert.False(Uygun("iade-raporu", K(("tur", "sevk"))));
        Assert.True(Uygun("gider-pusulasi", K(("kdv_uygulamasi", "gider_pusulasi"))));
        Assert.False(Uygun("gider-pusulasi", K(("kdv_uygulamasi", "normal"))));
        Assert.True(Uygun("atik-teslim-kaydi", K(("hareket_turu", "cikis_atik_teslim"))));
        Assert.False(Uygun("atik-teslim-kaydi", K(("hareket_turu", "cikis_sarf"))));

        // The indexed price list is offered for a customer with at least one kg-indexed part.
        var endeksli = Ekle(o, "cari", new() { ["unvan"] = "A" });
        var sabit = Ekle(o, "cari", new() { ["unvan"] = "B" });
        Ekle(o, "parca", new() { ["parca_no"] = "X1", ["cari_id"] = endeksli, ["fiyat_tipi"] = "kg_endeksli" });
        Ekle(o, "parca", new() { ["parca_no"] = "X2", ["cari_id"] = sabit, ["fiyat_tipi"] = "kg_sabit" });
        // This condition looks at the customer's parts, so the record is read back through
        // app.Bul; a customer with only kg_sabit parts is not offered the list.
        Assert.True(Uygun("endeksli-fiyat-listesi", app.Bul("cari", endeksli)));
        Assert.False(Uygun("endeksli-fiyat-listesi", app.Bul("cari", sabit)));
    }
}
