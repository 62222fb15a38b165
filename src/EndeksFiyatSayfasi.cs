/*
 * Builds the page for index prices and index-linked per-kg part prices, and handles its actions.
 * Index values come in from a manual form, from the TCMB daily rate file or from a CSV/Excel
 * import. A summary table shows each index's latest value and two period averages. When the page
 * parameter `hesapla` is "1", new kg prices are computed for active index-priced parts, and the
 * ticked ones can be turned into pending or approved price proposals. Pending proposals and a
 * per-customer price list (PDF or e-mail) follow. Each button callback writes records, calls
 * `KayitIslemleri.Duyur` for the affected entities and rebuilds the page with `b.Yenile()`.
 */
using System.IO;
using System.Net.Http;
using System.Xml;
using System.Xml.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace PotaBasi;

public static class EndeksFiyatSayfasi
{
    /// <summary>
    /// One client with a 15-second timeout is shared for the whole process and is used only by
    /// `TcmbKurlari`, which reports a timeout like any other fetch failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Only users with write permission on `endeks_deger` get the entry card. The other
        // sections are built for everyone.
        bool yaz = app.Kimlik.Izin("endeks_deger", "yaz");
        var gov = Ui.Dikey(16);
        // The index options feed the form's selector and the summary loop, so a new option appears
        // in both.
        var endeksSecenek = app.Varlik("endeks_deger").Alanlar["endeks"].Secenekler;

        if (yaz)
        {
            var endeks = Ui.Secim("Endeks", endeksSecenek, "LME_AL");
            var tarih = Ui.Tarih("Tarih", Saat.Bugun);
            var deger = Ui.Sayi("Değer", null, 4);
            deger.SabitBasamak = false;
            var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", () =>
            {
                // `is not > 0` is true for null as well as for zero and negative values, so an
                // empty field shows the warning and nothing is saved.
                if (deger.Deger is not > 0)
                    { app.Bildir("uyari", "Endeks değerini girin."); return; }
                // The save runs inside `Dene`, and the announce, notification and refresh happen
                // only when it reports success. An empty date picker falls back to today.
                if (KayitIslemleri.Dene(app, () => app.Kaydet("endeks_deger", new Kayit
                    { ["endeks"] = endeks.SeciliDeger, ["tarih"] = tarih.Deger?.ToString("yyyy-MM-dd", Pb.Inv) ?? Tr.Bugun(),
                      ["deger"] = deger.Deger, ["kaynak"] = "elle" })))
                { KayitIslemleri.Duyur("endeks_deger"); app.Bildir("basari", "Endeks değeri kaydedildi."); b.Yenile(); }
            });
            var tcmb = Ui.Buton("TCMB kurlarını çek", "ikincil", "indir", () => TcmbKurlari(app, b));
            var csv = Ui.Buton("CSV / Excel'den toplu giriş", "hayalet", "excel", () => TopluGiris(app, b));
            gov.Children.Add(Ui.Kart(Ui.Dikey(10,
                Ui.Form((endeks, 4), (tarih, 4), (deger, 4)),
                Ui.Yatay(8, kaydet, tcmb, csv),
                Ui.Ipucu("LME fiyatları lisanslı veridir: elle ya da CSV ile girilir (sütunlar: Endeks, Tarih, Değer). Kurlar TCMB'nin açık günlük kur dosyasından alınır.")),
                "Endeks girişi"));
        }

        // Each call returns the period start, end and label. The labels become the column headers
        // of the summary table.
        var (oncekiBas, oncekiBit, oncekiEtiket) = Pb.EndeksDonemi("onceki_ay_ort");
        var (son3Bas, son3Bit, son3Etiket) = Pb.EndeksDonemi("son_3_ay_ort");
        var ozet = new List<IEnumerable<object?>>();
        // Indexes with no stored value are skipped, so the table lists only indexes that have
        // data.
        foreach (var (endeks, ad) in endeksSecenek)
        {
            // Ordering by `id` after `tarih` means that when two values share the latest date, the
            // one saved last wins.
            var son = app.Db.Satir("SELECT `deger`, `tarih` FROM `endeks_deger` WHERE `endeks` = ? "
                + "ORDER BY `tarih` DESC, `id` DESC LIMIT 1", endeks);
            if (son is null) continue;
            // Currency and electricity indexes get four decimals and the rest get two. For
            // example, "USD_TRY" ends with "TRY" and gets 4, while "LME_AL" gets 2.
            int basamak = endeks.EndsWith("TRY", StringComparison.Ordinal) || endeks.StartsWith("ELEKTRIK", StringComparison.Ordinal) ? 4 : 2;
            var oncekiOrt = Pb.EndeksOrtalama(app, endeks, oncekiBas, oncekiBit);
            var son3Ort = Pb.EndeksOrtalama(app, endeks, son3Bas, son3Bit);
            // A missing previous-month average shows a red "eksik" badge, while a missing
            // three-month average shows only a dash.
            ozet.Add(new object?[]
            { ad, Tr.SayiBicim(son.Ondalik("deger"), basamak), Tr.TarihBicim(son["tarih"]),
              oncekiOrt is null ? Ui.Rozet("eksik", "kirmizi") : Tr.SayiBicim(oncekiOrt, basamak),
              son3Ort is null ? "—" : Tr.SayiBicim(son3Ort, basamak) });
        }
        gov.Children.Add(Ui.Kart(Ui.Tablo(new[]
        {
            new TabloSutunu("Endeks", false, "*"), new TabloSutunu("Son değer", true, "Auto"),
            new TabloSutunu("Tarih", false, "Auto"), new TabloSutunu(oncekiEtiket, true, "Auto"),
            new TabloSutunu(son3Etiket, true, "Auto"),
        }, ozet, bos: "Endeks değeri yok."), "Endeks ortalamaları"));

        // Endeksli parçalar ve aylık kg fiyat hesabı.
        var hesaplaAksiyon = Ui.Buton("Fiyat hesapla", "ana", "hesap", () =>
            b.Parametre("hesapla", "1").Yenile());
        // Both branches use this list: the count in the empty state and the rows in the
        // calculation table.
        var endeksliParcalar = app.Listele("parca", new Kosul { ["fiyat_tipi"] = "kg_endeksli", ["aktif"] = 1 },
            "cari_id ASC, parca_no ASC");
        // This section appears only after one of the two "Fiyat hesapla" buttons has set `hesapla`
        // to "1" and refreshed the page.
        if (b.Al("hesapla") == "1")
        {
            // Each checkbox is kept with its part and its computation, so the buttons read the
            // ticked state when they are clicked, not when the page is built.
            var kutular = new List<(System.Windows.Controls.CheckBox Kutu, Kayit Parca, Pb.FiyatHesabi Hesap)>();
            var satirlar = endeksliParcalar.Select(o =>
            {
                var h = Pb.EndeksliKgFiyati(app, o);
                // A row is pre-ticked only when a price was computed and it is not below the threshold (EsikAlti).
                var cb = Ui.OnayKutusu(null, h is not null && !h.EsikAlti);
                // A null computation can enter this list even though `h!` is used. The box then
                // starts unticked, and `OneriOlustur` drops such entries if the user ticks them.
                kutular.Add((cb, o, h!));
                return (IEnumerable<object?>)
                [
                    cb, Ui.IkiSatir(app.GorunumAdi("parca", o.Id), app.GorunumAdi("cari", o.Tam("cari_id"))), app.Goster("parca", "endeks", o["endeks"]),
                    h?.Donem ?? "—",
                    h?.OrtEndeks is null ? Ui.Rozet("endeks yok", "kirmizi") : Tr.SayiBicim(h.OrtEndeks, 2),
                    Tr.SayiBicim(h?.OrtKur, 4),
                    Tr.ParaBicim(o["kg_fiyat"], "₺"),
                    h is null ? "—" : Ui.Kalin(Tr.ParaBicim(h.YeniKgFiyat, "₺")),
                    h is null ? Ui.Rozet("eksik", "kirmizi") :
                        Ui.Rozet("%" + Pb.Yuzde(h.DegisimYuzde, 2), !h.EsikAlti ? "ana" : "uyari"),
                ];
            }).ToList();
            var siparise = Ui.OnayKutusu("Açık sipariş kalemlerine de uygula");
            // Non-managers see this as the primary button. For managers it becomes secondary next
            // to the approve button, and it still creates proposals that wait for approval.
            var ekle = Ui.Buton("Seçilenler için öneri oluştur", app.Kimlik.Yonetici ? "ikincil" : "ana",
                "ekle", () => OneriOlustur(app, b,
                    kutular.Where(x => x.Kutu.IsChecked == true).Select(x => (x.Parca, x.Hesap)).ToList(), siparise.Deger, false));
            // Managers also get a button that writes the selected proposals directly with status
            // `onaylandi`. Other users get null here.
            var onay = app.Kimlik.Yonetici
                ? Ui.Buton("Seçilenleri onayla ve uygula", "ana", "onay", () => OneriOlustur(app, b,
                    kutular.Where(x => x.Kutu.IsChecked == true).Select(x => (x.Parca, x.Hesap)).ToList(), siparise.Deger, true))
                : null;
            // The threshold, which defaults to 2 percent, is used only in the hint text. Whether a
            // row is below it comes from `EsikAlti` in the computation.
            var esik = app.SektorAyarOndalik("fiyat_esik_yuzde", 2m);
            gov.Children.Add(Ui.Kart(Ui.Dikey(10,
                Ui.Tablo(new[]
                {
                    new TabloSutunu("", false, "34"), new TabloSutunu("Parça / müşteri", false, "2*"),
                    new TabloSutunu("Endeks", false, "*"), new TabloSutunu("Dönem", false, "1.4*"),
                    new TabloSutunu("Ort. endeks", true, "Auto"), new TabloSutunu("Ort. kur", true, "Auto"),
                    new TabloSutunu("Eski kg", true, "Auto"), new TabloSutunu("Yeni kg", true, "Auto"),
                    new TabloSutunu("Değişim", false, "Auto"),
                }, satirlar, bos: "Endeksli fiyatlı aktif parça yok."),
                yaz || app.Kimlik.Izin("fiyat_oneri", "yaz") ? Ui.Yatay(10, siparise, ekle, onay) : null,
                Ui.Ipucu($"Değişimi %{Pb.Yuzde(esik, 2)} eşiğinin altında kalanlar (gri) önerilmez. "
                    + "TL fiyatlı parça: yeni = baz + (endeks × kur − baz endeks × baz kur) / 1000 × metal payı; "
                    + "döviz fiyatlı: yeni = baz + (endeks − baz endeks) / 1000 × metal payı.")),
                "Endeksli kg fiyatı hesabı"));
        }
        else
        {
            // Without the parameter, only the count of index-priced parts and a button to start
            // the calculation are shown.
            gov.Children.Add(Ui.Kart(Ui.Bos($"{endeksliParcalar.Count} endeksli fiyatlı parça var. "
                    + "Dönem ortalamasıyla yeni kg fiyatını hesaplayın.", icon: "yuzde", content: hesaplaAksiyon),
                null));
        }

        // Onay bekleyen öneriler.
        var bekleyen = app.Listele("fiyat_oneri",
            new Kosul { ["durum"] = "bekliyor" }, "tarih ASC");
        // Pending proposals are listed oldest first, and the card is left out when none exist.
        if (bekleyen.Count > 0)
        {
            // Copying `o.Id` into a local gives each row's buttons their own proposal id.
            IEnumerable<object?> Eylem(Kayit o)
            {
                long id = o.Id;
                // Only managers get the approve and reject buttons. Other users see a badge saying
                // the row awaits approval.
                object? islem = app.Kimlik.Yonetici
                    ? Ui.Yatay(6,
                        Ui.Buton("Onayla", "basari", "onay", () => Karar(app, b, id, "onaylandi")),
                        Ui.Buton("Reddet", "hayalet", "kapat", () => Karar(app, b, id, "reddedildi")))
                    : Ui.Rozet("Yönetici onayı bekliyor", "sari", true);
                return
                [
                    app.GorunumAdi("parca", o.Tam("parca_id")),
                    o.Metin("donem"), Tr.ParaBicim(o["eski_kg_fiyat"], "₺"), Ui.Kalin(Tr.ParaBicim(o["yeni_kg_fiyat"], "₺")),
                    "%" + Pb.Yuzde(o["degisim_yuzde"], 2), o.Bool("siparise_uygula") ? "Evet" : "Hayır", islem,
                ];
            }
            gov.Children.Add(Ui.Kart(Ui.Tablo(new[]
            {
                new TabloSutunu("Parça", false, "2*"), new TabloSutunu("Dönem", false, "*"),
                new TabloSutunu("Eski", true, "Auto"), new TabloSutunu("Yeni", true, "Auto"),
                new TabloSutunu("Değişim", true, "Auto"), new TabloSutunu("Siparişe", false, "Auto"),
                new TabloSutunu("", false, "Auto"),
            }, bekleyen.Select(Eylem).ToList(), bos: "Kayıt bulunamadı."), "Onay bekleyen fiyat önerileri"));
        }

        // Müşteri bazlı fiyat listesi çıktısı
        var endeksliMusteriler = app.Db.KolonTam(
            "SELECT DISTINCT `cari_id` FROM `parca` WHERE `fiyat_tipi` = 'kg_endeksli' AND `cari_id` IS NOT NULL");
        // The query does not filter on `aktif`, so a customer with only inactive index-priced
        // parts still appears.
        if (endeksliMusteriler.Count > 0)
        {
            // Option values are invariant-culture id strings, and the first customer starts
            // selected.
            var secim = Ui.Secim(null, endeksliMusteriler.Select(id =>
                new SecimOgesi(id.ToString(Pb.Inv), app.GorunumAdi("cari", id))), endeksliMusteriler[0].ToString(Pb.Inv));
            secim.Width = 280;
            var pdf = Ui.Buton("PDF fiyat listesi", "ikincil", "pdf", () =>
            {
                // The numeric check guards `Cevir.Tam` against an empty or non-numeric selection.
                if (Cevir.SayisalMi(secim.SeciliDeger)) Gezgin.Yazdir("cari", Cevir.Tam(secim.SeciliDeger), "endeksli-fiyat-listesi");
            });
            var epostaBtn = Ui.Buton("E-postayla gönder", "hayalet", "posta", () =>
            {
                if (Cevir.SayisalMi(secim.SeciliDeger)) Gonder(app, Cevir.Tam(secim.SeciliDeger));
            });
            gov.Children.Add(Ui.Kart(Ui.Yatay(10, 
                secim, pdf, epostaBtn),
                "Müşteri bazlı endeksli fiyat listesi"));
        }

        var icerik = new SayfaIcerigi(gov);
        // This toolbar action does the same as `hesaplaAksiyon`: it sets `hesapla` and refreshes.
        icerik.Aksiyonlar.Add(Ui.Buton("Fiyat hesapla", "ana", "hesap", () =>
            b.Parametre("hesapla", "1").Yenile()));
        return icerik;
    }

    /// <summary>
    /// Rows without a computation are removed first. The remaining proposals are written with
    /// `app.Db.Islem` inside `Dene`, and the notification and refresh run only on success. `onayla`
    /// decides whether rows are saved as `onaylandi` or `bekliyor`.
    /// </summary>
    private static void OneriOlustur(Uygulama app, SayfaBaglami b, List<(Kayit Parca, Pb.FiyatHesabi Hesap)> secili,
        bool siparise, bool onayla)
    {
        secili = secili.Where(x => x.Hesap is not null).ToList();
        // Returning early here avoids an empty transaction and reports the reason to the user.
        if (secili.Count == 0)
            { app.Bildir("uyari", "Öneri için hesaplanmış fiyatı olan en az bir parça seçin."); return; }
        if (KayitIslemleri.Dene(app, () => app.Db.Islem(() =>
        {
            foreach (var (o, h) in secili)
                app.Kaydet("fiyat_oneri", new Kayit
                {
                    ["tarih"] = Tr.Bugun(), ["parca_id"] = o.Id, ["donem"] = h.Donem,
                    ["ort_endeks"] = h.OrtEndeks, ["ort_kur"] = h.OrtKur,
                    ["eski_kg_fiyat"] = o["kg_fiyat"], ["yeni_kg_fiyat"] = h.YeniKgFiyat,
                    ["siparise_uygula"] = siparise ? 1 : 0,
                    ["durum"] = onayla ? "onaylandi" : "bekliyor",
                });
        })))
        {
            // Both `fiyat_oneri` and `parca` are announced, so views of either entity can refresh.
            KayitIslemleri.Duyur("fiyat_oneri");
            KayitIslemleri.Duyur("parca");
            // With three rows, for example, approval gives "3 parçanın kg fiyatı güncellendi." and
            // the pending path gives "3 fiyat önerisi yönetici onayına gönderildi."
            app.Bildir("basari", secili.Count + (onayla
                ? " parçanın kg fiyatı güncellendi."
                : " fiyat önerisi yönetici onayına gönderildi."));
            b.Yenile();
        }
    }

    /// <summary>
    /// Changes only the `durum` field of an existing proposal, looked up by its id. The message
    /// depends on whether `durum` is "onaylandi".
    /// </summary>
    private static void Karar(Uygulama app, SayfaBaglami b, long oneriId, string durum)
    {
        if (KayitIslemleri.Dene(app, () => app.Kaydet("fiyat_oneri",
                new Kayit { ["durum"] = durum }, oneriId)))
        {
            KayitIslemleri.Duyur("fiyat_oneri");
            KayitIslemleri.Duyur("parca");
            app.Bildir("basari", durum == "onaylandi" ? "Fiyat güncellendi." : "Öneri reddedildi.");
            b.Yenile();
        }
    }

    /// <summary>TCMB'nin kendi biçimindeki açık XML kur dosyasından (today.xml) USD ve EUR
    /// satış kurunu okur. Lisanslı LME fiyatı bu dosyanın kapsamında değildir.</summary>
    private static void TcmbKurlari(Uygulama app, SayfaBaglami b)
    {
        string xml;
        // The download blocks until it finishes. Any exception ends the method with an error
        // message, and nothing is written.
        try { xml = Http.GetStringAsync("https://www.tcmb.gov.tr/kurlar/today.xml").GetAwaiter().GetResult(); }
        catch (Exception e) { app.Bildir("hata", $"TCMB kur dosyasına ulaşılamadı ({e.Message}). İnternet bağlantısını denetleyin ya da kurları elle girin."); return; }
        try
        {
            var belge = XDocument.Parse(xml);
            // The root `Date` attribute is read as MM/dd/yyyy. When it is missing or does not
            // parse, today's date is used instead.
            string tarih = DateTime.TryParseExact(belge.Root?.Attribute("Date")?.Value, "MM/dd/yyyy",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
                ? d.ToString("yyyy-MM-dd", Pb.Inv) : Tr.Bugun();
            var islenenler = new List<string>();
            // Only USD and EUR are read, each mapped to its index key.
            foreach (var (kod, endeks) in new[] { ("USD", "USD_TRY"), ("EUR", "EUR_TRY") })
            {
                var oge = belge.Descendants("Currency")
                    .FirstOrDefault(c => (string?)c.Attribute("CurrencyCode") == kod);
                string? satis = oge?.Element("ForexSelling")?.Value;
                // A rate is skipped when its element is missing or blank, does not parse with the
                // invariant culture (dot decimal separator), or is not positive.
                if (string.IsNullOrWhiteSpace(satis) || !decimal.TryParse(satis,
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                        out var deger) || deger <= 0) continue;
                // A rate is skipped when a value already exists for that index and date. Fetching
                // twice on one day therefore adds nothing and leads to the "already recorded"
                // message.
                if (app.Db.DegerTam("SELECT COUNT(*) FROM `endeks_deger` WHERE `endeks` = ? AND `tarih` = ?",
                        endeks, tarih) > 0) continue;
                app.Kaydet("endeks_deger", new Kayit
                {
                    ["endeks"] = endeks, ["tarih"] = tarih, ["deger"] = deger,
                    ["kaynak"] = "tcmb", ["aciklama"] = "TCMB döviz satış",
                });
                islenenler.Add($"{kod} {Tr.SayiBicim(deger, 4)}");
            }
            // A log entry is written even when nothing new was stored, and its text then reads
            // "Yeni kur yok".
            app.KayitEkle("tcmb_kur", "endeks_deger",
                bilgi: islenenler.Count > 0 ? $"{string.Join(", ", islenenler)} ({Tr.TarihBicim(tarih)})" : "Yeni kur yok");
            app.Bildir(islenenler.Count > 0 ? "basari" : "bilgi",
                islenenler.Count > 0
                    ? $"TCMB kurları kaydedildi: {string.Join(", ", islenenler)}."
                    : $"{Tr.TarihBicim(tarih)} kurları zaten kayıtlı.");
            KayitIslemleri.Duyur("endeks_deger");
            b.Yenile();
        }
        catch (Exception e) when (e is XmlException || e is Hata)
        { app.Bildir("hata", $"TCMB kur dosyası okunamadı: {e.Message}"); }
    }

    /// <summary>CSV ya da Excel'den toplu endeks değeri içe aktarır (sütunlar: Endeks, Tarih, Değer).</summary>
    private static void TopluGiris(Uygulama app, SayfaBaglami b)
    {
        // A cancelled file dialog returns null and ends the import silently.
        var yol = Ileti.DosyaSec("Endeks dosyası (*.csv;*.xlsx)|*.csv;*.xlsx");
        if (yol is null) return;
        var secenekler = app.Varlik("endeks_deger").Alanlar["endeks"].Secenekler;
        int eklenen = 0, atlanan = 0;
        var hatalar = new List<string>();
        try
        {
            var (basliklar, satirlar) = ExcelHizmeti.DosyaOku(yol);
            // Returns the index of the first header that matches any alias after
            // `ExcelHizmeti.Normallestir`, or -1 when none matches.
            int Sutun(string[] adlar) => basliklar.FindIndex(x => adlar.Any(a =>
                ExcelHizmeti.Normallestir(x) == ExcelHizmeti.Normallestir(a)));
            int se = Sutun(["endeks", "Endeks"]), st = Sutun(["tarih", "Tarih"]), sd = Sutun(["deger", "Değer", "değer"]);
            // All three columns are required. Throwing `Hata` here lands in the catch below, which
            // shows the message and stops the import.
            if (se < 0 || st < 0 || sd < 0) throw new Hata("Dosyada Endeks, Tarih ve Değer sütunları bulunmalı.");
            app.Db.Islem(() =>
            {
                // The counter starts at 1 and is incremented before each row, so the first data
                // row is reported as row 2, counting the header row as 1.
                int satir = 1;
                foreach (var r in satirlar)
                {
                    satir++;
                    // `ElementAtOrDefault` handles short rows. A missing cell becomes an empty
                    // string and later fails to match.
                    string eh = r.ElementAtOrDefault(se)?.Trim() ?? string.Empty;
                    // The cell is first tried as an option key in upper case, so "lme_al" becomes
                    // "LME_AL". Otherwise it is compared with option labels in Turkish lower case,
                    // and when nothing matches the default pair gives a null key.
                    string? endeks = secenekler.ContainsKey(eh.ToUpperInvariant()) ? eh.ToUpperInvariant()
                        : secenekler.FirstOrDefault(x => Tr.TrKucuk(x.Value) == Tr.TrKucuk(eh)).Key;
                    string? tarih = Alan.TarihCoz(r.ElementAtOrDefault(st));
                    decimal? deger = Tr.SayiCoz(r.ElementAtOrDefault(sd) ?? string.Empty);
                    // Unreadable rows are recorded and skipped instead of stopping the import.
                    if (endeks is null || tarih is null || deger is not > 0) { hatalar.Add($"{satir}. satır okunamadı"); continue; }
                    // Rows whose index and date already exist are counted as skipped and are not
                    // overwritten.
                    if (app.Db.DegerTam("SELECT COUNT(*) FROM `endeks_deger` WHERE `endeks` = ? AND `tarih` = ?",
                            endeks, tarih) > 0)
                    { atlanan++; continue; }
                    // Each row is saved with the silent option, and one announce after the loop
                    // replaces per-row notices.
                    app.Kaydet("endeks_deger",
                        new Kayit { ["endeks"] = endeks, ["tarih"] = tarih, ["deger"] = deger, ["kaynak"] = "csv" },
                        secenek: KaydetSecenek.SessizSecenek);
                    eklenen++;
                }
            });
        }
        catch (Exception e) when (e is Hata || e is IOException || e is InvalidOperationException)
        { app.Bildir("hata", e.Message); return; }
        KayitIslemleri.Duyur("endeks_deger");
        // At most five row errors are listed. With seven bad rows, for example, the message names
        // the first five and the status is a warning.
        app.Bildir(hatalar.Count > 0 ? "uyari" : "basari",
            $"{eklenen} değer eklendi, {atlanan} mevcut değer atlandı"
            + (hatalar.Count > 0 ? "; " + string.Join(", ", hatalar.Take(5)) : string.Empty) + ".");
        b.Yenile();
    }

    /// <summary>Müşterinin endeksli kg fiyat listesini PDF olarak üretip e-postayla gönderir.</summary>
    private static void Gonder(Uygulama app, long cariId)
    {
        // A missing customer and a customer without an e-mail address give the same warning.
        var cari = app.Bul("cari", cariId);
        string? eposta = cari?.MetinVeyaNull("eposta");
        if (cari is null || string.IsNullOrWhiteSpace(eposta))
            { app.Bildir("uyari", "Müşteri kartında e-posta adresi yok."); return; }
        // The mail settings are checked before the PDF is generated, so no document is built when
        // sending cannot happen.
        if (!app.Posta.HazirMi())
        { app.Bildir("uyari", "E-posta ayarları eksik: Ayarlar › E-posta bölümünden SMTP bilgilerini girin."); return; }

        // The PDF uses the same template name as the print button, so the attachment matches the
        // printed list.
        byte[] pdf = BelgeServisi.Uret(app, "cari", cariId, "endeksli-fiyat-listesi").PdfBaytlari();
        // The customer title and company name pass through `Tr.H` before they are placed in the
        // HTML body.
        string metin = $"<p>Sayın {Tr.H(cari.Metin("unvan"))},</p><p>Endeks formülüne göre güncellenmiş kg fiyat "
            + $"listemiz ektedir.</p><p>Saygılarımızla,<br>{Tr.H(app.Ayar("firma_adi", ""))}</p>";
        var sonuc = app.Posta.Gonder(eposta, $"Endeksli fiyat listesi — {Tr.TarihBicim(Tr.Bugun())}", metin, "genel",
            ekler: [new PostaEki("endeksli-fiyat-listesi.pdf", pdf, "application/pdf")]);
        // The send result decides the message, and a failure shows the error text returned by
        // `app.Posta.Gonder`.
        app.Bildir(sonuc.Ok ? "basari" : "hata",
            sonuc.Ok ? $"Fiyat listesi {eposta} adresine gönderildi." : $"E-posta gönderilemedi: {sonuc.Hata}");
    }
}
