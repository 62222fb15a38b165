/*
 * Draws the furnace-side page for melting batches: either a picker of open batches or the working
 * screen of one batch. Ciz works out a batch id from the page context, looks the batch up, and
 * falls back to the picker when there is no id or no matching record. Navigation is held only in
 * the SayfaBaglami parameters ("parti", "firin"). Each change sets or clears them and calls
 * Yenile, so the page is drawn again from fresh data. On the batch screen, each action card is
 * shown only for certain durum values and permissions. Each one saves through KayitIslemleri.Dene,
 * announces the change, then redraws, so the screen moves from start through the charge, analysis,
 * casting and closing steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace PotaBasi
{
    /// <summary>Ergitme / ocak başı.</summary>
    public static class OcakBasiSayfasi
    {
        /// <summary>
        /// Changes the given button itself and returns that same instance, so it can wrap a
        /// Ui.Buton call inside an expression.
        /// </summary>
        static Button Buyuk(Button d)
        {
            d.MinHeight = 44;
            d.FontSize = 14.5;
            d.Padding = new Thickness(18, 8, 18, 8);
            return d;
        }

        public static object Ciz(Uygulama app, SayfaBaglami b)
        {
            // Prefers the context record id when the context entity is ergitme_parti. Otherwise it
            // uses the "parti" parameter if that is numeric, and otherwise 0. For example,
            // parti="abc" gives 0, which opens the picker.
            long pid = b.Varlik == "ergitme_parti" && b.Id is long x ? x
                : Cevir.SayisalMi(Pb.Metin(b.Al("parti"))) ? Cevir.Tam(b.Al("parti")) : 0;
            // When opened from an equipment record, that furnace becomes the list filter, so the
            // list only shows its open batches. The record link is then dropped, so a later
            // "Tüm fırınlar" choice is not overwritten on the next render.
            if (b.Varlik == "ekipman_takip" && b.Id is long f)
            {
                b.Parametreler["firin"] = f.ToString(Pb.Inv);
                b.Parametreler.Remove("v");
            }
            // An id of 0, or an id whose record no longer exists, gives null, so a deleted batch
            // falls back to the picker instead of failing.
            var p = pid > 0 ? app.Bul("ergitme_parti", pid) : null;
            return p == null ? PartiSecimi(app, b) : PartiEkrani(app, b, p);
        }

        // --------------------------------------------------
        static void Git(SayfaBaglami b, long partiId)
        {
            // Clearing first drops the furnace filter and any other parameters, so only "parti" is
            // left. b.Varlik and b.Id are not changed here, and Ciz checks them before "parti".
            b.Parametreler.Clear();
            b.Parametreler["parti"] = partiId.ToString(Pb.Inv);
            b.Yenile();
        }

        // --------------------------------------------------
        // Parti seçimi (teknik ekran yerine durum kartları)
        // --------------------------------------------------
        static UIElement PartiSecimi(Uygulama app, SayfaBaglami b)
        {
            // A missing or non-numeric "firin" parameter becomes 0, which means no furnace filter.
            long firinFiltre = Cevir.SayisalMi(Pb.Metin(b.Al("firin"))) ? Cevir.Tam(b.Al("firin")) : 0;
            // Active furnaces, ordered by code. They are used only to build the filter segment.
            var firinlar = app.Listele("ekipman_takip", new Kosul { ["tur"] = "firin", ["aktif"] = 1 }, "kod ASC");
            var kosul = new Kosul { ["durum"] = Pb.AcikParti };
            if (firinFiltre > 0) kosul["firin_id"] = firinFiltre;
            // Sorting by id after date keeps batches with the same date in a stable order between
            // redraws.
            var partiler = app.Listele("ergitme_parti", kosul, "tarih ASC, id ASC");

            var y = Ui.Dikey(16);
            // The segment appears only when there are at least two active furnaces. A "firin"
            // value set from an equipment record still filters even when the segment is hidden.
            if (firinlar.Count > 1)
            {
                // This option is selected when the filter is 0. Removing the parameter, rather
                // than setting it to 0, is what shows all furnaces on the next draw.
                var secenekler = new List<(string Metin, bool Secili, Action Tikla)>
                    { ("Tüm fırınlar", firinFiltre == 0, () => { b.Parametreler.Remove("firin"); b.Yenile(); }) };
                // Each furnace option sets "firin" to its own id. It is marked selected when that
                // id equals the current filter.
                secenekler.AddRange(firinlar.Select(f => ((string, bool, Action))(f.Metin("ad"),
                    f.Id == firinFiltre, () => b.Parametre("firin", f.Id.ToString(Pb.Inv)).Yenile())));
                y.Children.Add(Ui.Segment(secenekler));
            }

            if (partiler.Count == 0)
            {
                // The planning button needs both write permission on ergitme_parti and the
                // uretim_sefi role. Without them the empty card has no button.
                var acBtn = app.Kimlik.Izin("ergitme_parti", "yaz") && app.Kimlik.RolIzinli(new[] { "uretim_sefi" })
                    ? Ui.Buton("Şarj hesabından parti planla", "ana", "hesap", () => Gezgin.Sayfa("sarj-hesabi")) : null;
                y.Children.Add(Ui.Kart(Ui.Bos("Açık ergitme partisi yok. Üretim şefi şarj hesabından parti planlar.", "alev", acBtn)));
                return y;
            }

            var kartlar = partiler.Select(p =>
            {
                // Copying the id into a local gives each card's click handler its own batch id.
                var pid = p.Id;
                return (UIElement)Ui.Kart(Ui.Dikey(8,
                    Ui.Yazi(p.Metin("parti_no"), false, 17, true, true),
                    Ui.Yazi(app.GorunumAdi("ekipman_takip", p.Tam("firin_id")) + " · " + app.GorunumAdi("alasim", p.Tam("alasim_id")), true, 13, false, true),
                    Ui.Yatay(8, Ui.SecimRozeti(app, "ergitme_parti", "durum", p["durum"]),
                        Ui.SecimRozeti(app, "ergitme_parti", "analiz_durumu", p["analiz_durumu"])),
                    Ui.Yazi("Plan şarj " + Pb.Kg(p["planlanan_toplam_kg"], 0) + " · gerçek " + Pb.Kg(p["sarj_toplam_kg"], 0), false, 13, false, true),
                    Buyuk(Ui.Buton("Partiyi aç", "ana", "alev", () => Git(b, pid)))));
            }).ToList();
            y.Children.Add(Ui.Izgara(kartlar, 3, 16, 260));
            return y;
        }

        // --------------------------------------------------
        // Parti ekranı — durum odaklı ocak başı
        // --------------------------------------------------
        static object PartiEkrani(Uygulama app, SayfaBaglami b, Kayit p)
        {
            // Every editing control on this screen is gated on this write permission. Some
            // controls also need permissions on other tables.
            bool yaz = app.Kimlik.Izin("ergitme_parti", "yaz");
            var pid = p.Id;
            var durum = p.Metin("durum");
            var firin = Pb.Bul(app, "ekipman_takip", p["firin_id"]);
            var alasim = Pb.Bul(app, "alasim", p["alasim_id"]);
            // Uses the recorded liquid metal when it is positive, otherwise the actual charge
            // weight. For example, sivi_metal_kg 0 and sarj_toplam_kg 1200 give 1200.
            decimal siviPlan = p.Ondalik("sivi_metal_kg") > 0 ? p.Ondalik("sivi_metal_kg") : p.Ondalik("sarj_toplam_kg");
            // Sums the liquid used by all casting records of this batch. COALESCE returns 0 when
            // there are none.
            decimal dokulen = app.Db.DegerOndalik("SELECT COALESCE(SUM(`kullanilan_sivi_kg`),0) FROM `dokum_kayit` WHERE `ergitme_parti_id` = ?", pid);

            var y = Ui.Dikey(16);

            // The remaining-liquid figure is never below zero: 1200 planned and 1250 poured shows
            // 0. It shows "—" when there is no planned liquid. The status tile is orange while
            // melting or casting, green when closed, and gray otherwise.
            y.Children.Add(Ui.DengeliIzgara(new UIElement[]
                {
                    Ui.Istatistik("Durum", app.Goster("ergitme_parti", "durum", p["durum"]),
                        "alev", durum == "ergitiliyor" || durum == "dokumde" ? "turuncu" : durum == "kapandi" ? "yesil" : "gri",
                        app.GorunumAdi("alasim", p.Tam("alasim_id"))),
                    Ui.Istatistik("Şarj (plan / gerçek)", Tr.SayiBicim(p["planlanan_toplam_kg"], 0) + " / " + Tr.SayiBicim(p["sarj_toplam_kg"], 0) + " kg",
                        "kutu", "mavi", firin == null ? null : "Kapasite " + Pb.Kg(firin["kapasite_kg"], 0)),
                    Ui.Istatistik("Kalan sıvı metal", siviPlan > 0 ? Pb.Kg(Math.Max(0m, siviPlan - dokulen), 0) : "—", "damla", "turkuaz",
                        "Dökülen " + Pb.Kg(dokulen, 0)),
                    Ui.Istatistik("kWh sayaç ilk", Cevir.Bos(p["kwh_sayac_ilk"]) ? "—" : Tr.SayiBicim(p["kwh_sayac_ilk"], 1), "simsek", "sari",
                        Cevir.Bos(p["baslangic_saati"]) ? "Başlamadı" : "Başlangıç " + Tr.TarihSaatBicim(p["baslangic_saati"])),
                }, 4, 16, 200));

            // --- Astar uyarısı ---
            if (firin != null && firin.Tam("astar_parti_limiti") > 0)
            {
                // Number of batches counted against the furnace lining. It is compared with the
                // limit below.
                int biten = Pb.AstarSayaci(app, firin);
                // Warns at 90% of the limit and turns into an error at the limit itself. With a
                // limit of 40, 36 gives a warning, 40 gives an error, and 35 gives nothing.
                if (biten >= firin.Tam("astar_parti_limiti") * 0.9m)
                    y.Children.Add(Ui.Uyari(firin.Metin("ad") + " astarı " + biten + " / " + firin.Tam("astar_parti_limiti") + " partide; astar değişimini planlayın.", biten >= firin.Tam("astar_parti_limiti") ? "hata" : "uyari"));
            }

            // --- 1) Ergitmeyi başlat (yalnız planlandı) ---
            if (durum == "planlandi" && yaz)
            {
                var kwh = Ui.Sayi("kWh sayaç ilk değeri", p.OndalikVeyaNull("kwh_sayac_ilk"), 1);
                // The operator field prefills from the stored value. Failing that, it uses the
                // current user's name, but only when their role is ocakci.
                var ocakci = Ui.Metin("Ocakçı", p.MetinVeyaNull("ocakci") ??
                    (app.Kimlik.Rol == "ocakci" ? app.Kimlik.KullaniciAdSoyad : null));
                // The tariff band is checked once, when the page is drawn. The click handler uses
                // this captured value, and so does the warning added to the form.
                bool puantta = Pb.Dilim(app, Saat.Simdi.Hour) == "puant";
                var baslat = Buyuk(Ui.Buton("Ergitmeyi başlat", "ana", "alev", () =>
                {
                    // Answering "Vazgeç" returns before anything is saved.
                    if (puantta && !Ileti.Sor("Şu an puant tarife dilimindesiniz; enerji birim fiyatı en yüksek dilimde. Yine de başlatılsın mı?", "Puant dilimi", "Başlat", "Vazgeç")) return;
                    // Saves status, start time, meter reading and operator in one call. The
                    // announcement and redraw happen only if the save succeeds.
                    if (KayitIslemleri.Dene(app, () => app.Kaydet("ergitme_parti", new Kayit
                        { ["durum"] = "ergitiliyor", ["baslangic_saati"] = Tr.Simdi(), ["kwh_sayac_ilk"] = kwh.Deger, ["ocakci"] = ocakci.Deger }, pid)))
                    { KayitIslemleri.Duyur("ergitme_parti", pid); b.Yenile(); }
                }));
                // When in the peak band, a warning is inserted at index 0, so it sits above the
                // fields and the button.
                var form = Ui.Dikey(10.0, Ui.Form((kwh, AlanGenisligi.Yarim), (ocakci, AlanGenisligi.Yarim)), baslat);
                // Puantta önceden uyar.
                if (puantta)
                    form.Children.Insert(0, Ui.Uyari("Puant dilimindesiniz (" + app.SektorAyarOndalik("saat_puant", 17).ToString("0", Pb.Inv) + ":00–" + app.SektorAyarOndalik("saat_gece", 22).ToString("0", Pb.Inv) +
                        ":00): mümkünse ergitmeyi gece / gündüz dilimine kaydırın.", "uyari"));
                y.Children.Add(Ui.Kart(form, "Ergitmeyi başlat"));
            }

            // --- 2) Şarj ve ilaveler ---
            var kalemler = app.Kalemler("ergitme_parti", pid);
            // Whether the current status is one of the open statuses. It also gates the "Analiz
            // gir" button further down.
            bool acik = Pb.AcikParti.Contains(durum);
            // Maps each charge item id to its input. It is filled only while rows are built in
            // edit mode, and its count decides whether the save button exists.
            var gercekGirdi = new Dictionary<long, SayiAlani>();
            var sarjSatirlar = kalemler.Select(k =>
            {
                object gercekHucre;
                // Actual kg can be edited only while the batch is open, the user may write, and
                // melting has started. Otherwise the cell shows formatted text.
                if (acik && yaz && durum != "planlandi")
                {
                    var alan = Ui.Sayi(null, k.OndalikVeyaNull("gercek_kg"), 1, "kg", false, null, null, 0m);
                    alan.SabitBasamak = false;
                    alan.Width = 130;
                    // Remembering the input by item id lets the save handler read the value typed
                    // for each row.
                    gercekGirdi[k.Id] = alan;
                    gercekHucre = alan;
                }
                else gercekHucre = Tr.SayiBicim(k["gercek_kg"], 1);
                return (IEnumerable<object>)new object[]
                {
                    app.GorunumAdi("malzeme", k.Tam("malzeme_id")),
                    app.Goster("ergitme_parti_kalem", "ilave_turu", k["ilave_turu"]),
                    Tr.SayiBicim(k["planlanan_kg"], 1),
                    gercekHucre,
                };
            }).ToList();
            // With no editable rows, the card has no save button.
            var gercekBtn = gercekGirdi.Count > 0 ? Buyuk(Ui.Buton("Gerçek kg'ları kaydet", "ana", "kaydet", () =>
            {
                // Builds a new list with one entry per existing item. gercek_kg is replaced only
                // for items that have an input in gercekGirdi.
                var yeni = kalemler.Select(k => // Ad/Birim gibi addan gelen alanlara dokunma
                {
                    var sec = k.Sec(new[] { "malzeme_id", "ilave_turu", "planlanan_kg", "gercek_kg", "birim_maliyet", "sahip_cari_id" });
                    if (gercekGirdi.TryGetValue(k.Id, out var alan)) sec["gercek_kg"] = alan.Deger;
                    return sec;
                }).ToList();
                // Sends an empty header together with the rebuilt item list. The success message
                // and redraw follow only a successful save.
                if (KayitIslemleri.Dene(app, () => app.Kaydet("ergitme_parti", new Kayit(), pid, yeni))) { KayitIslemleri.Duyur("ergitme_parti", pid); app.Bildir("basari", "Şarj kalemleri kaydedildi."); b.Yenile(); }
            })) : null;
            y.Children.Add(Ui.Kart(Ui.Tablo(new[]
                {
                    new TabloSutunu("Malzeme", false, "2*"),
                    new TabloSutunu("Tür", false, "*"),
                    new TabloSutunu("Plan kg", true, "Auto"),
                    new TabloSutunu("Gerçek kg", true, "Auto"),
                }, sarjSatirlar, null, null, "Şarj kalemi yok."),
                "Şarj ve ilaveler", gercekBtn));

            // --- 3) Numune analizi ---
            var analiz = Pb.SonAnaliz(app, pid);
            // The analysis card appears only when the batch's alloy record is found.
            if (alasim != null)
            {
                UIElement analizIcerik;
                // With no analysis recorded, the card shows an empty-state message instead of the
                // table.
                if (analiz == null)
                    analizIcerik = Ui.Bos("Bu parti için henüz analiz girilmedi; laborant numune sonucunu girince burada görünür.", "laboratuvar");
                else
                {
                    var kolon = Ui.Dikey(10,
                        Ui.Yatay(8, Ui.Kalin(analiz.Metin("numune_no")), Ui.SecimRozeti(app, "spektro_analiz", "sonuc", analiz["sonuc"]),
                            Ui.Yazi(Tr.TarihSaatBicim(analiz["saat"]), true, 13, false, false)),
                        PbArayuz.AnalizTablosu(app, alasim.Id, Pb.AnalizDegerleri(analiz), null, "Düzeltme sonrası", "Değer"));
                    // Düzeltme önerisi varsa tablo olarak eklenir.
                    var oneri = Pb.AnalizDuzeltmesi(app, analiz);
                    // The correction suggestion gets an apply action only when the user may write
                    // and the batch is planned or melting. Otherwise null is passed. The page
                    // redraws only if OneriyiEkle returns true.
                    if (oneri != null)
                        kolon.Children.Add(PbArayuz.DuzeltmeTablosu(oneri, yaz && (durum == "planlandi" || durum == "ergitiliyor")
                            ? new Action(() => { if (PbArayuz.OneriyiEkle(app, pid, oneri)) b.Yenile(); })
                            : null));
                    analizIcerik = kolon;
                }
                // Entering an analysis needs write permission on spektro_analiz and an open batch.
                // The new record is prefilled with this batch id, and the page redraws only when
                // the editor returns a record.
                var analizBtn = app.Kimlik.Izin("spektro_analiz", "yaz") && acik
                    ? Ui.Buton("Analiz gir", "ikincil", "ekle", () =>
                      { if (Gezgin.YeniKayit("spektro_analiz", new { ergitme_parti_id = pid }) != null) b.Yenile(); }) : null;
                y.Children.Add(Ui.Kart(analizIcerik, "Son analiz", analizBtn));
            }

            // --- Döküme geçiş ---
            if (yaz && durum == "ergitiliyor")
            {
                var sicaklik = Ui.Sayi("Döküm sıcaklığı", p.OndalikVeyaNull("dokum_sicakligi"), 0, "°C");
                var gec = Buyuk(Ui.Buton("Döküme geç", "ana", "ileri", () =>
                {
                    // Moves the batch to casting and stores the entered temperature in the same
                    // save.
                    if (KayitIslemleri.Dene(app, () => app.Kaydet("ergitme_parti", new Kayit
                        { ["durum"] = "dokumde", ["dokum_sicakligi"] = sicaklik.Deger }, pid)))
                    { KayitIslemleri.Duyur("ergitme_parti", pid); b.Yenile(); }
                }));
                // The alloy's min–max pouring range is shown as a hint only when the alloy exists.
                var ipucu = alasim == null ? null
                    : Ui.Ipucu("Alaşım döküm sıcaklığı: " + Tr.SayiBicim(alasim["dokum_sicakligi_min"], 0) + " – " + Tr.SayiBicim(alasim["dokum_sicakligi_max"], 0) + " °C");
                y.Children.Add(Ui.Kart(Ui.Dikey(10,
                    Ui.Form((sicaklik, AlanGenisligi.Yarim)),
                    ipucu,
                    gec), "Döküme geç"));
            }

            // --- 4) Döküm kaydı ---
            if ((durum == "ergitiliyor" || durum == "dokumde") && app.Kimlik.Izin("dokum_kayit", "yaz"))
                y.Children.Add(DokumKarti(app, b, p, siviPlan - dokulen));

            // --- 5) Bu partinin dökümleri ---
            var lotlar = app.Listele("dokum_kayit", new Kosul { ["ergitme_parti_id"] = pid }, "tarih ASC");
            // The lot table appears only when there are lots. A row click opens the lot at the
            // same index in lotlar, which matches the row order.
            if (lotlar.Count > 0)
            {
                y.Children.Add(Ui.Kart(Ui.Tablo(new[]
                    {
                        new TabloSutunu("Lot", false, "Auto"),
                        new TabloSutunu("Parça", false, "2*"),
                        new TabloSutunu("Kalıp", true, "Auto"),
                        new TabloSutunu("Parça", true, "Auto"),
                        new TabloSutunu("Sıvı kg", true, "Auto"),
                        new TabloSutunu("Durum", false, "Auto"),
                    }, lotlar.Select(l => (IEnumerable<object>)new object[]
                    {
                        l.Metin("lot_no"), app.GorunumAdi("parca", l.Tam("parca_id")), Tr.SayiBicim(l["kalip_adedi"], 0),
                        Tr.SayiBicim(l["dokulen_parca"], 0), Tr.SayiBicim(l["kullanilan_sivi_kg"], 1), Ui.SecimRozeti(app, "dokum_kayit", "durum", l["durum"]),
                    }).ToList(), null, i => Gezgin.Ac("dokum_kayit", lotlar[i].Id), "Kayıt bulunamadı."), "Bu partinin dökümleri"));
            }

            // --- 6) Kapatma ---
            if (yaz && (durum == "ergitiliyor" || durum == "dokumde"))
            {
                var kwhSon = Ui.Sayi("kWh sayaç son değeri", p.OndalikVeyaNull("kwh_sayac_son"), 1);
                // Hint text shown to the user: an empty value is calculated from the metal yield.
                var siviKg = Ui.Sayi("Sıvı metal", p.OndalikVeyaNull("sivi_metal_kg"), 0, "kg", false, "Boşsa metal verimiyle hesaplanır.");
                var curuf = Ui.Sayi("Cüruf", p.OndalikVeyaNull("curuf_kg"), 0, "kg");
                var kapatBtn = Buyuk(Ui.Buton("Partiyi kapat", "basari", "onay", () =>
                {
                    // Closing is confirmed first because, as the prompt says, it moves stock.
                    // "Vazgeç" returns without saving.
                    if (!Ileti.Sor("Parti kapatılınca şarj stoktan düşülür, pota artığı ve cüruf stoka yazılır. Devam edilsin mi?", "Partiyi kapat", "Kapat", "Vazgeç")) return;
                    var veri = new Kayit { ["durum"] = "kapandi", ["kwh_sayac_son"] = kwhSon.Deger, ["sivi_metal_kg"] = siviKg.Deger, ["curuf_kg"] = curuf.Deger, ["bitis_saati"] = Tr.Simdi() };
                    // On a failed save the handler stops before announcing or redrawing.
                    if (!KayitIslemleri.Dene(app, () => app.Kaydet("ergitme_parti", veri, pid))) return;
                    KayitIslemleri.Duyur("ergitme_parti", pid);
                    // Reads the batch again because the message uses enerji_kwh, kwh_ton and
                    // ergitme_kaybi_yuzde, which this handler does not set.
                    var kapanan = app.Bul("ergitme_parti", pid);
                    app.Bildir("basari", kapanan.Metin("parti_no") + " kapandı: " + Tr.SayiBicim(kapanan["enerji_kwh"], 0) + " kWh, " + Tr.SayiBicim(kapanan["kwh_ton"], 0) + " kWh/t, kayıp %" + Pb.Yuzde(kapanan["ergitme_kaybi_yuzde"], 1) + ".");
                    b.Yenile();
                }));
                y.Children.Add(Ui.Kart(Ui.Dikey(10,
                    Ui.Form((kwhSon, AlanGenisligi.Ucte), (siviKg, AlanGenisligi.Ucte), (curuf, AlanGenisligi.Ucte)), kapatBtn), "Partiyi kapat"));
            }

            // --- 7) Kapandıktan sonra özet ---
            if (durum == "kapandi")
                y.Children.Add(PbArayuz.PartiOzeti(p, app));

            // "Partiler" clears every parameter, so Ciz no longer finds a "parti" value and shows
            // the picker again.
            return new SayfaIcerigi(y, "Ocak başı — " + p.Metin("parti_no"))
            {
                AltBaslik = app.GorunumAdi("ekipman_takip", p.Tam("firin_id")) + " · " + app.GorunumAdi("alasim", p.Tam("alasim_id")),
                Aksiyonlar =
                {
                    Ui.Buton("Partiler", "hayalet", "geri", () => { b.Parametreler.Clear(); b.Yenile(); }),
                    Ui.Buton("Şarj föyü", "ikincil", "yazdir", () => Gezgin.Yazdir("ergitme_parti", pid, "sarj-foyu")),
                },
            };
        }

        // --------------------------------------------------
        // Döküm kaydı ekle
        // --------------------------------------------------
        static UIElement DokumKarti(Uygulama app, SayfaBaglami b, Kayit p, decimal kalanSivi)
        {
            var pid = p.Id;
            // Lists the work orders for the batch's alloy that are neither completed nor
            // cancelled, ordered by planned date.
            var isEmirleri = app.Listele("is_emri", new Kosul { ["alasim_id"] = p.Tam("alasim_id"), ["durum not in"] = new[] { "tamamlandi", "iptal" } }, "plan_tarihi ASC");
            // Each label shows the molds still to cast, never below zero: 10 required and 12 cast
            // shows 0. The first order is preselected, or none when the list is empty.
            var ieSecim = Ui.Secim("İş emri", isEmirleri.Select(ie =>
                new SecimOgesi(ie.Id.ToString(Pb.Inv), ie.Metin("is_emri_no") + " · " + app.GorunumAdi("parca", ie.Tam("parca_id")) + " (kalan " + Math.Max(0, ie.Tam("gerekli_kalip") - ie.Tam("dokulen_kalip")) + " kalıp)")),
                isEmirleri.FirstOrDefault()?.Id.ToString(Pb.Inv), "İş emri seçin");
            var kalip = Ui.Sayi("Kalıp adedi", null, 0, "kalıp", false, null, null, 1);
            // The deviation checkbox is added to the card only in these two analysis states. Its
            // value, false by default, is still written with every save.
            bool sapmaAdayi = p.Metin("analiz_durumu") == "uygun_degil" || p.Metin("analiz_durumu") == "duzeltmede";
            var sapma = Ui.OnayKutusu("Analiz sapma onayı (üretim şefi)", false, "Son analiz aralık dışında; döküm için onay gerekir.");
            var btn = Buyuk(Ui.Buton("Döküm kaydı ekle", "ana", "ekle", () =>
            {
                // Finds the chosen order by comparing its id text with the selected value.
                var ie = isEmirleri.FirstOrDefault(x => x.Id.ToString(Pb.Inv) == ieSecim.SeciliDeger);
                // A missing order, an empty mold count, or a count of 0 or less shows a warning
                // and saves nothing.
                if (ie == null || kalip.Deger == null || kalip.Deger <= 0) { app.Bildir("uyari", "İş emri ve kalıp adedi girin."); return; }
                long id = 0;
                // The new record id is assigned inside the lambda. When the save fails it stays 0,
                // and the handler returns before using it.
                if (!KayitIslemleri.Dene(app, () => id = app.Kaydet("dokum_kayit", new Kayit
                {
                    ["tarih"] = Tr.Simdi(), ["ergitme_parti_id"] = pid, ["is_emri_id"] = ie.Id, ["parca_id"] = ie["parca_id"], ["kalip_adedi"] = kalip.Deger,
                    ["dokum_sicakligi"] = p["dokum_sicakligi"], ["dokucu"] = app.Kimlik.KullaniciAdSoyad, ["sapma_onay"] = sapma.Deger ? 1 : 0,
                }))) return;
                KayitIslemleri.Duyur("dokum_kayit", id);
                // Reads the lot back for lot_no, dokulen_parca and kullanilan_sivi_kg, which this
                // handler does not set.
                var lot = app.Bul("dokum_kayit", id);
                app.Bildir("basari", lot.Metin("lot_no") + " lotu açıldı: " + Tr.SayiBicim(lot["dokulen_parca"], 0) + " parça, " + Pb.Kg(lot["kullanilan_sivi_kg"], 1) + " sıvı metal.");
                b.Yenile();
            }));
            var y = Ui.Dikey(10.0, Ui.Form((ieSecim, AlanGenisligi.IkiUcte), (kalip, AlanGenisligi.Ucte)));
            if (sapmaAdayi) y.Children.Add(sapma);
            // kalanSivi can be negative when more has been poured than planned, so it is clamped
            // to 0 for display.
            y.Children.Add(Ui.Ipucu("Kalan sıvı metal: " + Pb.Kg(Math.Max(0m, kalanSivi), 0) + ". Kullanılan sıvı = kalıp adedi × kalıp döküm ağırlığı; kalan sıvının %2'sinden fazlası dökülemez."));
            y.Children.Add(btn);
            // With no open work order, the warning is inserted at the top. The button remains, and
            // the check in its handler stops the save.
            if (isEmirleri.Count == 0) y.Children.Insert(0, Ui.Uyari("Bu alaşım için açık iş emri yok.", "uyari"));
            return Ui.Kart(y, "Döküm kaydı ekle");
        }
    }
}
