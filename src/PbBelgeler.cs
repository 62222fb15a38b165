/*
 * Produces the foundry's printable documents: quotes, order confirmations, work order cards, melt
 * charge sheets, batch and analysis reports, lot labels, delivery notes, return reports, scrap
 * purchase slips, expense vouchers, model custody records, indexed price lists, waste handover
 * records and EN 10204 certificates. Each public method takes a BelgeYazici, the main Kayit and
 * the Uygulama. It pulls related records through app.Bul, Pb.Bul, app.Kalemler and app.Listele,
 * formats numbers, money and dates with the Tr and Pb helpers, and then calls the writer top to
 * bottom: header boxes, tables, totals, notes and signatures. Record text passes through K or Bos
 * before it reaches the writer. No state is kept between calls except what each method writes into
 * the writer it is given.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace PotaBasi
{
    /// <summary>
    /// Holds no fields. Every method reads what it needs from app on each call, so two documents
    /// built in a row do not affect each other.
    /// </summary>
    public static class PbBelgeler
    {
        /// <summary>
        /// Turns null into an empty string before escaping, so nullable lookups such as
        /// c?.Metin("unvan") can be passed straight in without a null check.
        /// </summary>
        private static string K(string? metin) { return BelgeBicim.Kacis(metin ?? string.Empty); }
        /// <summary>
        /// Returns the placeholder yer unescaped when the text is null, empty or only whitespace,
        /// and otherwise returns the escaped text. For example, Bos("  ", "—") gives "—", while
        /// Bos("abc") gives K("abc").
        /// </summary>
        private static string Bos(string? metin, string yer = "………") { return string.IsNullOrWhiteSpace(metin) ? yer : K(metin); }

        // ================== Teklif formu (PDF) ==================
        public static void TeklifFormu(BelgeYazici b, Kayit t, Uygulama app)
        {
            // The customer lookup may return null, so every customer field below uses ?. and a
            // missing customer leaves those lines blank.
            var c = app.Bul("cari", t.Tam("cari_id"));
            // The Where filter drops blank lines, but the title line always carries the ** markers
            // and is never empty, so only the contact person and address lines can disappear.
            b.Kutular(
                new KutuIcerigi("Sayın", new[] { "**" + K(c?.Metin("unvan")) + "**", K(c?.Metin("yetkili")), K(c?.Metin("adres")) }.Where(x => x.Length > 0).ToArray()),
                new KutuIcerigi("Teklif", new[] { "No: **" + K(t.Metin("teklif_no")) + "**", "Tarih: " + Tr.TarihBicim(t["tarih"]),
                    "Geçerlilik: **" + Tr.TarihBicim(t["gecerlilik_tarihi"]) + "**", "Ödeme: " + Bos(t.Metin("odeme_vadesi"), "—") + " · Döviz: " + app.Goster("teklif", "doviz", t["doviz"]) }));
            int sira = 1;
            var kalemler = app.Kalemler("teklif", t.Id);
            // The int array lists the numeric columns (# and Net kg through Tutar) and leaves out
            // the two text columns. The Parça cell adds the catalogue part's display name on a
            // second line only when parca_id is set, so free-text lines show only their own name.
            b.Tablo(new[] { "#", "Parça", "Alaşım", "Net kg", "Adet", "kg fiyatı", "Adet fiyatı", "Model bedeli", "Tutar" },
                kalemler.Select(k => new[] { (sira++).ToString(Pb.Inv), K(k.Metin("parca_adi")) + (Cevir.Bos(k["parca_id"]) ? "" : "\n" + K(app.GorunumAdi("parca", k.Tam("parca_id")))), K(app.GorunumAdi("alasim", k.Tam("alasim_id"))),
                    Tr.SayiBicim(k["net_agirlik_kg"], 3), Tr.SayiBicim(k["siparis_adet"], 0), Tr.ParaBicim(k["kg_fiyat"]), Tr.ParaBicim(k["birim_fiyat"]), Tr.ParaBicim(k["model_bedeli"]), Tr.ParaBicim(k["tutar"]) }),
                new[] { 0, 3, 4, 5, 6, 7, 8 });
            // The total is the quote's stored ara_toplam. It is not summed from the line amounts
            // here.
            b.Toplamlar(("Toplam (KDV hariç)", Tr.ParaBicim(t["ara_toplam"])));
            // The price formula note is printed only when the field has content. It is passed to
            // UzunMetin without going through K.
            if (!Cevir.Bos(t["fiyat_formulu_notu"])) b.UzunMetin("Fiyat / endeks formülü", t.Metin("fiyat_formulu_notu"));
            // This fixed note is a constant, so it is not escaped. The free notes on the next line
            // are escaped.
            b.Not("Fiyatlar KDV hariçtir. kg fiyatı net parça ağırlığı üzerindendir; model bedeli bir kez faturalanır ve model müşteri malı olarak arşivimizde saklanır. Teklif geçerlilik tarihine kadar geçerlidir.");
            if (!Cevir.Bos(t["notlar"])) b.Not(K(t.Metin("notlar")));
            // The offer-giver's name comes from the creator user id, which may be null. The
            // customer signer is the contact person, which is null when no customer was found.
            b.Imzalar(new Imza("Teklifi veren", app.KullaniciAdi(t.TamVeyaNull("olusturan_id"))),
                      new Imza("Onaylayan (müşteri)", c?.Metin("yetkili")));
        }

        // ================== Sipariş onay (PDF) ==================
        public static void SiparisOnay(BelgeYazici b, Kayit s, Uygulama app)
        {
            // Same customer lookup as the quote. A missing customer reduces the box to the bold
            // title line.
            var c = app.Bul("cari", s.Tam("cari_id"));
            // The c == null check comes first, so c.Metin is never reached on a missing customer.
            // An empty VKN/TCKN produces "" and the Where filter then removes that line.
            b.Kutular(
                new KutuIcerigi("Müşteri", new[] { "**" + K(c?.Metin("unvan")) + "**", K(c?.Metin("adres")), c == null || Cevir.Bos(c["vkn_tckn"]) ? "" : "VKN/TCKN: " + K(c.Metin("vkn_tckn")) }.Where(x => x.Length > 0).ToArray()),
                new KutuIcerigi("Sipariş", new[] { "No: **" + K(s.Metin("siparis_no")) + "**", "Müşteri sipariş no: " + Bos(s.Metin("musteri_siparis_no"), "—"),
                    "Tarih: " + Tr.TarihBicim(s["tarih"]), "Sertifika: " + app.Goster("siparis", "sertifika_tipi", s["sertifika_tipi"]) + (s.Bool("fason_mi") ? " · Fason (müşteri metali)" : "") }));
            // Numbering restarts at 1 for each call because sira is a local.
            int sira = 1;
            // The fourth argument is a footer row with one entry per header. A null leaves that
            // cell empty. The kg and amount totals come from the order record, not from the lines.
            b.Tablo(new[] { "#", "Parça", "Adet", "Toplam kg", "kg fiyatı", "Adet fiyatı", "Tutar", "Termin" },
                app.Kalemler("siparis", s.Id).Select(k => new[] { (sira++).ToString(Pb.Inv), K(app.GorunumAdi("parca", k.Tam("parca_id"))), Tr.SayiBicim(k["adet"], 0), Tr.SayiBicim(k["toplam_kg"], 1),
                    Tr.ParaBicim(k["kg_fiyat"]), Tr.ParaBicim(k["birim_fiyat"]), Tr.ParaBicim(k["tutar"]), Tr.TarihBicim(k["termin"]) }),
                new[] { 0, 2, 3, 4, 5, 6 },
                new[] { null, "Toplam", null, Tr.SayiBicim(s["toplam_kg"], 1), null, null, Tr.ParaBicim(s["toplam_tutar"]), null });
            // Fixed acceptance text for every order. Order-specific notes are not printed on this
            // document.
            b.Not("Siparişiniz yukarıdaki fiyat ve terminlerle kabul edilmiştir. Endeksli fiyatlı parçalarda kg fiyatı, fiyat tespit tarihindeki endeks dönemine göre güncellenebilir. Fiyatlar KDV hariçtir.");
            // This Imzalar overload takes only captions, so both signature blocks print without
            // names.
            b.Imzalar("Satış sorumlusu", "Müşteri onayı");
        }

        // ================== İş emri kartı (PDF) ==================
        public static void IsEmriKarti(BelgeYazici b, Kayit ie, Uygulama app)
        {
            // The part is looked up by its integer id. It may be null, so every part field below
            // is read with ?. or a null check.
            var parca = app.Bul("parca", ie.Tam("parca_id"));
            // Pb.Bul takes the raw field value. When the work order has no linked order, it
            // returns null and the Sipariş row prints "—".
            var siparis = Pb.Bul(app, "siparis", ie["siparis_id"]);
            // Two-column layout: the left column identifies the job, and the right column holds a
            // boxed summary of the pattern (model) the moulders need to pull from the shelf.
            b.IkiSutun(
                sol =>
                {
                    // The Parça value joins number and name with a space. When the part is
                    // missing, both are null, so the cell holds a single space.
                    sol.TanimTablosu(new[] { ("İş emri", "**" + K(ie.Metin("is_emri_no")) + "**"),
                        ("Sipariş", siparis == null ? "—" : K(siparis.Metin("siparis_no")) + " · " + K(app.GorunumAdi("cari", siparis.Tam("cari_id")))),
                        ("Parça", K(parca?.Metin("parca_no") + " " + parca?.Metin("ad"))),
                        ("Müşteri resim no", K(parca?.Metin("musteri_resim_no"))),
                        ("Alaşım", K(app.GorunumAdi("alasim", ie.Tam("alasim_id")))),
                        ("Plan tarihi / hat", Tr.TarihBicim(ie["plan_tarihi"]) + " · " + app.Goster("is_emri", "kalip_hatti", ie["kalip_hatti"])),
                        ("Öncelik", app.Goster("is_emri", "oncelik", ie["oncelik"])) }, 1);
                },
                sag =>
                {
                    // Kalıp sayacı shows the total mould count, and appends " / " plus the mould
                    // life only when kalip_omru is greater than 0. An unset or zero life shows the
                    // total alone. Every part-dependent row gives null when the part is missing.
                    sag.Kutu("Model", k => k.TanimTablosu(new[] {
                        ("Model no", "**" + K(parca?.Metin("model_no")) + "**"), ("Raf konumu", "**" + K(parca?.Metin("raf_konumu")) + "**"),
                        ("Model türü", parca == null ? null : app.Goster("parca", "model_turu", parca["model_turu"])),
                        ("Durum", parca == null ? null : app.Goster("parca", "model_durum", parca["model_durum"])),
                        ("Kalıp sayacı", parca == null ? null : Tr.SayiBicim(parca["toplam_kalip"], 0) + (parca.Tam("kalip_omru") > 0 ? " / " + Tr.SayiBicim(parca["kalip_omru"], 0) : "")) }, 1));
                });
            // Required mould count and liquid metal are read from the work order record. Only the
            // per-part parameters come from the part record.
            b.Bolum("Kalıplama bilgisi");
            b.TanimTablosu(new[] {
                ("Planlanan sağlam adet", Tr.SayiBicim(ie["planlanan_adet"], 0)),
                ("Göz sayısı", Tr.SayiBicim(parca?["goz_sayisi"], 0)),
                ("Maça adedi (kalıp)", Tr.SayiBicim(parca?["maca_adedi_kalip"], 0)),
                ("Kalıp döküm ağırlığı", Pb.Kg(parca?["kalip_dokum_agirligi_kg"], 2)),
                ("Hedef iç fire", "%" + Pb.Yuzde(parca?["hedef_fire_yuzde"], 1)),
                ("Kalıplama tipi", parca == null ? null : app.Goster("parca", "kaliplama_tipi", parca["kaliplama_tipi"])),
                ("Gerekli kalıp", "**" + Tr.SayiBicim(ie["gerekli_kalip"], 0) + "**"),
                ("Gerekli sıvı metal", "**" + Pb.Kg(ie["gerekli_sivi_kg"], 1) + "**") }, 2);
            b.Bolum("Kalıplama kaydı");
            // Five rows of single-space cells with no numeric columns give an empty grid for the
            // moulding shop to fill in by hand.
            b.Tablo(new[] { "Tarih", "Vardiya", "Yapılan kalıp", "Kalıpçı", "Not" },
                Enumerable.Range(0, 5).Select(_ => new[] { " ", " ", " ", " ", " " }), Array.Empty<int>(), null, null, 22f);
            // Free-text notes are escaped, and skipped when empty.
            if (!Cevir.Bos(ie["notlar"])) b.Not(K(ie.Metin("notlar")));
            b.Imzalar("Planlama", "Kalıplama sorumlusu");
        }

        // ================== Şarj föyü (PDF) ==================
        public static void SarjFoyu(BelgeYazici b, Kayit p, Uygulama app)
        {
            // The alloy may be null. In that case the Alaşım box prints dashes and the target
            // analysis section below is skipped entirely.
            var alasim = Pb.Bul(app, "alasim", p["alasim_id"]);
            b.Kutular(
                new KutuIcerigi("Parti", new[] { "Parti no: **" + K(p.Metin("parti_no")) + "**", "Tarih / vardiya: " + Tr.TarihBicim(p["tarih"]) + " · " + app.Goster("ergitme_parti", "vardiya", p["vardiya"]),
                    "Fırın: " + K(app.GorunumAdi("ekipman_takip", p.Tam("firin_id"))), "Ocakçı: " + Bos(p.Metin("ocakci")) }),
                new KutuIcerigi("Alaşım", new[] { "**" + K(alasim == null ? "—" : alasim.Metin("kod") + " " + alasim.Metin("ad")) + "**", "Standart: " + K(alasim?.Metin("standart")),
                    "Hedef sıvı metal: " + Pb.Kg(p["hedef_sivi_kg"], 0), "Döküm sıcaklığı: " + (alasim == null ? "—" : Tr.SayiBicim(alasim["dokum_sicakligi_min"], 0) + " – " + Tr.SayiBicim(alasim["dokum_sicakligi_max"], 0) + " °C") }));
            // The analysis table needs the alloy id for Pb.AlasimTanim, so it is written only when
            // the alloy was found.
            if (alasim != null)
            {
                b.Bolum("Hedef analiz (%)");
                // Writes one row per element in the alloy definition. Pb.Sembol maps the element
                // key to its symbol, and the remainder element is tagged "(kalan)". The target
                // comes from Pb.Hedef and is shown in bold. The two analysis columns are left
                // blank for readings written on the floor.
                b.Tablo(new[] { "Element", "Min", "Hedef", "Maks", "Ön analiz", "Son analiz" },
                    Pb.AlasimTanim(app, alasim.Id).Select(kv => new[] { Pb.Sembol[kv.Key] + (kv.Value.Bool("kalan_mi") ? " (kalan)" : ""), Pb.Yuzde(kv.Value["min_yuzde"], 3), "**" + Pb.Yuzde(Pb.Hedef(kv.Value), 3) + "**",
                        Pb.Yuzde(kv.Value["max_yuzde"], 3), " ", " " }),
                    new[] { 1, 2, 3 }, null, null, 16f);
            }
            b.Bolum("Şarj ve ilaveler");
            int sira = 1;
            // The charge lines are fetched once and enumerated only inside the Tablo call.
            var kalemler = app.Kalemler("ergitme_parti", p.Id);
            // Gerçek kg stays blank until a positive actual weight is recorded. Three extra blank
            // rows are appended for additions made at the furnace. The footer shows the actual
            // total only when sarj_toplam_kg is above 0, and otherwise leaves that cell null.
            b.Tablo(new[] { "#", "Malzeme", "Tür", "Plan kg", "Gerçek kg", "Not" },
                kalemler.Select(k => new[] { (sira++).ToString(Pb.Inv), K(app.GorunumAdi("malzeme", k.Tam("malzeme_id"))), app.Goster("ergitme_parti_kalem", "ilave_turu", k["ilave_turu"]),
                    Tr.SayiBicim(k["planlanan_kg"], 1), k.Ondalik("gercek_kg") > 0 ? Tr.SayiBicim(k["gercek_kg"], 1) : " ", " " })
                    .Concat(Enumerable.Range(0, 3).Select(_ => new[] { " ", " ", " ", " ", " ", " " })),
                new[] { 0, 3, 4 },
                new[] { null, "Toplam", null, Tr.SayiBicim(p["planlanan_toplam_kg"], 1), p.Ondalik("sarj_toplam_kg") > 0 ? Tr.SayiBicim(p["sarj_toplam_kg"], 1) : null, null }, null, 18f);
            // The furnace-side readings are printed as filled values or as dotted blanks, so the
            // sheet works both before and after the melt.
            b.Bolum("Ocak başı kayıtları");
            // Each Cevir.Bos check runs before formatting, so an unset time or meter reading
            // becomes null and Bos prints the dotted placeholder. A set value is formatted first
            // and then escaped by Bos through K. Sıvı metal and cüruf use > 0 instead, so a zero
            // weight also shows the placeholder.
            b.TanimTablosu(new[] {
                ("Başlangıç saati / kWh sayaç ilk", Bos(Cevir.Bos(p["baslangic_saati"]) ? null : Tr.TarihSaatBicim(p["baslangic_saati"]), "………") + " · " + Bos(Cevir.Bos(p["kwh_sayac_ilk"]) ? null : Tr.SayiBicim(p["kwh_sayac_ilk"], 0), "………")),
                ("Bitiş saati / kWh sayaç son", Bos(Cevir.Bos(p["bitis_saati"]) ? null : Tr.TarihSaatBicim(p["bitis_saati"]), "………") + " · " + Bos(Cevir.Bos(p["kwh_sayac_son"]) ? null : Tr.SayiBicim(p["kwh_sayac_son"], 0), "………")),
                ("Döküm sıcaklığı (°C)", Bos(Cevir.Bos(p["dokum_sicakligi"]) ? null : Tr.SayiBicim(p["dokum_sicakligi"], 0), "………")),
                ("Sıvı metal / cüruf (kg)", Bos(p.Ondalik("sivi_metal_kg") > 0 ? Tr.SayiBicim(p["sivi_metal_kg"], 0) : null, "………") + " · " + Bos(p.Ondalik("curuf_kg") > 0 ? Tr.SayiBicim(p["curuf_kg"], 0) : null, "………")) }, 1);
            // Caption-only signatures, printed without names.
            b.Imzalar("Ocakçı", "Üretim şefi");
        }

        // ================== Parti raporu (PDF) ==================
        public static void PartiRaporu(BelgeYazici b, Kayit p, Uygulama app)
        {
            // This one flag decides whether the price and amount columns in the charge table and
            // the cost totals near the end are shown.
            bool maliyet = Pb.MaliyetGorur(app);
            // Pb.TarifeDagit splits the batch's total energy between the start and end times into
            // day, peak and night portions. These are cast to decimal for Tr.SayiBicim in the
            // Dilimler row.
            var dag = Pb.TarifeDagit(app, p["baslangic_saati"], p["bitis_saati"], Cevir.Double(p["enerji_kwh"]));
            b.IkiSutun(
                sol => sol.TanimTablosu(new[] { ("Parti", "**" + K(p.Metin("parti_no")) + "**"),
                    ("Fırın", K(app.GorunumAdi("ekipman_takip", p.Tam("firin_id")))),
                    ("Alaşım", K(app.GorunumAdi("alasim", p.Tam("alasim_id")))),
                    ("Ergitme", Tr.TarihSaatBicim(p["baslangic_saati"]) + " – " + Tr.TarihSaatBicim(p["bitis_saati"])),
                    ("Analiz durumu", app.Goster("ergitme_parti", "analiz_durumu", p["analiz_durumu"])) }, 1),
                sag => sag.TanimTablosu(new[] { ("Şarj / sıvı metal", Pb.Kg(p["sarj_toplam_kg"], 0) + " / " + Pb.Kg(p["sivi_metal_kg"], 0)),
                    ("Ergitme kaybı", "%" + Pb.Yuzde(p["ergitme_kaybi_yuzde"], 2)),
                    ("Cüruf", Pb.Kg(p["curuf_kg"], 0)),
                    ("Enerji", Tr.SayiBicim(p["enerji_kwh"], 0) + " kWh · " + Tr.SayiBicim(p["kwh_ton"], 0) + " kWh/t"),
                    ("Dilimler", "Gündüz " + Tr.SayiBicim((decimal)dag.Gunduz, 0) + " · Puant " + Tr.SayiBicim((decimal)dag.Puant, 0) + " · Gece " + Tr.SayiBicim((decimal)dag.Gece, 0) + " kWh") }, 1));
            b.Bolum("Şarj");
            // The header and the row shape are chosen by the same maliyet flag, so both are 6 wide
            // or both are 4 wide.
            b.Tablo(maliyet ? new[] { "Malzeme", "Tür", "Plan kg", "Gerçek kg", "₺/kg", "Tutar" } : new[] { "Malzeme", "Tür", "Plan kg", "Gerçek kg" },
                app.Kalemler("ergitme_parti", p.Id).Select(k => maliyet
                    ? new[] { K(app.GorunumAdi("malzeme", k.Tam("malzeme_id"))), app.Goster("ergitme_parti_kalem", "ilave_turu", k["ilave_turu"]), Tr.SayiBicim(k["planlanan_kg"], 1), Tr.SayiBicim(k["gercek_kg"], 1), Tr.ParaBicim(k["birim_maliyet"]), Tr.ParaBicim(k["tutar"]) }
                    : new[] { K(app.GorunumAdi("malzeme", k.Tam("malzeme_id"))), app.Goster("ergitme_parti_kalem", "ilave_turu", k["ilave_turu"]), Tr.SayiBicim(k["planlanan_kg"], 1), Tr.SayiBicim(k["gercek_kg"], 1) }));
            b.Bolum("Analizler");
            // The alloy definition is keyed by element. Its key order fixes both the column order
            // and which fields are read from each analysis.
            var tanim = Pb.AlasimTanim(app, p.Tam("alasim_id"));
            var elementler = tanim.Keys.ToList();
            // All spectrometer analyses of this batch, oldest first by time.
            var analizler = app.Listele("spektro_analiz", new Kosul { ["ergitme_parti_id"] = p.Id }, "saat ASC");
            // Header layout is "Numune", then one symbol per element, then "Sonuç". Every row
            // below must have the element count plus 2 cells.
            var baslik = new List<string> { "Numune" };
            baslik.AddRange(elementler.Select(e => Pb.Sembol[e]));
            baslik.Add("Sonuç");
            var satirlar = new List<string[]>();
            // The first row shows each element's range as "min–max". It ends with an empty string
            // so it fills the Sonuç column and keeps the row width equal to the header.
            satirlar.Add(new[] { "Min / maks" }.Concat(elementler.Select(e => Pb.Yuzde(tanim[e]["min_yuzde"], 3) + "–" + Pb.Yuzde(tanim[e]["max_yuzde"], 3))).Append("").ToArray());
            // Each analysis record is indexed by the same element key, which gives one row per
            // sample with its result label at the end.
            satirlar.AddRange(analizler.Select(a => new[] { K(a.Metin("numune_no")) }.Concat(elementler.Select(e => Pb.Yuzde(a[e], 3))).Append(app.Goster("spektro_analiz", "sonuc", a["sonuc"])).ToArray()));
            // BelgeServisi.TabloYaz is used here because the column count depends on the alloy.
            BelgeServisi.TabloYaz(b, baslik, satirlar);
            b.Bolum("Döküm dağılımı");
            // Casting lots poured from this batch, in date order.
            var lotlar = app.Listele("dokum_kayit", new Kosul { ["ergitme_parti_id"] = p.Id }, "tarih ASC");
            // In the footer, mould, piece and good counts are summed from the lots, which gives 0
            // when there are none. Liquid kg instead comes from the batch's dokulen_sivi_kg. The
            // internal scrap percentage column is left empty in the footer.
            b.Tablo(new[] { "Lot", "Parça", "Kalıp", "Parça adet", "Sıvı kg", "Sağlam", "İç fire" },
                lotlar.Select(l => new[] { K(l.Metin("lot_no")), K(app.GorunumAdi("parca", l.Tam("parca_id"))), Tr.SayiBicim(l["kalip_adedi"], 0), Tr.SayiBicim(l["dokulen_parca"], 0),
                    Tr.SayiBicim(l["kullanilan_sivi_kg"], 1), Tr.SayiBicim(l["saglam_adet"], 0), "%" + Pb.Yuzde(l["ic_fire_yuzde"], 1) }),
                new[] { 2, 3, 4, 5, 6 }, new[] { "Toplam", null, Tr.SayiBicim(lotlar.Sum(l => l.Tam("kalip_adedi")), 0), Tr.SayiBicim(lotlar.Sum(l => l.Tam("dokulen_parca")), 0),
                    Tr.SayiBicim(p["dokulen_sivi_kg"], 1), Tr.SayiBicim(lotlar.Sum(l => l.Tam("saglam_adet")), 0), null });
            // Cost totals appear only for users allowed to see costs, matching the cost columns
            // above.
            if (maliyet) b.Toplamlar(("Metal maliyeti", Tr.ParaBicim(p["metal_maliyeti"])), ("Enerji maliyeti", Tr.ParaBicim(p["enerji_maliyeti"])), ("Sıvı metal kg maliyeti", Tr.ParaBicim(p["sivi_maliyet_kg"])));
            // The CO₂ figure and the pot remainder are read from the batch record. The note only
            // describes how the figure was derived.
            b.Not("Karbon göstergesi: " + Tr.SayiBicim(p["karbon_kg"], 0) + " kg CO₂ (elektrik tüketimi × emisyon faktörü; gösterge niteliğindedir). Pota artığı "
                + Pb.Kg(p["pota_artigi_kg"], 0) + " dönüş malzemesi olarak stoka alınmıştır.");
            b.Imzalar("Üretim şefi", "Kalite kontrol");
        }

        // ================== Analiz raporu (PDF) ==================
        public static void AnalizRaporu(BelgeYazici b, Kayit a, Uygulama app)
        {
            // The batch may be missing, and then the Parti cell is empty.
            var parti = Pb.Bul(app, "ergitme_parti", a["ergitme_parti_id"]);
            b.TanimTablosu(new[] { ("Numune", "**" + K(a.Metin("numune_no")) + "**"), ("Numune türü", app.Goster("spektro_analiz", "numune_turu", a["numune_turu"])),
                ("Zaman", Tr.TarihSaatBicim(a["saat"])), ("Parti", K(parti?.Metin("parti_no"))),
                ("Alaşım", K(app.GorunumAdi("alasim", a.Tam("alasim_id")))), ("Laborant", K(a.Metin("laborant"))) }, 2);
            b.Bolum("Kimyasal analiz");
            // Only the elements in the alloy definition are listed, whatever else the analysis
            // record holds.
            var tanim = Pb.AlasimTanim(app, a.Tam("alasim_id"));
            b.Tablo(new[] { "Element", "Min %", "Hedef %", "Maks %", "Ölçülen %", "Değerlendirme" },
                tanim.Select(kv =>
                {
                    // Pb.Sayi gives a nullable number. A null value means the element was not
                    // measured, and both the measured and the evaluation cells then show "—".
                    var v = Pb.Sayi(a[kv.Key]);
                    // When a value is present, Pb.AralikDisi compares it against that element's
                    // definition and picks "Aralık dışı" or "Uygun".
                    return new[] { Pb.Sembol[kv.Key], Pb.Yuzde(kv.Value["min_yuzde"], 3), Pb.Yuzde(Pb.Hedef(kv.Value), 3), Pb.Yuzde(kv.Value["max_yuzde"], 3),
                        v == null ? "—" : "**" + Pb.Yuzde(v, 3) + "**", v == null ? "—" : (Pb.AralikDisi(v.Value, kv.Value) ? "Aralık dışı" : "Uygun") };
                }), new[] { 1, 2, 3, 4 });
            // The CE value is read from the record. The formula is printed as text only, and it is
            // shown only when ce is set.
            if (!Cevir.Bos(a["ce"])) b.Paragraf("Karbon eşdeğeri CE = C + (Si + P) / 3 = **" + Pb.Yuzde(a["ce"], 3) + "**");
            // The section appears when tensile strength or hardness is set. Once shown, all four
            // rows print, even if yield or elongation are empty.
            if (!Cevir.Bos(a["cekme_mpa"]) || !Cevir.Bos(a["sertlik_hb"]))
            {
                b.Bolum("Mekanik test");
                b.TanimTablosu(new[] { ("Çekme (MPa)", Tr.SayiBicim(a["cekme_mpa"], 0)), ("Akma (MPa)", Tr.SayiBicim(a["akma_mpa"], 0)),
                    ("Uzama (%)", Pb.Yuzde(a["uzama_yuzde"], 1)), ("Sertlik (HB)", Tr.SayiBicim(a["sertlik_hb"], 0)) }, 2);
            }
            // Appends the deviating elements after a dash only when that field has content.
            b.Paragraf("Sonuç: **" + app.Goster("spektro_analiz", "sonuc", a["sonuc"]) + "**" + (Cevir.Bos(a["sapan_elementler"]) ? "" : " — " + K(a.Metin("sapan_elementler"))));
            // The lab technician's name is printed under their signature. The quality approval
            // block has no name.
            b.Imzalar(new Imza("Laborant", a.Metin("laborant")), new Imza("Kalite onayı"));
        }

        // ================== Lot etiketi (PDF) ==================
        public static void LotEtiketi(BelgeYazici b, Kayit d, Uygulama app)
        {
            // The page size is set before any content is written, so the whole label is laid out
            // as A6.
            b.SayfaBoyutu = SayfaBoyutu.A6;
            // Both lookups take raw field values and may return null. The cells below then print
            // empty.
            var parca = Pb.Bul(app, "parca", d["parca_id"]);
            var parti = Pb.Bul(app, "ergitme_parti", d["ergitme_parti_id"]);
            // The lot number is the centred, larger headline of the label.
            b.Paragraf(K(d.Metin("lot_no")), align: Hiza.Orta, punto: 16);
            // Customer and alloy are found through the part, with ?? 0 as the id when the part is
            // missing. Sağlam adet uses saglam_adet once any pieces are inspected, and otherwise
            // the poured count. For example, with kontrol_edilen_adet 0 and dokulen_parca 40 it
            // shows 40, and Kontrol reads "Kontrol bekliyor".
            b.TanimTablosu(new[] { ("Parça", K(parca?.Metin("parca_no"))), ("Ad", K(parca?.Metin("ad"))), ("Müşteri", K(app.GorunumAdi("cari", parca?.Tam("cari_id") ?? 0))),
                ("Alaşım", K(app.GorunumAdi("alasim", parca?.Tam("alasim_id") ?? 0))), ("Parti", K(parti?.Metin("parti_no"))),
                ("Döküm", Tr.TarihSaatBicim(d["tarih"])),
                ("Sağlam adet", "**" + Tr.SayiBicim(d.Tam("kontrol_edilen_adet") > 0 ? d["saglam_adet"] : d["dokulen_parca"], 0) + "**"),
                ("Kontrol", d.Tam("kontrol_edilen_adet") > 0 ? Tr.TarihBicim(d["kontrol_tarihi"]) + " · " + K(d.Metin("kontrol_eden")) : "Kontrol bekliyor") }, 1);
        }

        // ================== Sevk irsaliyesi — iç önizleme (E-İRSALİYE) ==================
        public static void SevkIrsaliyesi(BelgeYazici b, Kayit s, Uygulama app)
        {
            // The recipient comes from the shipment's customer. The order lookup may be null when
            // no order is linked.
            var cari = app.Bul("cari", s.Tam("cari_id"));
            var siparis = Pb.Bul(app, "siparis", s["siparis_id"]);
            // The tax office is appended only when a VKN/TCKN line exists. The "Teslim: " line
            // always survives the Where filter because of its prefix. It uses the shipment's own
            // delivery address when non-empty, and otherwise the customer's address. The order
            // reference prefers the customer's order number, then the internal one, then "—". The
            // ETTN is appended only when set.
            b.Kutular(
                new KutuIcerigi("Alıcı", new[] { "**" + K(cari?.Metin("unvan")) + "**", cari == null || Cevir.Bos(cari["vkn_tckn"]) ? "" : "VKN/TCKN: " + K(cari.Metin("vkn_tckn")) + (Cevir.Bos(cari["vergi_dairesi"]) ? "" : " · " + K(cari.Metin("vergi_dairesi")) + " V.D."), "Teslim: " + K(Pb.Metin(s["teslim_adresi"]).Length > 0 ? s.Metin("teslim_adresi") : cari?.Metin("adres")) }
                    .Where(x => x.Length > 0).ToArray()),
                new KutuIcerigi("İrsaliye", new[] { "No: **" + K(s.Metin("irsaliye_no")) + "**", "Düzenleme / sevk: " + Tr.TarihSaatBicim(s["tarih"]),
                    "Sipariş: " + K(siparis?.MetinVeyaNull("musteri_siparis_no") ?? siparis?.Metin("siparis_no") ?? "—"),
                    "e-İrsaliye: " + app.Goster("sevkiyat", "e_irsaliye_durumu", s["e_irsaliye_durumu"]) + (Cevir.Bos(s["e_irsaliye_ettn"]) ? "" : " · ETTN " + K(s.Metin("e_irsaliye_ettn"))) }));
            // Row numbering for the shipment lines starts at 1.
            int sira = 1;
            // Each line looks up its part and casting lot separately. A line without a lot shows
            // "—". The footer piece and kg totals come from the shipment record.
            b.Tablo(new[] { "#", "Parça", "Lot", "Adet", "Birim kg", "Toplam kg" },
                app.Kalemler("sevkiyat", s.Id).Select(k =>
                {
                    var parca = Pb.Bul(app, "parca", k["parca_id"]);
                    var lot = Pb.Bul(app, "dokum_kayit", k["dokum_kayit_id"]);
                    return new[] { (sira++).ToString(Pb.Inv), K(parca?.Metin("parca_no")) + "\n" + K(parca?.Metin("ad")), K(lot?.Metin("lot_no") ?? "—"), Tr.SayiBicim(k["adet"], 0), Tr.SayiBicim(k["birim_kg"], 3), Tr.SayiBicim(k["toplam_kg"], 1) };
                }),
                new[] { 0, 3, 4, 5 }, new[] { null, "Toplam", null, Tr.SayiBicim(s["toplam_adet"], 0), null, Tr.SayiBicim(s["toplam_kg"], 1) });
            // Blank plate, driver or ID fields fall back to Bos's default dotted placeholder.
            // Tartılan shows a weight only when it is above 0.
            b.TanimTablosu(new[] { ("Araç plakası", Bos(s.Metin("arac_plaka"))), ("Şoför", Bos(s.Metin("sofor_adi"))), ("Şoför TCKN", Bos(s.Metin("sofor_tckn"))),
                ("Nakliyeci", Cevir.Bos(s["nakliyeci_id"]) ? "—" : K(app.GorunumAdi("cari", s.Tam("nakliyeci_id")))),
                ("Tartılan", s.Ondalik("tartilan_kg") > 0 ? Pb.Kg(s["tartilan_kg"], 0) : "—"),
                ("Sertifika", app.Goster("sevkiyat", "sertifika_tipi", s["sertifika_tipi"])) }, 2);
            // Pb.IrsaliyeEksikleri returns the names of missing fields. The warning is printed
            // only when the list is non-empty, joined with commas.
            var eksik = Pb.IrsaliyeEksikleri(app, s);
            if (eksik.Count > 0) b.Not("**e-İrsaliye öncesi kontrol:** eksik bilgi — " + string.Join(", ", eksik) + ".");
            // Fixed disclaimer that this printout is an internal preview and not the official
            // e-İrsaliye.
            b.Not("Bu çıktı kâğıt irsaliye ya da e-İrsaliye öncesi kontrol amaçlıdır; e-İrsaliye mükellefleri için resmi belge entegratör üzerinden düzenlenir.");
            // Three caption-only signature blocks: sender, carrier and receiver.
            b.Imzalar("Teslim eden", "Taşıyan (şoför)", "Teslim alan");
        }

        // ================== İade raporu ==================
        public static void IadeRaporu(BelgeYazici b, Kayit s, Uygulama app)
        {
            // The customer is read by integer id for the header box.
            var cari = app.Bul("cari", s.Tam("cari_id"));
            // Pb.DisRetPpm covers this customer from Pb.GunOnce(365) onward. It returns the ppm
            // rate together with the returned and shipped quantities, which are printed as "(iade
            // / sevk)".
            var ppm = Pb.DisRetPpm(app, s.Tam("cari_id"), Pb.GunOnce(365));
            b.Kutular(
                new KutuIcerigi("Müşteri", new[] { "**" + K(cari?.Metin("unvan")) + "**", "Son 12 ay dış ret: **" + Tr.SayiBicim(ppm.Ppm, 0) + " ppm** (" + ppm.Iade + " / " + Tr.SayiBicim(ppm.Sevk, 0) + ")" }),
                new KutuIcerigi("İade", new[] { "Belge: **" + K(s.Metin("irsaliye_no")) + "**", "Tarih: " + Tr.TarihSaatBicim(s["tarih"]) }));
            // The return's lines are read as "sevkiyat" lines under the return record's id. Only
            // the Adet column is marked numeric.
            b.Tablo(new[] { "Parça", "Lot / parti", "Adet", "Hata", "Neden", "Parti analizi" },
                app.Kalemler("sevkiyat", s.Id).Select(k =>
                {
                    // Traceability chain: line to lot, lot to melt batch, batch to its latest
                    // analysis. Each step is skipped when the previous one is null, so a line
                    // without a lot shows "—" in the lot and analysis cells.
                    var lot = Pb.Bul(app, "dokum_kayit", k["dokum_kayit_id"]);
                    var parti = lot == null ? null : Pb.Bul(app, "ergitme_parti", lot["ergitme_parti_id"]);
                    var analiz = parti == null ? null : Pb.SonAnaliz(app, parti.Id);
                    // The Hata cell shows the defect name on the first line and its category from
                    // the same code on the second.
                    return new[] { K(app.GorunumAdi("parca", k.Tam("parca_id"))), K(lot?.Metin("lot_no") ?? "—") + (parti == null ? "" : "\n" + K(parti.Metin("parti_no"))),
                        Tr.SayiBicim(k["adet"], 0), K(Pb.HataAdi(k.Metin("hata_kodu"))) + "\n" + Pb.HataKategori(k.Metin("hata_kodu")), K(k.Metin("iade_nedeni")),
                        analiz == null ? "—" : app.Goster("spektro_analiz", "sonuc", analiz["sonuc"]) + (Cevir.Bos(analiz["sapan_elementler"]) ? "" : "\n" + K(analiz.Metin("sapan_elementler"))) };
                }), new[] { 2 });
            b.Bolum("Kök neden ve düzeltici faaliyet");
            // Three blank, taller rows left for writing root cause and corrective action by hand.
            b.Tablo(new[] { "Kök neden", "Düzeltici faaliyet", "Sorumlu", "Termin" }, Enumerable.Range(0, 3).Select(_ => new[] { " ", " ", " ", " " }), Array.Empty<int>(), null, null, 26f);
            // Free-text notes are escaped, and skipped when empty.
            if (!Cevir.Bos(s["notlar"])) b.Not(K(s.Metin("notlar")));
            // Caption-only signature blocks for quality, production and sales.
            b.Imzalar("Kalite kontrol", "Üretim şefi", "Satış");
        }

        // ================== Hurda alım fişi (PDF) ==================
        public static void HurdaAlimFisi(BelgeYazici b, Kayit f, Uygulama app)
        {
            // The seller is read by integer id. The ID line appears only when the seller exists,
            // and it prints the value returned by Pb.KimlikMaskeli instead of the raw vkn_tckn.
            var satici = app.Bul("cari", f.Tam("satici_id"));
            // Gross, tare and net weight are all read from the slip. The subtraction is shown as
            // text, not computed here.
            b.Kutular(
                new KutuIcerigi("Satıcı", new[] { "**" + K(satici?.Metin("unvan")) + "**", satici == null ? "" : "VKN/TCKN: " + K(Pb.KimlikMaskeli(satici)), K(satici?.Metin("adres")) }.Where(x => x.Length > 0).ToArray()),
                new KutuIcerigi("Kantar", new[] { "Fiş: **" + K(f.Metin("fis_no")) + "** · " + Tr.TarihSaatBicim(f["tarih"]),
                    "Plaka: " + Bos(f.Metin("arac_plaka"), "—") + " · Şoför: " + Bos(f.Metin("sofor"), "—"),
                    "Brüt " + Pb.Kg(f["kantar_brut_kg"], 0) + " − dara " + Pb.Kg(f["kantar_dara_kg"], 0) + " = **net " + Pb.Kg(f["kantar_net_kg"], 0) + "**" }));
            int sira = 1;
            // Kesinti shows the deduction as a percentage and as kg. The footer weights and
            // subtotal are the slip's stored totals.
            b.Tablo(new[] { "#", "Hurda cinsi", "Tartılan kg", "Kesinti", "Ödenecek kg", "₺/kg", "Tutar" },
                app.Kalemler("hurda_alim", f.Id).Select(k => new[] { (sira++).ToString(Pb.Inv), K(app.GorunumAdi("malzeme", k.Tam("malzeme_id"))),
                    Tr.SayiBicim(k["tartilan_kg"], 1), "%" + Pb.Yuzde(k["kesinti_yuzde"], 1) + " · " + Tr.SayiBicim(k["kesinti_kg"], 1) + " kg",
                    Tr.SayiBicim(k["odenecek_kg"], 1), Tr.ParaBicim(k["birim_fiyat_kg"]), Tr.ParaBicim(k["tutar"]) }),
                new[] { 0, 2, 4, 5, 6 }, new[] { null, "Toplam", Tr.SayiBicim(f["tartilan_toplam_kg"], 1), Tr.SayiBicim(f["kesinti_toplam_kg"], 1),
                    Tr.SayiBicim(f["odenecek_toplam_kg"], 1), null, Tr.ParaBicim(f["ara_toplam"]) });
            // kdv_uygulamasi decides which tax rows appear between the subtotal and the payable
            // amount.
            var kdv = f.Metin("kdv_uygulamasi");
            var toplam = new List<(string, string)> { ("Ara toplam", Tr.ParaBicim(f["ara_toplam"])) };
            // "normal" and "tevkifatli" add a VAT row. "tevkifatli" also adds the withheld share
            // as a negative row. "gider_pusulasi" adds only income-tax withholding as a negative
            // row. Any other mode shows only the subtotal and the payable amount.
            if (kdv == "normal" || kdv == "tevkifatli") toplam.Add(("KDV (%" + Pb.Yuzde(f["kdv_orani"], 0) + ")", Tr.ParaBicim(f["kdv_tutari"])));
            if (kdv == "tevkifatli") toplam.Add(("Tevkif edilen KDV (%" + Pb.Yuzde(f["tevkifat_orani"], 0) + ")", "−" + Tr.ParaBicim(f["tevkif_edilen_kdv"])));
            if (kdv == "gider_pusulasi") toplam.Add(("Gelir vergisi stopajı (%" + Pb.Yuzde(f["stopaj_orani"], 1) + ")", "−" + Tr.ParaBicim(f["stopaj_tutari"])));
            // The payable amount is read from the slip and always closes the totals. The minus
            // signs above are display text only.
            toplam.Add(("Ödenecek tutar", Tr.ParaBicim(f["odenecek_tutar"])));
            b.Toplamlar(toplam);
            // The payable amount is written out in words through Tr.Yaziyla. The exemption
            // sentence is added only for the istisna_17_4g mode.
            b.Not("Yalnız " + Tr.Yaziyla(f["odenecek_tutar"]) + ". Ödeme şekli: " + app.Goster("hurda_alim", "odeme_sekli", f["odeme_sekli"]) + ". Uygulama: " + app.Goster("hurda_alim", "kdv_uygulamasi", f["kdv_uygulamasi"]) + "." + (kdv == "istisna_17_4g" ? " Teslim KDV Kanunu 17/4-g maddesi uyarınca KDV'den istisnadır." : ""));
            // The draft warning appears for any status other than "onaylandi", including an empty
            // one.
            if (f.Metin("durum") != "onaylandi") b.Not("**Taslak fiş** — muhasebe onayından sonra stok girişi yapılır.");
            // Seller and weighbridge operator are named, and the accounting approval is left
            // unnamed.
            b.Imzalar(new Imza("Teslim eden (satıcı)", satici?.Metin("unvan")), new Imza("Kantar", app.KullaniciAdi(f.TamVeyaNull("olusturan_id"))), new Imza("Muhasebe onayı"));
        }

        // ================== Gider pusulası (PDF) ==================
        public static void GiderPusulasi(BelgeYazici b, Kayit f, Uygulama app)
        {
            // Same seller lookup as the purchase slip. The box below has no Where filter, so it
            // always has three lines even when fields are empty.
            var satici = app.Bul("cari", f.Tam("satici_id"));
            // The TCKN line prints the seller's vkn_tckn field as stored, without masking.
            b.Kutular(
                new KutuIcerigi("İşi yapan / malı satan", new[] { "**" + K(satici?.Metin("unvan")) + "**", "TCKN: " + K(satici?.Metin("vkn_tckn")), K(satici?.Metin("adres")) }),
                new KutuIcerigi("Pusula", new[] { "Seri / sıra: **" + K(f.Metin("fis_no")) + "**", "Tarih: " + Tr.TarihBicim(f["tarih"]),
                    "Satıcı belge no: " + Bos(f.Metin("satici_belge_no"), "—") }));
            // Quantity is the payable kg after deduction, not the weighed kg. Columns 1 to 3 are
            // marked numeric.
            b.Tablo(new[] { "Malın cinsi", "Miktar (kg)", "Birim fiyat", "Tutar" },
                app.Kalemler("hurda_alim", f.Id).Select(k => new[] { K(app.GorunumAdi("malzeme", k.Tam("malzeme_id"))), Tr.SayiBicim(k["odenecek_kg"], 1), Tr.ParaBicim(k["birim_fiyat_kg"]), Tr.ParaBicim(k["tutar"]) }),
                new[] { 1, 2, 3 });
            // Withholding is shown as a positive amount here, between the gross and the net. All
            // three values are read from the slip.
            b.Toplamlar(("Brüt tutar", Tr.ParaBicim(f["ara_toplam"])), ("Gelir vergisi stopajı (%" + Pb.Yuzde(f["stopaj_orani"], 1) + ")", Tr.ParaBicim(f["stopaj_tutari"])),
                ("Net ödenen", Tr.ParaBicim(f["odenecek_tutar"])));
            // The net amount is written out in words, followed by the fixed legal basis text.
            b.Not("Yalnız " + Tr.Yaziyla(f["odenecek_tutar"]) + " net ödenmiştir. Vergi Usul Kanunu 234. madde uyarınca esnaf muaflığındaki satıcıdan yapılan alım için düzenlenmiştir; kesilen stopaj muhtasar beyanname ile beyan edilir.");
            // The issuer signature carries the company name from settings, which is "" when unset.
            b.Imzalar(new Imza("Malı satan", satici?.Metin("unvan")), new Imza("Düzenleyen", app.Ayar("firma_adi", "")));
        }

        // ================== Model emanet tesellüm tutanağı (PDF) ==================
        public static void ModelEmanetTutanagi(BelgeYazici b, Kayit h, Uygulama app)
        {
            // Part and owner may both be missing. The owner title falls back to "—" before
            // escaping.
            var parca = Pb.Bul(app, "parca", h["parca_id"]);
            var cari = Pb.Bul(app, "cari", h["cari_id"]);
            // The movement type is read once and reused for the closing note.
            var tur = h.Metin("tur");
            b.Kutular(
                new KutuIcerigi("Model sahibi", new[] { "**" + K(cari?.Metin("unvan") ?? "—") + "**", K(cari?.Metin("adres")) }),
                new KutuIcerigi("Tutanak", new[] { "No: **" + K(h.Metin("tutanak_no")) + "**", "Tarih: " + Tr.TarihBicim(h["tarih"]), "İşlem: **" + app.Goster("model_hareket", "tur", h["tur"]) + "**" }));
            // Raf konumu prefers the location on this movement record, and otherwise uses the
            // part's current shelf. The counter and last-use rows come from the part.
            b.TanimTablosu(new[] {
                ("Parça", K(parca?.Metin("parca_no") + " " + parca?.Metin("ad"))),
                ("Model no", K(parca?.Metin("model_no"))),
                ("Model türü / malzemesi", parca == null ? null : app.Goster("parca", "model_turu", parca["model_turu"]) + " · " + app.Goster("parca", "model_malzemesi", parca["model_malzemesi"])),
                ("Model parça adedi", Tr.SayiBicim(h["parca_sayisi"], 0)),
                ("Maça sandığı", Tr.SayiBicim(parca?["maca_sandigi_sayisi"], 0)),
                ("Raf konumu", K(Pb.Metin(h["raf_konumu"]).Length > 0 ? h.Metin("raf_konumu") : parca?.Metin("raf_konumu"))),
                ("Toplam kalıp", Tr.SayiBicim(parca?["toplam_kalip"], 0)),
                ("Son kullanım", Tr.TarihBicim(parca?["son_kullanim_tarihi"])) }, 2);
            // The handover condition text is shown only when present, and passed unescaped to
            // UzunMetin.
            if (!Cevir.Bos(h["durum_aciklamasi"])) b.UzunMetin("Teslimdeki durum ve eksikler", h.Metin("durum_aciklamasi"));
            // The closing statement depends on the movement type: intake, return to customer and
            // destruction each have their own text. Any other type gets a generic sentence.
            b.Not(tur == "teslim_alma"
                ? "Yukarıda bilgileri yazılı model müşteri malı olarak emanete alınmıştır. Model, sahibinin yazılı talebiyle iade edilir; normal aşınma ve kalıp ömrü dışındaki hasarlardan dökümhane sorumludur."
                : tur == "musteriye_iade" ? "Müşteri malı model eksiksiz olarak sahibine iade edilmiştir; emanet sona ermiştir."
                : tur == "imha" ? "Müşterinin yazılı onayıyla model imha edilmiştir." : "Model hareketi kayıt altına alınmıştır.");
            // Handing-over and receiving persons are named from the record.
            b.Imzalar(new Imza("Teslim eden", h.Metin("teslim_eden")), new Imza("Teslim alan", h.Metin("teslim_alan")));
        }

        // ================== Endeksli fiyat listesi (PDF) ==================
        public static void EndeksliFiyatListesi(BelgeYazici b, Kayit cari, Uygulama app)
        {
            // Active indexed-price parts of this customer, sorted by part number.
            var parcalar = app.Listele("parca", new Kosul { ["cari_id"] = cari.Id, ["fiyat_tipi"] = "kg_endeksli", ["aktif"] = 1 }, "parca_no ASC");
            // The box explains the price formula in text. The numbers in the table are not
            // computed from it here.
            b.Kutu("Sayın " + K(cari.Metin("unvan")), "Endeks formülüne bağlı parçalarınızın güncel kg fiyatları aşağıdadır. Formül: yeni kg fiyatı = baz kg fiyatı + (dönem ortalama endeks × kur − baz endeks × baz kur) / 1000 × metal payı (döviz fiyatlı parçalarda kur çarpanı yoktur).");
            b.Tablo(new[] { "Parça", "Endeks / dönem", "Baz kg", "Baz endeks", "Dönem ort.", "Metal payı", "Güncel kg", "Adet fiyatı" },
                parcalar.Select(p =>
                {
                    // Pb.YeniKgFiyat gives the index period label and the period averages. "Dönem
                    // ort." shows "—" when no average index exists, and adds a "× rate" line only
                    // when an average exchange rate is present. The bold Güncel kg is the part's
                    // stored kg_fiyat, not a value computed here.
                    var h = Pb.YeniKgFiyat(app, p);
                    return new[] { K(p.Metin("parca_no")) + "\n" + K(p.Metin("ad")), app.Goster("parca", "endeks", p["endeks"]) + "\n" + h.Donem,
                        Tr.ParaBicim(p["baz_kg_fiyat"]), Tr.SayiBicim(p["baz_endeks"], 2),
                        h.OrtEndeks == null ? "—" : Tr.SayiBicim(h.OrtEndeks, 2) + (h.OrtKur == null ? "" : "\n× " + Tr.SayiBicim(h.OrtKur, 4)),
                        Pb.Yuzde(p["metal_payi"], 3), "**" + Tr.ParaBicim(p["kg_fiyat"]) + "**", Tr.ParaBicim(p["birim_fiyat"]) };
                }), new[] { 2, 3, 4, 5, 6, 7 });
            // Lists at most three distinct last-update dates, taken in part-number order after
            // formatting. Parts never updated are left out.
            b.Not("Güncel kg fiyatı son onaylanan fiyat güncellemesidir (" + string.Join(", ", parcalar.Where(p => !Cevir.Bos(p["son_fiyat_guncelleme"])).Select(p => Tr.TarihBicim(p["son_fiyat_guncelleme"])).Distinct().Take(3)) + "). LME değerleri lisanslı kaynaklardan, kurlar TCMB döviz satış kurundan alınmıştır. Fiyatlar KDV hariçtir.");
            // A single caption-only signature block.
            b.Imzalar("Satış sorumlusu");
        }

        // ================== Atık teslim kaydı / MoTAT dayanaklı (PDF) ==================
        public static void AtikTeslimKaydi(BelgeYazici b, Kayit h, Uygulama app)
        {
            // Waste material and licensed recipient may be missing. Their fields then print empty,
            // and the license number prints "—".
            var atik = Pb.Bul(app, "malzeme", h["malzeme_id"]);
            var alici = Pb.Bul(app, "cari", h["atik_alici_id"]);
            // The producer block uses company name and address from settings, with "" as the
            // default.
            b.Kutular(
                new KutuIcerigi("Atık üreticisi", new[] { "**" + K(app.Ayar("firma_adi", "")) + "**", K(app.Ayar("firma_adres", "")) }),
                new KutuIcerigi("Alıcı (lisanslı)", new[] { "**" + K(alici?.Metin("unvan")) + "**", "Lisans no: " + K(alici?.Metin("atik_lisans_no") ?? "—") }));
            // Tehlikeli prints "Evet" only when the material exists and its flag is true. A
            // missing material prints "Hayır".
            b.TanimTablosu(new[] {
                ("Teslim tarihi", Tr.TarihBicim(h["tarih"])), ("Atık", K(atik?.Metin("ad"))),
                ("Atık kodu", K(atik?.Metin("atik_kodu"))), ("Tehlikeli", atik?.Bool("tehlikeli_atik") == true ? "Evet" : "Hayır"),
                ("Miktar", "**" + Pb.Kg(h["miktar_kg"], 1) + "**"), ("MoTAT taşıma formu", "**" + K(h.Metin("motat_form_no")) + "**"),
                ("Araç plakası", K(h.Metin("arac_plaka"))), ("Açıklama", K(h.Metin("aciklama"))) }, 2);
            // Fixed note that the official transport form is issued in the external system.
            b.Not("Bu kayıt Mobil Atık Takip Sistemi (MoTAT) taşıma formunun ve yıllık EÇBS atık beyanının iç dayanağıdır; resmi form ilgili sistemden düzenlenir.");
            // Three caption-only signatures for handover.
            b.Imzalar("Teslim eden", "Taşıyıcı", "Teslim alan");
        }

        // ================== Muayene belgesi (EN 10204) ==================
        public static void MuayeneBelgesi(BelgeYazici b, Kayit s, Uygulama app)
        {
            var cari = app.Bul("cari", s.Tam("cari_id"));
            var siparis = Pb.Bul(app, "siparis", s["siparis_id"]);
            // Only the two supported certificate types are kept. Any other value, including empty,
            // falls back to 3.1. For example, "en10204_2_2" gives the 2.2 heading and suffix
            // "/22", while "yok" gives 3.1 and "/31".
            var tip = (s.Metin("sertifika_tipi") is "en10204_2_2" or "en10204_3_1") ? s.Metin("sertifika_tipi") : "en10204_3_1";
            // The centred title names the certificate type under EN 10204:2004.
            b.Paragraf("EN 10204:2004 — " + (tip == "en10204_2_2" ? "Tip 2.2 Muayene raporu (test raporu)" : "Tip 3.1 Muayene belgesi"), align: Hiza.Orta, punto: 13);
            // The certificate number is the delivery note number plus "/22" or "/31". The order
            // reference prefers the customer's order number.
            b.Kutular(
                new KutuIcerigi("Alıcı", new[] { "**" + K(cari?.Metin("unvan")) + "**", "Sipariş: " + K(siparis?.MetinVeyaNull("musteri_siparis_no") ?? siparis?.Metin("siparis_no") ?? "—") }),
                new KutuIcerigi("Sevkiyat", new[] { "İrsaliye: **" + K(s.Metin("irsaliye_no")) + "**", "Tarih: " + Tr.TarihBicim(s["tarih"]), "Belge no: " + K(s.Metin("irsaliye_no")) + "/" + (tip == "en10204_2_2" ? "22" : "31") }));
            // Lines without a casting lot are dropped. The rest are grouped by lot id, so several
            // lines from the same lot produce one section.
            var lotlar = app.Kalemler("sevkiyat", s.Id).Where(k => !Cevir.Bos(k["dokum_kayit_id"])).GroupBy(k => k.Tam("dokum_kayit_id"));
            foreach (var g in lotlar)
            {
                // A lot id that no longer resolves is skipped silently, so its lines do not appear
                // on the certificate.
                var lot = app.Bul("dokum_kayit", g.Key);
                if (lot == null) continue;
                var parca = Pb.Bul(app, "parca", lot["parca_id"]);
                var alasim = parca == null ? null : Pb.Bul(app, "alasim", parca["alasim_id"]);
                var parti = Pb.Bul(app, "ergitme_parti", lot["ergitme_parti_id"]);
                // Prefers the result of Pb.SonAnaliz with the extra true argument, and falls back
                // to the latest analysis of the batch when that returns null.
                var analiz = parti == null ? null : (Pb.SonAnaliz(app, parti.Id, true) ?? Pb.SonAnaliz(app, parti.Id));
                var mekanik = parti == null ? null : Pb.MekanikAnaliz(app, parti.Id);
                b.Bolum("Lot " + lot.Metin("lot_no"));
                // The quantity and weight in each section are summed over all lines of that lot.
                // With no alloy, the Malzeme cell shows just " ()".
                b.TanimTablosu(new[] { ("Ürün", K(parca?.Metin("parca_no") + " " + parca?.Metin("ad"))), ("Resim no", K(parca?.Metin("musteri_resim_no"))),
                    ("Malzeme", K(alasim?.Metin("kod") + " (" + alasim?.Metin("standart") + ")")), ("Ergitme partisi (heat)", K(parti?.Metin("parti_no"))),
                    ("Adet / ağırlık", Tr.SayiBicim(g.Sum(k => k.Tam("adet")), 0) + " adet · " + Pb.Kg(g.Sum(k => k.Ondalik("toplam_kg")), 1)),
                    ("Isıl işlem", parca == null ? null : app.Goster("parca", "isil_islem", parca["isil_islem"])) }, 2);
                if (alasim != null)
                {
                    // The remainder element is left out of the certificate's chemistry table.
                    var elementler = Pb.AlasimTanim(app, alasim.Id).Where(x => !x.Value.Bool("kalan_mi")).ToList();
                    var baslik = new List<string> { "%" }; baslik.AddRange(elementler.Select(x => Pb.Sembol[x.Key]));
                    // Rows are Min, Maks and the measured values. With no analysis, every measured
                    // cell shows "—".
                    var satirlar = new List<string[]>
                    {
                        new[] { "Min" }.Concat(elementler.Select(x => Pb.Yuzde(x.Value["min_yuzde"], 3))).ToArray(),
                        new[] { "Maks" }.Concat(elementler.Select(x => Pb.Yuzde(x.Value["max_yuzde"], 3))).ToArray(),
                        new[] { "**Ölçülen**" }.Concat(elementler.Select(x => analiz == null ? "—" : "**" + Pb.Yuzde(analiz[x.Key], 3) + "**")).ToArray()
                    };
                    BelgeServisi.TabloYaz(b, baslik, satirlar);
                    // The mechanical table is written only when a mechanical test exists and the
                    // alloy was found. The Şart row is built from the alloy's minimum strengths
                    // and its hardness range.
                    if (mekanik != null) b.Tablo(new[] { "Mekanik", "Çekme MPa", "Akma MPa", "Uzama %", "Sertlik HB" },
                        new[] { new[] { "Şart", "≥ " + Tr.SayiBicim(alasim["cekme_min_mpa"], 0), "≥ " + Tr.SayiBicim(alasim["akma_min_mpa"], 0), "≥ " + Pb.Yuzde(alasim["uzama_min_yuzde"], 1), Tr.SayiBicim(alasim["sertlik_min_hb"], 0) + " – " + Tr.SayiBicim(alasim["sertlik_max_hb"], 0) },
                            new[] { "**Ölçülen**", Tr.SayiBicim(mekanik["cekme_mpa"], 0), Tr.SayiBicim(mekanik["akma_mpa"], 0), Pb.Yuzde(mekanik["uzama_yuzde"], 1), Tr.SayiBicim(mekanik["sertlik_hb"], 0) } });
                }
                // The approved-deviation note is checked outside the alloy block, so it appears
                // even when the alloy is unknown.
                if (parti?.Metin("analiz_durumu") == "onayli_sapma") b.Not("**Not:** Bu partide alaşım aralığı dışındaki analiz için üretim şefi onaylı sapma kaydı vardır.");
            }
            // The closing declaration text matches the certificate type chosen above.
            b.Not(tip == "en10204_2_2"
                ? "İmalatçı, teslim edilen ürünlerin sipariş şartlarına uygun olduğunu ve üretimdeki rutin muayene sonuçlarını beyan eder (spesifik olmayan muayene)."
                : "Teslim edilen ürünlerin sipariş şartlarına uygun olduğu, üretim biriminden bağımsız yetkili muayene temsilcisince yapılan spesifik muayene sonuçlarıyla beyan edilir.");
            // Two unnamed signature blocks, one for the inspection representative and one for
            // approval and seal.
            b.Imzalar(new Imza("Kalite kontrol (muayene temsilcisi)"), new Imza("Onay / mühür"));
        }
    }
}
