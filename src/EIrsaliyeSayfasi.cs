/*
 * Builds the e-dispatch page for non-cancelled shipments of type "sevk" and returns it as one
 * vertical layout. Shipments are listed, counted per e-dispatch status for the summary tiles, and
 * shown in a table. Row buttons move a record from hazirlanmadi or red to aktarima_hazir, then to
 * gonderildi once an ETTN is entered, and finally to kabul or red. While rows are built, each
 * row's checkbox is collected into a shared list, which Aktar reads on click to export the
 * selected ready shipments as one Excel table. Every status change goes through Durum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;
using CY.Arayuz;

namespace PotaBasi;

/// <summary>
/// e-İrsaliye merkezi — program GİB'e ya da özel entegratöre bağlanmaz: aktarıma hazır irsaliyelerin
/// UBL-TR verisi Excel tablosu olarak alınır, entegratör portalına yüklenir; dönen ETTN ve
/// gönderim sonucu aynı ekrandan işlenir.
/// </summary>
public static class EIrsaliyeSayfasi
{
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Without write permission on "sevkiyat", every row's action column stays null, so the
        // page is read-only.
        bool yaz = app.Kimlik.Izin("sevkiyat", "yaz");
        // When the page was opened for a specific shipment, that row's number is shown in bold;
        // otherwise the value is 0.
        long vurgu = b.Varlik == "sevkiyat" ? b.Id ?? 0L : 0;
        bool hepsi = b.Al("hepsi") == "1";
        var k = new Kosul { ["tur"] = "sevk", ["durum !="] = "iptal" };
        // By default only these four statuses are listed, so accepted records are hidden until the
        // "hepsi" parameter is set to "1".
        if (!hepsi) k["e_irsaliye_durumu"] = new[] { "hazirlanmadi", "aktarima_hazir", "gonderildi", "red" };
        var liste = app.Listele("sevkiyat", k, "tarih DESC", 60);
        // The tiles count only the rows that were actually loaded, so they follow the same filter
        // as the table.
        var sayilar = liste.GroupBy(s => s.Metin("e_irsaliye_durumu")).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        int Say(string d) => sayilar.TryGetValue(d, out int c) ? c : 0;

        // Toplu aktarım: kutucuğu seçili hazır irsaliyeler bir Excel tablosu olur; tablo
        // entegratör portalına yüklenir, dönen ETTN buraya girilir.
        var kutular = new List<(System.Windows.Controls.CheckBox Kutu, Kayit Satir)>();
        // Reads the checkboxes at click time. Ready rows start checked, so by default the export
        // covers every ready row on screen.
        void Aktar()
        {
            var secili = kutular.Where(x => x.Kutu.IsChecked == true).Select(x => x.Satir).ToList();
            if (secili.Count == 0) { app.Bildir("uyari", "Aktarım için \"Aktarıma hazır\" durumundaki irsaliyeleri seçin."); return; }
            var basliklar = new[] { "İrsaliye no", "Düzenleme tarihi", "Saat", "Gönderici VKN", "Alıcı unvan", "Alıcı VKN/TCKN", "Alıcı vergi dairesi",
                "Teslim adresi", "İl", "İlçe", "Ülke", "Araç plakası", "Şoför adı", "Şoför TCKN", "Taşıyıcı", "Sıra", "Mal kodu", "Mal adı", "GTİP", "Miktar", "Birim", "Ağırlık (kg)", "Lot no", "Sipariş no" };
            // Each row must hold 24 values in the same order as the 24 headers above.
            var satirlar = new List<IReadOnlyList<object?>>();
            foreach (var s in secili)
            {
                var musteri = app.Bul("cari", s.Tam("cari_id"));
                var sip = Pb.Bul(app, "siparis", s["siparis_id"]);
                // Numbering restarts at 1 for each shipment. Header fields repeat on every
                // line-item row, and a shipment with no line items adds no rows.
                int sira = 1;
                foreach (var kl in app.Kalemler("sevkiyat", s.Id))
                {
                    var par = Pb.Bul(app, "parca", kl["parca_id"]);
                    var dk = Pb.Bul(app, "dokum_kayit", kl["dokum_kayit_id"]);
                    // The delivery address falls back to the customer's address when blank, and
                    // the country defaults to "TR" when null. The customer's own order number is
                    // used when present, otherwise the internal order number.
                    satirlar.Add(new object?[] { s.Metin("irsaliye_no"), Tr.TarihBicim(s["tarih"]),
                        Cevir.Tarih(s["tarih"])?.ToString("HH:mm", Pb.Inv),
                        app.Ayar("firma_vergi_no", ""),
                        musteri?.Metin("unvan"), musteri?.Metin("vkn_tckn"), musteri?.Metin("vergi_dairesi"),
                        Pb.Metin(s["teslim_adresi"]).Length > 0 ? s.Metin("teslim_adresi") : musteri?.Metin("adres"),
                        musteri?.Metin("il"), musteri?.Metin("ilce"), musteri?.MetinVeyaNull("ulke") ?? "TR",
                        s.Metin("arac_plaka"), s.Metin("sofor_adi"), s.Metin("sofor_tckn"),
                        app.GorunumAdi("cari", s.Tam("nakliyeci_id")),
                        sira++, par?.Metin("parca_no"), par?.Metin("ad"), par?.Metin("gtip"),
                        kl.Tam("adet"), "Adet", kl.Ondalik("toplam_kg"), dk?.Metin("lot_no"),
                        sip?.Metin("musteri_siparis_no") is { Length: > 0 } ? sip.Metin("musteri_siparis_no") : sip?.Metin("siparis_no") });
                }
            }
            // The export log is written only when the table call returns a non-null result.
            // Exporting does not change any status, so records stay aktarima_hazir until an ETTN
            // is entered.
            if (DisaAktar.Tablo(app, "e-irsaliye-aktarim-" + Tr.Bugun(), "e-İrsaliye", basliklar, satirlar) is not null)
                app.KayitEkle("eirsaliye_aktarim", "sevkiyat", null, $"{secili.Count} irsaliye: " + string.Join(", ", secili.Select(s => s.Metin("irsaliye_no"))));
        }

        void Durum(long id, Kayit veri)
        {
            // Saves only the fields passed in. The change is announced and the page refreshed only
            // when the save succeeds.
            if (KayitIslemleri.Dene(app, () => app.Kaydet("sevkiyat", veri, id)))
            {
                KayitIslemleri.Duyur("sevkiyat", id);
                b.Yenile();
            }
        }
        IEnumerable<object?> SatirOlustur(Kayit s)
        {
            long sid = s.Id;
            string d = s.Metin("e_irsaliye_durumu");
            var eksik = Pb.IrsaliyeEksikleri(app, s);
            // The checkbox is both checked and enabled only for aktarima_hazir rows. Rows in any
            // other status are listed but cannot be exported.
            var kutu = new System.Windows.Controls.CheckBox { IsChecked = d == "aktarima_hazir", IsEnabled = d == "aktarima_hazir", VerticalAlignment = System.Windows.VerticalAlignment.Center };
            kutular.Add((kutu, s));
            object? eylem = null;
            // A pending or rejected record can be marked ready only when IrsaliyeEksikleri reports
            // nothing missing. Otherwise the button opens the editor and refreshes only when the
            // editor returns true.
            if (yaz && (d == "hazirlanmadi" || d == "red"))
                eylem = eksik.Count == 0 ? Ui.Buton("Hazır işaretle", "ikincil", "onay", () => Durum(sid, new Kayit { ["e_irsaliye_durumu"] = "aktarima_hazir" }))
                    : Ui.Buton("Eksikleri tamamla", "hayalet", "duzenle", () => { if (Gezgin.Duzenle("sevkiyat", sid)) b.Yenile(); });
            else if (yaz && d == "aktarima_hazir")
            {
                var ettn = Ui.Metin(null, s.MetinVeyaNull("e_irsaliye_ettn"), "ETTN");
                ettn.Width = 200;
                eylem = Ui.Yatay(6, ettn, Ui.Buton("Gönderildi", "ana", "gonder", () =>
                {
                    // This is only a length check: a value shorter than 10 characters is rejected
                    // and nothing is saved.
                    if (Pb.Metin(ettn.Deger).Length < 10) { app.Bildir("uyari", "Entegratörden dönen ETTN'yi girin."); return; }
                    Durum(sid, new Kayit { ["e_irsaliye_durumu"] = "gonderildi", ["e_irsaliye_ettn"] = Pb.Metin(ettn.Deger) });
                }));
            }
            else if (yaz && d == "gonderildi")
                eylem = Ui.Yatay(6, Ui.Buton("Kabul", "basari", "onay", () => Durum(sid, new Kayit { ["e_irsaliye_durumu"] = "kabul" })),
                    Ui.Buton("Red", "hayalet", "kapat", () => Durum(sid, new Kayit { ["e_irsaliye_durumu"] = "red" })));
            // The cell order must match the eight table columns defined below.
            return new object?[] { kutu, sid == vurgu ? Ui.Kalin(s.Metin("irsaliye_no")) : s.Metin("irsaliye_no"),
                Tr.TarihSaatBicim(s["tarih"]), app.GorunumAdi("cari", s.Tam("cari_id")), Tr.SayiBicim(s["toplam_kg"], 1),
                eksik.Count > 0 ? Ui.IkiSatir("Eksik", string.Join(", ", eksik), false, "DangerBrush") : Ui.Rozet("Tam", "yesil", true),
                Ui.SecimRozeti(app, "sevkiyat", "e_irsaliye_durumu", s["e_irsaliye_durumu"]), eylem };
        }

        // The filter button adds or removes the "hepsi" parameter and refreshes, switching between
        // pending-only and all non-cancelled shipments.
        return Ui.Dikey(16,
            Ui.Uyari("Program GİB'e ya da özel entegratöre bağlanmaz: aktarıma hazır irsaliyelerin UBL-TR verisi Excel tablosu olarak alınır, entegratör portalına yüklenir; dönen ETTN ve sonuç burada işlenir.", "bilgi"),
            Ui.DengeliIzgara(
                Ui.Istatistik("Hazırlanmadı", Say("hazirlanmadi").ToString(Pb.Inv), "belge", "gri"),
                Ui.Istatistik("Aktarıma hazır", Say("aktarima_hazir").ToString(Pb.Inv), "gonder", "sari"),
                Ui.Istatistik("Gönderildi", Say("gonderildi").ToString(Pb.Inv), "saat", "mavi", "Kabul / red sonucu bekleniyor"),
                Ui.Istatistik("Red", Say("red").ToString(Pb.Inv), "uyari", Say("red") > 0 ? "kirmizi" : "yesil")),
            Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("", false, "34"), new TabloSutunu("İrsaliye"), new TabloSutunu("Tarih"), new TabloSutunu("Müşteri", false, "1.5*"),
                    new TabloSutunu("kg", true), new TabloSutunu("Zorunlu alanlar", false, "1.6*"),
                    new TabloSutunu("e-İrsaliye"), new TabloSutunu("") },
                liste.Select(SatirOlustur).ToList(), bos: "e-İrsaliye bekleyen sevkiyat yok."),
                "Sevkiyatlar", Ui.Yatay(8, Ui.Buton(hepsi ? "Yalnız bekleyenler" : "Kabul edilenler dahil", "hayalet", "filtre", () => { if (hepsi) b.Parametreler.Remove("hepsi"); else b.Parametreler["hepsi"] = "1"; b.Yenile(); }),
                    Ui.Buton("Aktarım tablosu (Excel)", "ana", "excel", Aktar))));
    }
}
