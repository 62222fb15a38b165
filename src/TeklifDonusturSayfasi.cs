// TEKLİFTEN SİPARİŞ
// Teklif burada tek tuşla Sipariş olur: kalemler teklifteki parça, adet (girilmezse teklif adedi), termin, kg fiyatıyla aktarılır;
// adet fiyatı kg fiyatı × net ağırlıktır. Model bedeli siparişe geçmez (ayrı faturalanır). Parçasız kalem aktarılamaz.
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PotaBasi;

/// <summary>
/// Renders the step that turns a quote into an order, choosing one of three views from whether a
/// quote is resolved and whether it already has an order. With no quote it lists up to 30 candidate
/// quotes, and clicking a row re-renders the page for that quote. A quote that already has an order
/// only gets a link to it. Otherwise each line becomes an editable row, and Olustur builds the
/// order from the controls that the row builder collected into girdiler, using KalemOlustur for
/// each line.
/// </summary>
public static class TeklifDonusturSayfasi
{
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // A context whose entity is "teklif" wins; otherwise the "teklif" parameter is used only
        // if it is numeric; anything else leaves tid null and shows the list.
        long? tid = b.Varlik == "teklif" && b.Id is { } id ? id
                 : Cevir.SayisalMi(Pb.Metin(b.Al("teklif"))) ? Cevir.Tam(b.Al("teklif")) : null;
        var teklif = tid is { } t ? app.Bul("teklif", t) : null;

        if (teklif == null)
        {
            // The filter takes quotes in one of three states with no order yet, newest first.
            var liste = app.Listele("teklif", new Kosul { ["durum"] = new[] { "gonderildi", "kabul", "taslak" }, ["siparis_id"] = null },
                                    "tarih DESC", 30);
            return Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Teklif"), new TabloSutunu("Tarih"), new TabloSutunu("Müşteri", false, "*"),
                new TabloSutunu("Durum"), new TabloSutunu("Tutar", Sayisal: true) },
                liste.Select(t => (IEnumerable<object>)new object[] { t.Metin("teklif_no"), Tr.TarihBicim(t["tarih"]), app.GorunumAdi("cari", t.Tam("cari_id")),
                    Ui.SecimRozeti(app, "teklif", "durum", t["durum"]), Tr.ParaBicim(t["ara_toplam"]) }),
                bos: "Siparişe dönüştürülecek teklif yok.", satirTik: i => { b.Parametreler.Clear(); b.Parametreler["v"] = "teklif"; b.Parametreler["id"] = liste[i].Id.ToString(Pb.Inv); b.Yenile(); }), "Dönüştürülebilir teklifler");
        }
        // A quote whose siparis_id is already set is not offered for conversion again.
        if (!Cevir.Bos(teklif["siparis_id"]))
        {
            long sid = teklif.Tam("siparis_id");
            return Ui.Kart(Ui.Bos($"{teklif.Metin("teklif_no")} teklifi zaten {app.GorunumAdi("siparis", sid)} siparişine dönüştürüldü.", "onay",
                Ui.Buton("Siparişi aç", "ana", "sepet", () => Gezgin.Ac("siparis", sid))));
        }

        // Without order write permission eylem stays null, so the table is still shown but there
        // is no create button.
        bool siparisYaz = app.Kimlik.Izin("siparis", "yaz");
        var kalemler = app.Kalemler("teklif", teklif.Id);
        // The Select below fills this list as a side effect, so the ToList at its end is needed
        // for the list to be complete before Olustur can read it.
        var girdiler = new List<(Kayit k, SayiAlani adet, TarihAlani termin, ParaAlani kgFiyati)>();
        var satirlar = kalemler.Select(k =>
        {
            bool parcaVar = !Cevir.Bos(k["parca_id"]);
            // Quantity starts from the quote line's siparis_adet and cannot go below 0.
            var adet = Ui.Sayi(null, k.Tam("siparis_adet"), birim: "adet", enAz: 0, varsayilan: 1);
            adet.Width = 120;
            var termin = Ui.Tarih(varsayilan: Saat.Bugun.AddDays(30));
            termin.Width = 150;
            var kgFiyati = Ui.Para(null, k.Ondalik("kg_fiyat"));
            kgFiyati.Width = 130;
            // Lines without a part show dashes instead of inputs and never reach girdiler, so they
            // are not carried into the order.
            if (parcaVar) girdiler.Add((k, adet, termin, kgFiyati));
            return (IEnumerable<object>)new object[] { parcaVar ? Ui.IkiSatir(app.GorunumAdi("parca", k.Tam("parca_id")), k.Metin("parca_adi"))
                                                            : Ui.IkiSatir(k.Metin("parca_adi"), "Parça kartı yok — aktarılamaz", renk: "DangerBrush"),
                                                       parcaVar ? adet : "—", parcaVar ? termin : "—", parcaVar ? kgFiyati : "—",
                                                       Tr.ParaBicim(k["birim_fiyat"]), Tr.ParaBicim(k["model_bedeli"]) };
        }).ToList();

        var musteriNo = Ui.Metin("Müşteri sipariş no", null, "Müşterinin sipariş / PO numarası");
        Button eylem = siparisYaz ? Ui.Buton("Sipariş oluştur", "ana", "onay", Olustur) : null;
        return Ui.Dikey(16,
            Ui.Kart(Ui.TanimListesi(("Teklif", teklif.Metin("teklif_no")), ("Müşteri", app.GorunumAdi("cari", teklif.Tam("cari_id"))),
                ("Durum", Ui.SecimRozeti(app, "teklif", "durum", teklif["durum"])), ("Geçerlilik", Tr.TarihBicim(teklif["gecerlilik_tarihi"])))),
            Ui.Kart(Ui.Dikey(10,
                Ui.Tablo(new[] { new TabloSutunu("Parça", false, "2*"), new TabloSutunu("Adet"), new TabloSutunu("Termin"),
                    new TabloSutunu("kg fiyatı"), new TabloSutunu("Adet fiyatı", Sayisal: true), new TabloSutunu("Model bedeli", Sayisal: true) },
                    satirlar, bos: "Teklifte kalem yok.", dolgula: true),
                Ui.Form((musteriNo, AlanGenisligi.Yarim))), "Sipariş kalemleri", eylem),
            Ui.Ipucu("Model bedeli siparişe aktarılmaz; ayrıca faturalanır. Sipariş oluşunca teklif \"Siparişe dönüştü\" durumuna geçer."));

        void Olustur()
        {
            // This happens when there are no lines or every line lacks a part.
            if (girdiler.Count == 0)
            {
                app.Bildir("uyari", "Aktarılacak parça kartlı kalem yok.");
                return;
            }
            long yeni = 0;
            // When Dene returns false the method returns at once, with no announcements or
            // navigation.
            if (!KayitIslemleri.Dene(app, () =>
            {
                // The lines are built inside the same Dene call as the save, so a problem reading
                // a part card lands in the same handling.
                var siparisKalemleri = girdiler.Select(KalemOlustur).ToList();
                yeni = app.Kaydet("siparis", new Kayit
                {
                    ["tarih"] = Tr.Bugun(),
                    ["cari_id"] = teklif["cari_id"],
                    ["teklif_id"] = teklif.Id,
                    ["doviz"] = teklif["doviz"],
                    ["musteri_siparis_no"] = musteriNo.Deger,
                    ["notlar"] = teklif.Metin("teklif_no") + " teklifinden"
                }, null, siparisKalemleri, null);
            })) return;
            // Both records are announced because saving the order also links it to the quote.
            KayitIslemleri.Duyur("siparis", yeni);
            KayitIslemleri.Duyur("teklif", teklif.Id);
            app.Bildir("basari", app.GorunumAdi("siparis", yeni) + " siparişi oluşturuldu.");
            Gezgin.Ac("siparis", yeni);
        }

        // The weight comes from the current part card, not the quote. For example, 12.5 kg at
        // 85.40 per kg gives a unit price of 1067.50. An empty kg field counts as 0, which makes
        // the price 0. An empty quantity falls back to the quote's siparis_adet. An empty due date
        // becomes today plus 30 days, in yyyy-MM-dd form.
        Kayit KalemOlustur((Kayit k, SayiAlani adet, TarihAlani termin, ParaAlani kgFiyati) g)
        {
            var parca = app.Bul("parca", g.k.Tam("parca_id"));
            decimal netKg = parca.Ondalik("net_agirlik_kg");
            decimal kgFiyat = g.kgFiyati.Deger.GetValueOrDefault();
            return new Kayit
            {
                ["parca_id"] = parca.Id,
                ["adet"] = g.adet.Deger ?? g.k.Tam("siparis_adet"),
                ["termin"] = g.termin.Deger?.ToString("yyyy-MM-dd", Pb.Inv) ?? Tr.TarihEkle(Tr.Bugun(), 30, "day"),
                ["net_agirlik_kg"] = netKg,
                ["kg_fiyat"] = kgFiyat,
                ["birim_fiyat"] = Pb.Yuvarla(kgFiyat * netKg, 2),
                ["fiyat_tespit_tarihi"] = Tr.Bugun()
            };
        }
    }
}
