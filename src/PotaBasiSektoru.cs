/*
 * Plugs the foundry sector into the shared interface framework. It supplies branding and caption
 * text, and in Davranislar it registers hooks for each table name: before/after save and delete
 * handlers, computed virtual columns, default values, row colours, detail panels and action
 * conditions. Most of that work is delegated to Pb and PbArayuz. The same Davranis object also
 * receives dashboard panels, reports, document conditions and writers, custom pages, the demo
 * loader and the tests. EkranSenaryolari reads existing records and yields screen scenarios that
 * open pages or reports on sample data, skipping any scenario whose required record is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace PotaBasi
{
    /// <summary>PotaBaşı — dökümhane (döküm) üretim ve kalite yazılımı sektörü.</summary>
    public sealed class PotaBasiSektoru : ArayuzSektoru
    {
        /// <summary>
        /// Branding is built once by the property initializer. Each GirisMaddeleri entry holds an
        /// icon key before the vertical bar and its feature line after it.
        /// </summary>
        public override Marka Marka { get; } = new Marka
        {
            Ad = "PotaBaşı",
            AsciiAd = "PotaBasi",
            UrunKodu = "PB",
            Sektor = "Dökümhaneler (Demir, Çelik, Alüminyum, Pirinç Döküm Atölyeleri)",
            Slogan = "Şarj hesabından sertifikaya: parti, lot ve gerçek ton maliyeti",
            Renk = "#b45309", Ikon = "alev", Surum = "1.0.0",
            GirisMaddeleri = new[]
            {
                "laboratuvar|Seyrelme etkili şarj hesabı ve spektrometre düzeltme önerisi",
                "alev|Ocak başı: gerçek şarj, kWh sayacı, tarife dilimli enerji maliyeti",
                "etiket|Parti → lot → sevkiyat izlenebilirliği ve EN 10204 muayene belgesi",
                "hedef|Parça bazında döküm randımanı ve hata kodlu fire Pareto'su",
                "terazi|Kantarlı hurda alımı: KDV istisnası, tevkifat, gider pusulası",
            },
        };

        public override string GirisBasligi => "Şarjdan sevkiyata dökümhanenin tüm akışı tek ekranda.";
        public override string SektorSatiri => "Dökümhane programı";
        public override string FirmaEtiketi => "Dökümhane";
        /// <summary>
        /// The example caption and the demo firm name use the same firm name, so the sample text
        /// matches the data the demo loader creates.
        /// </summary>
        public override string FirmaOrnegi => "Örn. Selçuklu Döküm Sanayi";
        public override string DemoFirmaAdi => "Selçuklu Döküm Sanayi";

        /// <summary>
        /// Every registration is keyed by a table, report, page or document name string that must
        /// match the framework's names exactly. In the lambdas, k is the record being handled and
        /// eski is its previous version, which is null for a new record as the analysis hook below
        /// checks. kalemler holds the line items and is passed on only by the handlers that need
        /// it.
        /// </summary>
        public override void Davranislar(Davranis d)
        {
            // ----- Cariler. -----
            d.Sanal("cari", "kimlik_maskeli", (k, app) => Pb.KimlikMaskeli(k));
            // Only accounts of type fason_musteri get a balance, computed from their stored loss
            // percentage; every other account returns null and shows an empty cell. The object
            // cast lets the ternary unify a decimal with null.
            d.Sanal("cari", "fason_bakiye_kg", (k, app) => Pb.CariTuru(k, "fason_musteri")
                ? (object)Pb.FasonBakiye(app, k.Id, k.Ondalik("fason_fire_payi_yuzde")) : null);
            // The account pre-save hook receives the old version so that Pb.CariOnce can compare
            // before and after values; the line items are not forwarded.
            d.KaydetOnce("cari", (k, eski, app, kalemler) => Pb.CariOnce(k, eski, app));
            d.DetayEk("cari", (k, app) => PbArayuz.CariOzeti(k, app));
            // Returning null keeps the default row colour; only inactive accounts are greyed.
            d.SatirRengi("cari", (k, app) => k.Bool("aktif") ? null : "gri");

            // ----- Üretim verileri. -----
            d.KaydetOnce("alasim", (k, eski, app, kalemler) => Pb.AlasimOnce(k, eski, app, kalemler));
            d.KaydetSonra("alasim", (k, eski, app, kalemler) => Pb.AlasimSonra(k, app));
            d.DetayEk("alasim", (k, app) => PbArayuz.AlasimOzeti(k, app));

            d.KaydetOnce("malzeme", (k, eski, app, kalemler) => Pb.MalzemeOnce(k, eski, app));
            d.DetayEk("malzeme", (k, app) => PbArayuz.MalzemeOzeti(k, app));
            // The red warning needs a positive critical level, so a level of 0 disables it. For
            // example, kritik 500 and stok 420 gives red, while kritik 0 and stok 0 gives no
            // colour. Inactive materials are grey before any stock check.
            d.SatirRengi("malzeme", (k, app) => !k.Bool("aktif") ? "gri"
                : (k.Ondalik("kritik_stok_kg") > 0 && k.Ondalik("stok_kg") < k.Ondalik("kritik_stok_kg") ? "kirmizi" : null));

            // Stock movements get hooks at four points: pre-save, post-save with the old version
            // so a changed quantity or material can be handled, pre-delete, and post-delete.
            d.KaydetOnce("stok_hareket", (k, eski, app, kalemler) => Pb.HareketOnce(k, eski, app));
            d.KaydetSonra("stok_hareket", (k, eski, app, kalemler) => Pb.HareketSonra(k, eski, app));
            d.SilOnce("stok_hareket", (k, app) => Pb.HareketSilOnce(k, app));
            // After deletion the record k still carries its malzeme_id, so the stock of the
            // material it belonged to is recalculated without that movement.
            d.SilSonra("stok_hareket", (k, app) => Pb.StokYenile(app, k.Tam("malzeme_id")));
            // Outgoing movements are highlighted yellow; incoming ones keep the default colour.
            d.SatirRengi("stok_hareket", (k, app) => k.Metin("yon") == "cikis" ? "sari" : null);

            // The three scrap-purchase defaults read sector settings, with 20, 70 and 2 passed as
            // the fallback rates for VAT, withholding and the expense-voucher deduction.
            d.Varsayilan("hurda_alim", "kdv_orani", app => app.SektorAyarOndalik("kdv_orani", 20m));
            d.Varsayilan("hurda_alim", "tevkifat_orani", app => app.SektorAyarOndalik("hurda_tevkifat", 70m));
            d.Varsayilan("hurda_alim", "stopaj_orani", app => app.SektorAyarOndalik("gider_pusulasi_stopaj", 2m));
            d.KaydetOnce("hurda_alim", (k, eski, app, kalemler) => Pb.HurdaOnce(k, eski, app));
            d.KaydetSonra("hurda_alim", (k, eski, app, kalemler) => Pb.HurdaSonra(k, app));
            d.SilOnce("hurda_alim", (k, app) => Pb.HurdaSilOnce(k, app));
            d.DetayEk("hurda_alim", (k, app) => PbArayuz.HurdaOzeti(k, app));
            // The checks run in order: a cancelled purchase is grey even when it exceeds the cash
            // limit. Otherwise a breach is red, and a draft without a breach is yellow.
            d.SatirRengi("hurda_alim", (k, app) => k.Metin("durum") == "iptal" ? "gri"
                : Pb.NakitSinirAsimi(app, k) ? "kirmizi" : k.Metin("durum") == "taslak" ? "sari" : null);

            d.KaydetOnce("parca", (k, eski, app, kalemler) => Pb.ParcaOnce(k, eski, app));
            d.DetayEk("parca", (k, app) => PbArayuz.ParcaOzeti(k, app));
            // An inactive part is grey whatever its pattern state; an active part whose pattern
            // needs repair or is under repair is red.
            d.SatirRengi("parca", (k, app) => !k.Bool("aktif") ? "gri"
                : (k.Metin("model_durum") is "tamir_gerekli" or "tamirde" ? "kirmizi" : null));
            // Action 0 on parts is offered only for kg-indexed pricing.
            d.IslemKosulu("parca", 0, (k, app) => k.Metin("fiyat_tipi") == "kg_endeksli");

            d.KaydetOnce("model_hareket", (k, eski, app, kalemler) => Pb.ModelHareketOnce(k, eski, app));
            d.KaydetSonra("model_hareket", (k, eski, app, kalemler) => Pb.ModelHareketSonra(k, app));

            d.KaydetOnce("endeks_deger", (k, eski, app, kalemler) => Pb.EndeksOnce(k, eski, app));
            d.KaydetOnce("fiyat_oneri", (k, eski, app, kalemler) => Pb.FiyatOneriOnce(k, eski, app));
            d.KaydetSonra("fiyat_oneri", (k, eski, app, kalemler) => Pb.FiyatOneriSonra(k, eski, app));
            // Pending proposals are yellow and rejected ones grey; approved or any other state
            // keeps the default colour.
            d.SatirRengi("fiyat_oneri", (k, app) => k.Metin("durum") switch
            {
                "bekliyor" => "sari",
                "reddedildi" => "gri",
                _ => null,
            });

            // ----- Teklif ve sipariş. -----
            d.Varsayilan("teklif_kalem", "genel_gider_kg", app => app.SektorAyarOndalik("genel_gider_kg", 6m));
            // New quote lines take their overhead per kg and profit margin from sector settings,
            // with 6 and 18 as the fallbacks.
            d.Varsayilan("teklif_kalem", "kar_marji_yuzde", app => app.SektorAyarOndalik("kar_marji_yuzde", 18m));
            d.KaydetOnce("teklif", (k, eski, app, kalemler) => Pb.TeklifOnce(k, eski, app));
            d.KaydetSonra("teklif", (k, eski, app, kalemler) => Pb.TeklifSonra(k, app));
            d.DetayEk("teklif", (k, app) => PbArayuz.TeklifOzeti(k, app));
            // Expiry is tested by ordinal string comparison against today, which orders correctly
            // only when both values share the same fixed-width year-first date format. A draft or
            // sent quote with a past validity date is red. A quote with no date is never red, and
            // a rejected quote is grey.
            d.SatirRengi("teklif", (k, app) => (k.Metin("durum") is "taslak" or "gonderildi")
                && !Cevir.Bos(k["gecerlilik_tarihi"]) && string.CompareOrdinal(k.Metin("gecerlilik_tarihi"), Tr.Bugun()) < 0 ? "kirmizi"
                : k.Metin("durum") == "red" ? "gri" : null);
            // The `is ... or ...` pattern applies to the status alone, so action 0 needs both no
            // linked order and a draft, sent or accepted status.
            d.IslemKosulu("teklif", 0, (k, app) => Cevir.Bos(k["siparis_id"]) && k.Metin("durum") is "taslak" or "gonderildi" or "kabul");

            d.KaydetOnce("siparis", (k, eski, app, kalemler) => Pb.SiparisOnce(k, eski, app, kalemler));
            d.KaydetSonra("siparis", (k, eski, app, kalemler) => Pb.SiparisSonra(k, eski, app));
            d.SilOnce("siparis", (k, app) => Pb.SiparisSilOnce(k, app));
            d.DetayEk("siparis", (k, app) => PbArayuz.SiparisOzeti(k, app));
            // An order still open per Pb.AcikSiparis whose due date is before today is red;
            // cancelled orders are grey, and closed orders with a past due date keep the default
            // colour.
            d.SatirRengi("siparis", (k, app) => k.Metin("durum") == "iptal" ? "gri"
                : (Pb.AcikSiparis.Contains(k.Metin("durum")) && !Cevir.Bos(k["termin"])
                   && string.CompareOrdinal(k.Metin("termin"), Tr.Bugun()) < 0 ? "kirmizi" : null));
            // Action 0 on orders uses the same open-status set as the overdue colouring.
            d.IslemKosulu("siparis", 0, (k, app) => Pb.AcikSiparis.Contains(k.Metin("durum")));

            // ----- İş emri. -----
            d.KaydetOnce("is_emri", (k, eski, app, kalemler) => Pb.IsEmriOnce(k, eski, app));
            d.KaydetSonra("is_emri", (k, eski, app, kalemler) => Pb.IsEmriSonra(k, eski, app));
            d.SilOnce("is_emri", (k, app) => Pb.IsEmriSilOnce(k, app));
            // Completed or cancelled work orders are grey. Red needs a past plan date and no
            // moulds poured yet, so a late order that has started pouring is not red. Urgent
            // orders otherwise show yellow.
            d.SatirRengi("is_emri", (k, app) => k.Metin("durum") is "tamamlandi" or "iptal" ? "gri"
                : (!Cevir.Bos(k["plan_tarihi"]) && string.CompareOrdinal(k.Metin("plan_tarihi"), Tr.Bugun()) < 0
                   && k.Tam("dokulen_kalip") == 0 ? "kirmizi"
                : k.Metin("oncelik") == "acil" ? "sari" : null));

            // ----- Ekipman. -----
            d.Sanal("ekipman_takip", "astar_parti_sayaci", (k, app) => k.Metin("tur") == "firin" ? (object)Pb.AstarSayaci(app, k) : null);
            // The remaining days run from today to the next due date; with no next date the column
            // is empty rather than a number.
            d.Sanal("ekipman_takip", "kalan_gun", (k, app) => Cevir.Bos(k["sonraki_tarih"]) ? null : (object)Tr.GunFarki(Tr.Bugun(), k["sonraki_tarih"]));
            d.KaydetOnce("ekipman_takip", (k, eski, app, kalemler) => Pb.EkipmanOnce(k, eski, app));
            d.SatirRengi("ekipman_takip", (k, app) => Pb.EkipmanRengi(k, app));
            // Action 0 on equipment, like the lining counter, is limited to furnaces.
            d.IslemKosulu("ekipman_takip", 0, (k, app) => k.Metin("tur") == "firin");

            // ----- Ergitme partisi (parti defteri). -----
            d.Varsayilan("ergitme_parti", "ocakci", app => app.Kimlik.Rol == "ocakci" ? app.Kimlik.KullaniciAdSoyad : null);
            d.KaydetOnce("ergitme_parti", (k, eski, app, kalemler) => Pb.PartiOnce(k, eski, app, kalemler));
            d.KaydetSonra("ergitme_parti", (k, eski, app, kalemler) => Pb.PartiSonra(k, eski, app));
            d.SilOnce("ergitme_parti", (k, app) => Pb.PartiSilOnce(k, app));
            d.DetayEk("ergitme_parti", (k, app) => PbArayuz.PartiOzeti(k, app));
            // Cancellation wins over everything. A failed or correcting analysis is red next,
            // ahead of the yellow shown while melting or casting.
            d.SatirRengi("ergitme_parti", (k, app) => k.Metin("durum") == "iptal" ? "gri"
                : (k.Metin("analiz_durumu") is "uygun_degil" or "duzeltmede" ? "kirmizi"
                   : (k.Metin("durum") is "ergitiliyor" or "dokumde" ? "sari" : null)));
            // Action 0 on batches is offered only while the batch status is in Pb.AcikParti.
            d.IslemKosulu("ergitme_parti", 0, (k, app) => Pb.AcikParti.Contains(k.Metin("durum")));

            // ----- Spektrometre analizi. -----
            d.Varsayilan("spektro_analiz", "laborant", app => app.Kimlik.Rol == "laborant" ? app.Kimlik.KullaniciAdSoyad : null);
            d.KaydetOnce("spektro_analiz", (k, eski, app, kalemler) => Pb.AnalizOnce(k, eski, app));
            // After an analysis is saved, its batch's analysis state is refreshed. If the edit
            // moved the analysis to another batch, the old batch is refreshed too, so it stops
            // reflecting a result it no longer owns. A new record has null eski and skips the
            // second refresh.
            d.KaydetSonra("spektro_analiz", (k, eski, app, kalemler) =>
            {
                Pb.PartiAnalizYenile(app, k.Tam("ergitme_parti_id"));
                if (eski != null && eski.Tam("ergitme_parti_id") != k.Tam("ergitme_parti_id"))
                    Pb.PartiAnalizYenile(app, eski.Tam("ergitme_parti_id"));
            });
            // Deleting an analysis refreshes the batch it pointed to, using the id still held by
            // the deleted record.
            d.SilSonra("spektro_analiz", (k, app) => Pb.PartiAnalizYenile(app, k.Tam("ergitme_parti_id")));
            d.DetayEk("spektro_analiz", (k, app) => PbArayuz.AnalizOzeti(k, app));
            d.SatirRengi("spektro_analiz", (k, app) => k.Metin("sonuc") == "uygun_degil" ? "kirmizi" : null);

            // ----- Döküm kaydı; lot üretimi. -----
            d.KaydetOnce("dokum_kayit", (k, eski, app, kalemler) => Pb.DokumOnce(k, eski, app));
            // Casting records have hooks on both sides of save and delete, since lots derive from
            // them; the detail panel shows the lot chain.
            d.KaydetSonra("dokum_kayit", (k, eski, app, kalemler) => Pb.DokumSonra(k, eski, app));
            d.SilOnce("dokum_kayit", (k, app) => Pb.DokumSilOnce(k, app));
            d.SilSonra("dokum_kayit", (k, app) => Pb.DokumSilSonra(k, app));
            d.DetayEk("dokum_kayit", (k, app) => PbArayuz.LotZinciri(k, app));
            // An overdue inspection is red and takes precedence. A shipped lot is grey, and a
            // scrap overrun on any other lot is yellow.
            d.SatirRengi("dokum_kayit", (k, app) => Pb.KontrolGecikti(k, app) ? "kirmizi"
                : (k.Metin("durum") == "sevk_edildi" ? "gri"
                   : (Pb.FireAsimi(app, k) ? "sari" : null)));
            // Action 0 on castings is available only before shipment: poured, in cleaning, or
            // inspected.
            d.IslemKosulu("dokum_kayit", 0, (k, app) => k.Metin("durum") is "dokuldu" or "temizlemede" or "kontrol_edildi");

            // ----- Sevkiyat. -----
            d.KaydetOnce("sevkiyat", (k, eski, app, kalemler) => Pb.SevkiyatOnce(k, eski, app, kalemler));
            d.KaydetSonra("sevkiyat", (k, eski, app, kalemler) => Pb.SevkiyatSonra(k, eski, app));
            d.SilOnce("sevkiyat", (k, app) => Pb.SevkiyatSilOnce(k, app));
            d.SilSonra("sevkiyat", (k, app) => Pb.SevkiyatSilSonra(k, app));
            d.DetayEk("sevkiyat", (k, app) => PbArayuz.SevkiyatOzeti(k, app));
            // Cancelled shipments are grey. Customer returns and shipments whose e-waybill was
            // rejected are both red.
            d.SatirRengi("sevkiyat", (k, app) => k.Metin("durum") == "iptal" ? "gri"
                : (k.Metin("tur") == "musteri_iadesi" ? "kirmizi"
                   : (k.Metin("e_irsaliye_durumu") == "red" ? "kirmizi" : null)));
            // Action 0 on shipments needs a normal shipment that is not cancelled.
            d.IslemKosulu("sevkiyat", 0, (k, app) => k.Metin("tur") == "sevk" && k.Metin("durum") != "iptal");

            // ----- İşlemler. -----
            d.IslemAdi("fiyat_guncellendi", "Endeksli fiyat güncellendi");
            d.IslemAdi("tcmb_kur", "TCMB kurları alındı");
            d.IslemAdi("eirsaliye_aktarim", "e-İrsaliye aktarım dosyası");

            // ----- Ana sayfa panoları. -----
            d.PanoOzel(4, PbArayuz.PanoEnerji);
            d.PanoOzel(5, PbArayuz.PanoPareto);
            d.PanoOzel(6, PbArayuz.PanoGunlukSivi);
            d.PanoOzel(7, PbArayuz.PanoSiparis);
            d.PanoOzel(8, PbArayuz.PanoEndeks);
            d.PanoOzel(9, PbArayuz.PanoAnaliz);
            d.PanoOzel(10, PbArayuz.PanoKontrolBekleyen);
            d.PanoOzel(12, PbArayuz.PanoUyarilar);
            d.PanoOzel(13, PbArayuz.PanoHurda);

            // ----- Raporlar. -----
            d.Rapor("randiman-fire", PbRaporlar.RandimanFire);
            d.Rapor("hata-pareto", PbRaporlar.HataPareto);
            d.Rapor("parti-enerji", PbRaporlar.PartiEnerji);
            d.Rapor("analiz-uygunluk", PbRaporlar.AnalizUygunluk);
            d.Rapor("parca-karlilik", PbRaporlar.ParcaKarlilik);
            d.Rapor("malzeme-stok", PbRaporlar.MalzemeStok);
            d.Rapor("siparis-termin", PbRaporlar.SiparisTermin);
            d.Rapor("dis-ret", PbRaporlar.DisRet);
            d.Rapor("model-arsivi", PbRaporlar.ModelArsivi);
            d.Rapor("atik", PbRaporlar.Atik);
            d.Rapor("fason-bakiye", PbRaporlar.FasonBakiye);
            d.Rapor("enerji-karbon", PbRaporlar.EnerjiKarbon);

            // ----- Belgeler. -----
            d.BelgeKosulu("siparis-onay", (k, app) => k.Metin("durum") != "iptal");
            d.BelgeKosulu("sarj-foyu", (k, app) => k.Metin("durum") != "iptal");
            d.BelgeKosulu("parti-raporu", (k, app) => k.Metin("durum") is "dokumde" or "kapandi");
            d.BelgeKosulu("muayene-belgesi", (k, app) => k.Metin("tur") == "sevk" && k.Metin("durum") != "iptal");
            d.BelgeKosulu("sevk-irsaliyesi", (k, app) => k.Metin("tur") == "sevk");
            d.BelgeKosulu("iade-raporu", (k, app) => k.Metin("tur") == "musteri_iadesi");
            d.BelgeKosulu("gider-pusulasi", (k, app) => k.Metin("kdv_uygulamasi") == "gider_pusulasi");
            // This condition runs a parameterised COUNT for every check, with the account id as
            // the parameter. The fixed-price list is allowed only when the account owns at least
            // one kg-indexed part.
            d.BelgeKosulu("endeksli-fiyat-listesi", (k, app) => app.Db.DegerTam("SELECT COUNT(*) FROM `parca` WHERE `cari_id` = ? AND `fiyat_tipi` = 'kg_endeksli'", k.Id) > 0);
            d.BelgeKosulu("atik-teslim-kaydi", (k, app) => k.Metin("hareket_turu") == "cikis_atik_teslim");
            // Writers are attached through the static extension helper, under the same names the
            // conditions above use.
            ArayuzUzantilari.BelgeYaz(d, "teklif-formu", PbBelgeler.TeklifFormu);
            ArayuzUzantilari.BelgeYaz(d, "siparis-onay", PbBelgeler.SiparisOnay);
            ArayuzUzantilari.BelgeYaz(d, "is-emri-karti", PbBelgeler.IsEmriKarti);
            ArayuzUzantilari.BelgeYaz(d, "sarj-foyu", PbBelgeler.SarjFoyu);
            ArayuzUzantilari.BelgeYaz(d, "parti-raporu", PbBelgeler.PartiRaporu);
            ArayuzUzantilari.BelgeYaz(d, "analiz-raporu", PbBelgeler.AnalizRaporu);
            ArayuzUzantilari.BelgeYaz(d, "lot-etiketi", PbBelgeler.LotEtiketi);
            ArayuzUzantilari.BelgeYaz(d, "muayene-belgesi", PbBelgeler.MuayeneBelgesi);
            ArayuzUzantilari.BelgeYaz(d, "sevk-irsaliyesi", PbBelgeler.SevkIrsaliyesi);
            ArayuzUzantilari.BelgeYaz(d, "iade-raporu", PbBelgeler.IadeRaporu);
            ArayuzUzantilari.BelgeYaz(d, "hurda-alim-fisi", PbBelgeler.HurdaAlimFisi);
            ArayuzUzantilari.BelgeYaz(d, "gider-pusulasi", PbBelgeler.GiderPusulasi);
            ArayuzUzantilari.BelgeYaz(d, "model-emanet-tutanagi", PbBelgeler.ModelEmanetTutanagi);
            ArayuzUzantilari.BelgeYaz(d, "endeksli-fiyat-listesi", PbBelgeler.EndeksliFiyatListesi);
            ArayuzUzantilari.BelgeYaz(d, "atik-teslim-kaydi", PbBelgeler.AtikTeslimKaydi);

            // ----- Özel sekmeler. -----
            d.Sayfa("sarj-hesabi", SarjHesabiSayfasi.Ciz);
            d.Sayfa("ocak-basi", OcakBasiSayfasi.Ciz);
            d.Sayfa("uretim-plani", UretimPlaniSayfasi.Ciz);
            d.Sayfa("kontrol-giris", KontrolGirisSayfasi.Ciz);
            d.Sayfa("endeks-fiyat", EndeksFiyatSayfasi.Ciz);
            d.Sayfa("e-irsaliye", EIrsaliyeSayfasi.Ciz);
            d.Sayfa("teklif-donustur", TeklifDonusturSayfasi.Ciz);
            // The demo loader and the tests are registered last, after every table behaviour they
            // rely on.
            d.Demo(PbDemo.Yukle);
            PbTestler.Kaydet(d);
        }

        // ------------------------------------------------------------------
        //  EKRAN SENARYOLARI.
        // ------------------------------------------------------------------
        public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
        {
            // The newest batch still melting is preferred; failing that, the newest batch in
            // casting is taken. At most one furnace-side scenario is produced.
            var parti = app.Listele("ergitme_parti", new Kosul { ["durum"] = "ergitiliyor" }, "tarih DESC", 1).FirstOrDefault()
                        ?? app.Listele("ergitme_parti", new Kosul { ["durum"] = "dokumde" }, "tarih DESC", 1).FirstOrDefault();
            if (parti != null) yield return new EkranSenaryosu("sayfa-ocak-basi-parti", "s:ocak-basi", new { parti = parti.Id });
            var alasim = app.Listele("alasim", new Kosul { ["metal_grubu"] = "sfero" }, "id ASC", 1).FirstOrDefault();
            var firin = app.Listele("ekipman_takip", new Kosul { ["tur"] = "firin" }, "id ASC", 1).FirstOrDefault();
            // The charge calculation scenario needs both a ductile-iron alloy and a furnace; with
            // either missing it is skipped. The sample target is 1800 kg of liquid metal.
            if (alasim != null && firin != null)
                yield return new EkranSenaryosu("sayfa-sarj-hesabi-hesap", "s:sarj-hesabi",
                    new { alasim = alasim.Id, firin = firin.Id, sivi = 1800 });
            // The array value lets either of two statuses match, and ascending date order picks
            // the oldest lot awaiting inspection.
            var kontrol = app.Listele("dokum_kayit", new Kosul { ["durum"] = new[] { "dokuldu", "temizlemede" } }, "tarih ASC", 1).FirstOrDefault();
            if (kontrol != null) yield return new EkranSenaryosu("sayfa-kontrol-giris-lot", "s:kontrol-giris", new { lot = kontrol.Id });
            // This scenario is always produced and opens the page with its price calculation shown.
            yield return new EkranSenaryosu("sayfa-endeks-fiyat-hesap", "s:endeks-fiyat", new { hesapla = 1 });
            // The accepted quote with the highest id is the one offered for conversion to an
            // order.
            var teklif = app.Listele("teklif", new Kosul { ["durum"] = "kabul" }, "id DESC", 1).FirstOrDefault();
            if (teklif != null) yield return new EkranSenaryosu("sayfa-teklif-donustur", "s:teklif-donustur", new { v = "teklif", id = teklif.Id });
            // The query picks the account with the most shipment rows. A result of 0 means no
            // shipments, and the return-rate report scenario is then skipped.
            var musteri = app.Db.DegerTam("SELECT `cari_id` FROM `sevkiyat` GROUP BY `cari_id` ORDER BY COUNT(*) DESC LIMIT 1");
            if (musteri != 0) yield return new EkranSenaryosu("rapor-dis-ret-musteri", "r:dis-ret", new { cari = musteri });
        }
    }
}
