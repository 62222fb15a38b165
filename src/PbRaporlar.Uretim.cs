/*
 * Builds production reports: yield and internal scrap per part, a Pareto of scrap by defect code,
 * and a twelve-month energy and carbon indicator. It also supplies the column set used by the
 * model-archive tables. Yield figures read only dokum_kayit rows with kontrol_edilen_adet > 0, so
 * uninspected castings never count. Those queries add 23:59:59 to the end date so rows stamped
 * later on the last day stay in range. HataPareto takes its rows from PbArayuz.ParetoVeri and
 * builds running shares in the order the rows arrive. EnerjiKarbon ignores the page window and
 * always covers the current month plus the eleven before it.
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
	public static partial class PbRaporlar
	{
		/// <summary>
		/// Seven columns. The cell builder in ModelArsivi must emit its cells in this same order.
		/// </summary>
		internal static TabloSutunu[] ModelArsiviSutunlari() => new[] { new TabloSutunu("Model / parça", false, "2*"), new TabloSutunu("Müşteri", false, "1.5*"), new TabloSutunu("Raf"), new TabloSutunu("Sahiplik"), new TabloSutunu("Durum"), new TabloSutunu("Kalıp / ömür", true), new TabloSutunu("Son kullanım") };
		/// <summary>
		/// Yield and scrap per part over inspected casting records in the window, which defaults to
		/// 90 days.
		/// </summary>
		public static object RandimanFire(Uygulama app, SayfaBaglami b)
		{
			var (bas, bit) = Donem(b, 90);
			// One grouped row per part. skg adds sound count × unit weight row by row, so it stays
			// correct when unit weight differs between records.
			var satirlar = app.Db.Satirlar("SELECT `parca_id`, COUNT(*) AS `lot`, SUM(`kalip_adedi`) AS `kalip`, SUM(`dokulen_parca`) AS `dokulen`, SUM(`kontrol_edilen_adet`) AS `kontrol`, SUM(`hurda_adet`) AS `hurda`, SUM(`saglam_adet`) AS `saglam`, "
				+ "SUM(`kullanilan_sivi_kg`) AS `sivi`, SUM(`saglam_adet` * `birim_kg`) AS `skg` FROM `dokum_kayit` WHERE `kontrol_edilen_adet` > 0 AND `tarih` >= ? AND `tarih` <= ? GROUP BY `parca_id`", bas, bit + " 23:59:59");
			var liste = new List<IEnumerable<object>>();
			var excel = new List<IReadOnlyList<object>>();
			var parcalar = new List<long>();
			decimal toplamKalip = 0, toplamDokulen = 0, toplamKontrol = 0, toplamHurda = 0, toplamSaglam = 0, toplamSivi = 0, toplamSaglamKg = 0;
			foreach (var s in satirlar)
			{
				var parca = Pb.Bul(app, "parca", s["parca_id"]);
				// A part that can no longer be found is skipped and left out of the totals as
				// well. This keeps parcalar aligned with liste for the click handler.
				if (parca == null) continue;
				toplamKalip += s.Ondalik("kalip");
				toplamDokulen += s.Ondalik("dokulen");
				toplamKontrol += s.Ondalik("kontrol");
				toplamHurda += s.Ondalik("hurda");
				toplamSaglam += s.Ondalik("saglam");
				toplamSivi += s.Ondalik("sivi");
				toplamSaglamKg += s.Ondalik("skg");
				// Internal scrap is scrap divided by inspected count. For example, 12 scrapped out
				// of 400 inspected is 3.0%, and the value is 0 when nothing was inspected.
				var icFire = s.Ondalik("kontrol") > 0 ? s.Ondalik("hurda") / s.Ondalik("kontrol") * 100m : 0m;
				// Yield is sound kg over liquid metal used. For example, 1,800 kg sound from 3,000
				// kg liquid is 60%.
				var randiman = s.Ondalik("sivi") > 0 ? s.Ondalik("skg") / s.Ondalik("sivi") * 100m : 0m;
				// The test is strictly greater, so scrap exactly at the target stays green.
				var hedefAsildi = icFire > parca.Ondalik("hedef_fire_yuzde");
				parcalar.Add(parca.Id);
				liste.Add(new object[] { Ui.IkiSatir(parca.Metin("parca_no"), parca.Metin("ad")), app.GorunumAdi("alasim", parca.Tam("alasim_id")), Tr.SayiBicim(s["lot"], 0), Tr.SayiBicim(s["kalip"], 0), Tr.SayiBicim(s["dokulen"], 0), Tr.SayiBicim(s["saglam"], 0), Tr.SayiBicim(s["sivi"], 0), Ui.Rozet("%" + Pb.Yuzde(icFire, 1) + " / hedef %" + Pb.Yuzde(parca["hedef_fire_yuzde"], 1), hedefAsildi ? "kirmizi" : "yesil"), "%" + Pb.Yuzde(randiman, 1) + " (beklenen %" + Pb.Yuzde(parca["beklenen_randiman_yuzde"], 1) + ")" });
				// Export rows keep raw counts and round the percentages to two digits.
				excel.Add(new object[] { parca.Metin("parca_no"), parca.Metin("ad"), app.GorunumAdi("alasim", parca.Tam("alasim_id")), s.Tam("lot"), s.Tam("kalip"), s.Tam("dokulen"), s.Tam("saglam"), s.Ondalik("sivi"), Pb.Yuvarla(icFire, 2), Pb.Yuvarla(randiman, 2), parca.Ondalik("beklenen_randiman_yuzde") });
			}
			var basliklar = new[] { "Parça no", "Parça", "Alaşım", "Lot", "Kalıp", "Dökülen", "Sağlam", "Sıvı kg", "İç fire %", "Randıman %", "Beklenen randıman %" };
			// The total row computes its percentages from the summed counts, not as an average of
			// the per-part percentages. The alloy and lot cells stay blank so the other cells line
			// up with their columns.
			var toplam = new object[] { "Toplam", null, null, Tr.SayiBicim(toplamKalip, 0), Tr.SayiBicim(toplamDokulen, 0), Tr.SayiBicim(toplamSaglam, 0), Tr.SayiBicim(toplamSivi, 0), Yuzde(toplamHurda, toplamKontrol), Yuzde(toplamSaglamKg, toplamSivi) };
			return Ui.Dikey(16, Filtre(b, bas, bit, Excel(app, "randiman-fire", "Randıman ve fire", basliklar, excel)),
				Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Parça", false, "2*"), new TabloSutunu("Alaşım", false, "1.4*"), new TabloSutunu("Lot", true), new TabloSutunu("Kalıp", true), new TabloSutunu("Dökülen", true), new TabloSutunu("Sağlam", true), new TabloSutunu("Sıvı kg", true), new TabloSutunu("İç fire", false), new TabloSutunu("Randıman", false, "1.6*") }, liste, toplam, i => Gezgin.Ac("parca", parcalar[i]), "Dönemde kontrol edilmiş döküm yok.", false, null, true), null),
				Ui.Ipucu("İç fire = hurda / kontrol edilen. Döküm randımanı = sağlam adet × net ağırlık / kullanılan sıvı metal. Beklenen randıman parça kartındaki göz sayısı ve kalıp döküm ağırlığından gelir."));
		}

		/// <summary>Hata kodu Pareto: hurda kayıtları hata koduna göre adet/kg/pay; kaynağa göre özet.</summary>
		public static object HataPareto(Uygulama app, SayfaBaglami b)
		{
			var (bas, bit) = Donem(b, 90);
			// Each tuple holds a defect code (Neden), a count and a kg. The running share below
			// follows the order the rows come back in.
			var satirlar = PbArayuz.ParetoVeri(app, bas, bit);
			var toplam = satirlar.Sum(v => v.Adet);
			long kumulatif = 0;
			var liste = new List<IEnumerable<object>>();
			foreach (var (kod, adet, kg) in satirlar)
			{
				kumulatif += adet;
				// With a total of 200 pieces, a running count of 150 gives 75.0%. A total of zero
				// gives 0 instead of dividing.
				var kum = toplam > 0 ? kumulatif * 100m / toplam : 0m;
				// Every code whose running share is still at or below 80% is shown in bold.
				liste.Add(new object[] { Pb.HataAdi(kod), Pb.HataKategori(kod), Tr.SayiBicim(adet, 0), Tr.SayiBicim(kg, 1), Yuzde(adet, toplam), kum <= 80 ? Ui.Kalin("%" + Pb.Yuzde(kum, 1)) : (object)("%" + Pb.Yuzde(kum, 1)) });
			}
			// Groups the codes by the category Pb.HataKategori returns, adds up count and kg, and
			// puts the largest count first.
			var kaynak = satirlar.GroupBy(v => Pb.HataKategori(v.Neden)).Select(g => (g.Key, Adet: g.Sum(x => x.Adet), Kg: g.Sum(x => x.Kg))).OrderByDescending(x => x.Adet).ToList();
			var govde = Ui.Dikey(16, Filtre(b, bas, bit));
			// The chart is added only when rows exist. The tables below are always added and show
			// their empty text.
			if (satirlar.Count > 0)
				govde.Children.Add(Ui.Kart(Ui.CubukGrafik(satirlar.Select(v => (v.Neden.ToUpperInvariant(), (double)v.Adet)), "sayi", 200, "ana"), "Hata kodlarına göre hurda adedi"));
			govde.Children.Add(Ui.Izgara(new UIElement[] { Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Hata kodu", false, "2*"), new TabloSutunu("Kaynak", false, "*"), new TabloSutunu("Adet", true), new TabloSutunu("Kg", true), new TabloSutunu("Pay", true), new TabloSutunu("Kümülatif", true) }, liste, null, null, "Dönemde hurda kaydı yok.", true, null, false), "Pareto"), Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Kaynak", false, "*"), new TabloSutunu("Adet", true), new TabloSutunu("Kg", true), new TabloSutunu("Pay", true) }, kaynak.Select(k => (IEnumerable<object>)new object[] { k.Key, Tr.SayiBicim(k.Adet, 0), Tr.SayiBicim(k.Kg, 1), Yuzde(k.Adet, toplam) }).ToList(), null, null, "—", true, null, false), "Kaynağa göre (kalıp / maça / metal / döküm / temizleme)") }, 2, 16, 380));
			govde.Children.Add(Ui.Ipucu("Kalın yazılan kümülatif değerler, hurdanın %80'ini oluşturan hata kodlarıdır (Pareto ilkesi). Kaynak hata kodunun ilk harfinden okunur."));
			return govde;
		}

		/// <summary>Enerji ve karbon göstergesi: son 12 ayın kapanan partilerinden; CBAM beyanı yerine geçmez, gösterge niteliği vardır.</summary>
		public static object EnerjiKarbon(Uygulama app, SayfaBaglami b)
		{
			var bugun = Saat.Bugun;
			// The range starts on the first day of the month eleven months before the current one,
			// so the twelve steps end with the current month.
			var ilkAy = new DateTime(bugun.Year, bugun.Month, 1).AddMonths(-11);
			var aylar = new List<(string Etiket, decimal Kwh, decimal Sivi, decimal SaglamKg, decimal Co2)>();
			for (var i = 0; i < 12; i++)
			{
				var ay = ilkAy.AddMonths(i);
				var bas = ay.ToString("yyyy-MM-dd", Pb.Inv);
				// The last day of each month is the first day of the next month minus one day,
				// which handles month lengths and leap years.
				var bit = ay.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd", Pb.Inv);
				// Only closed batches count. The carbon figure is the stored karbon_kg, summed.
				var pa = app.Db.Satir("SELECT COALESCE(SUM(`enerji_kwh`),0) AS `kwh`, COALESCE(SUM(`sivi_metal_kg`),0) AS `sivi`, COALESCE(SUM(`karbon_kg`),0) AS `co2` FROM `ergitme_parti` WHERE `durum` = 'kapandi' AND `tarih` >= ? AND `tarih` <= ?", bas, bit);
				var saglam = app.Db.DegerOndalik("SELECT COALESCE(SUM(`saglam_adet` * `birim_kg`),0) FROM `dokum_kayit` WHERE `kontrol_edilen_adet` > 0 AND `tarih` >= ? AND `tarih` <= ?", bas, bit + " 23:59:59");
				// The label is the first three letters of the month name plus a two-digit year.
				aylar.Add((Tr.AyAdi(ay.Month).Substring(0, 3) + " " + (ay.Year % 100).ToString("00", Pb.Inv), pa.Ondalik("kwh"), pa.Ondalik("sivi"), saglam, pa.Ondalik("co2")));
			}
			// The chart needs at least one month with energy. Months with no liquid metal are
			// plotted as 0.
			var doluAylar = aylar.Where(a => a.Kwh > 0).ToList();
			// A month's carbon indicator is CO₂ kg per kg of sound castings, with "—" when that
			// month has no sound castings.
			var satirlar = aylar.Select(a => (IEnumerable<object>)new object[] { a.Etiket, Tr.SayiBicim(a.Kwh, 0), Tr.SayiBicim(a.Sivi / 1000m, 2), Tr.SayiBicim(a.SaglamKg / 1000m, 2), a.Sivi > 0 ? Tr.SayiBicim(a.Kwh / (a.Sivi / 1000m), 0) : "—", a.SaglamKg > 0 ? Pb.Yuzde(a.Co2 / a.SaglamKg, 2) : "—" }).ToList();
			var kwh = aylar.Sum(a => a.Kwh);
			var sivi = aylar.Sum(a => a.Sivi);
			var saglamToplam = aylar.Sum(a => a.SaglamKg);
			var co2 = aylar.Sum(a => a.Co2);
			// The 12-month row divides the summed totals and does not average the monthly ratios.
			var ozet = new object?[] { "12 ay", Tr.SayiBicim(kwh, 0), Tr.SayiBicim(sivi / 1000m, 2), Tr.SayiBicim(saglamToplam / 1000m, 2), sivi > 0 ? Tr.SayiBicim(kwh / (sivi / 1000m), 0) : "—", saglamToplam > 0 ? Pb.Yuzde(co2 / saglamToplam, 2) : "—" };
			var govde = Ui.Dikey(16);
			if (doluAylar.Count > 0)
				govde.Children.Add(Ui.Kart(Ui.AlanGrafik(aylar.Select(a => (a.Etiket, a.Sivi > 0 ? (double)(a.Kwh / (a.Sivi / 1000m)) : 0.0)), "sayi", 220, "ana"), "kWh / ton sıvı metal", null, "Hedef " + Tr.SayiBicim(app.SektorAyarOndalik("hedef_kwh_ton", 620), 0) + " kWh/t"));
			govde.Children.Add(Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Ay", false, "*"), new TabloSutunu("kWh", true), new TabloSutunu("Sıvı metal (t)", true), new TabloSutunu("Sağlam döküm (t)", true), new TabloSutunu("kWh / t sıvı", true), new TabloSutunu("kg CO₂ / kg sağlam", true) }, satirlar, ozet, null, "Kayıt bulunamadı.", true, null, false), "Aylık özet"));
			// The emission factor appears only in this hint, defaulting to 0.44. The table's CO₂
			// values come from the stored karbon_kg column, not from this factor.
			govde.Children.Add(Ui.Ipucu("Karbon göstergesi = enerji (kWh) × elektrik emisyon faktörü (" + Pb.Yuzde(app.SektorAyarOndalik("emisyon_faktoru", 0.44m), 3) + " kg CO₂/kWh, ayardan) / sağlam döküm kg. Gösterge niteliğindedir; CBAM ya da resmi beyan yerine geçmez. Sanayi Sicil yıllık bilgi beyanı ve enerji raporlaması için üretim tonajı ve tüketim özeti olarak kullanılabilir."));
			return govde;
		}
	}
}
