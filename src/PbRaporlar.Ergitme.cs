/*
 * Builds two melting reports for a page: energy per closed melting batch, and analysis conformance
 * grouped by alloy. Both read a date window through Donem, with 30 and 90 days as the defaults,
 * and show it in a Filtre bar so the user can run the page again with new bounds. PartiEnerji
 * makes one pass over the batches and fills three structures in step: display rows, raw export
 * rows and a running total per furnace. AnalizUygunluk runs queries per batch inside a loop over
 * alloys, so the number of queries grows with alloys times batches.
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
		/// <summary>Parti enerjisi: kapanan ergitme partilerinin şarj, sıvı metal, kayıp, kWh, puant ve dönüş payı; fırın özeti.</summary>
		public static object PartiEnerji(Uygulama app, SayfaBaglami b)
		{
			// With no bas/bit parameter on the page, the window is the last 30 days up to today.
			var (bas, bit) = Donem(b, 30);
			// The flag adds three cost cells to every display row and three cost columns to the
			// header list, so both lists change together. It also fills or nulls the cost cells of
			// the export row.
			var maliyet = Pb.MaliyetGorur(app);
			// Rows are ordered by date, then id, and the loop adds exactly one display row per
			// batch. The click handler on the batch table relies on that when it opens
			// partiler[i].
			var partiler = app.Listele("ergitme_parti", new Kosul { ["durum"] = "kapandi", ["tarih >="] = bas, ["tarih <="] = bit }, "tarih ASC, id ASC");
			// Sums the actual kg of this batch's items whose material type is donus_yolluk.
			// COALESCE makes a batch with no such items return 0 instead of null.
			var donusSorgu = "SELECT COALESCE(SUM(k.`gercek_kg`),0) FROM `ergitme_parti_kalem` k JOIN `malzeme` m ON m.`id` = k.`malzeme_id` WHERE k.`ergitme_parti_id` = ? AND m.`tip` = 'donus_yolluk'";
			var satirlar = new List<IEnumerable<object>>();
			var excel = new List<IReadOnlyList<object>>();
			// Running totals per furnace id. The tuple starts as all zeros the first time a
			// furnace appears.
			var firinlar = new Dictionary<long, (int Parti, decimal Sarj, decimal Sivi, decimal Kwh, decimal Puant, decimal Enerji, decimal Metal)>();
			foreach (var p in partiler)
			{
				// This query runs once per batch, so long windows issue many small queries.
				var donus = app.Db.DegerOndalik(donusSorgu, p.Id);
				var sarj = p.Ondalik("sarj_toplam_kg");
				var kwh = p.Ondalik("enerji_kwh");
				// Yuzde gives "—" when its denominator is zero or below, so a batch with no kWh
				// shows "—" for peak share. For example, 1,200 kg of return material in a 4,000 kg
				// charge shows %30.0.
				var satir = new List<object> { p.Metin("parti_no"), app.GorunumAdi("ekipman_takip", p.Tam("firin_id")), app.GorunumAdi("alasim", p.Tam("alasim_id")), p.Metin("vardiya"), Tr.SayiBicim(sarj, 0), Tr.SayiBicim(p["sivi_metal_kg"], 0), "%" + Pb.Yuzde(p["ergitme_kaybi_yuzde"], 1), Tr.SayiBicim(kwh, 0), Tr.SayiBicim(p["kwh_ton"], 0), Yuzde(p.Ondalik("puant_kwh"), kwh), Yuzde(donus, sarj) };
				if (maliyet) satir.AddRange(new object[] { Tr.ParaBicim(p["enerji_maliyeti"], "₺"), Tr.ParaBicim(p["metal_maliyeti"], "₺"), Ui.Kalin(Tr.ParaBicim(p["sivi_maliyet_kg"], "₺")) });
				satirlar.Add(satir);
				// Export cells keep raw decimals, and the return share is worked out here, rounded
				// to one digit. Without cost rights the last three cells are null, so the row
				// still has the 15 cells that match the 15 headers.
				excel.Add(new object[] { p.Metin("parti_no"), Tr.TarihBicim(p["tarih"]), app.GorunumAdi("ekipman_takip", p.Tam("firin_id")), app.GorunumAdi("alasim", p.Tam("alasim_id")), p.Metin("vardiya"), sarj, p.Ondalik("sivi_metal_kg"), p.Ondalik("ergitme_kaybi_yuzde"), kwh, p.Ondalik("kwh_ton"), p.Ondalik("puant_kwh"), sarj > 0 ? Pb.Yuvarla(donus / sarj * 100m, 1) : 0m,
					maliyet ? (object)p.Ondalik("enerji_maliyeti") : null, maliyet ? (object)p.Ondalik("metal_maliyeti") : null, maliyet ? (object)p.Ondalik("sivi_maliyet_kg") : null });
				var firinId = p.Tam("firin_id");
				var t = firinlar.TryGetValue(firinId, out var onceki) ? onceki : default;
				// Energy and metal cost are added up even without cost rights; only the cost
				// column built from them is hidden.
				firinlar[firinId] = (t.Parti + 1, t.Sarj + sarj, t.Sivi + p.Ondalik("sivi_metal_kg"), t.Kwh + kwh, t.Puant + p.Ondalik("puant_kwh"), t.Enerji + p.Ondalik("enerji_maliyeti"), t.Metal + p.Ondalik("metal_maliyeti"));
			}
			// The order of these columns must match the cell order of satir: 11 base cells, then
			// the 3 cost cells.
			var partiSutunlari = new List<TabloSutunu> { new TabloSutunu("Parti"), new TabloSutunu("Fırın", false, "*"), new TabloSutunu("Alaşım", false, "*"), new TabloSutunu("Vrd."), new TabloSutunu("Şarj kg", true), new TabloSutunu("Sıvı kg", true), new TabloSutunu("Kayıp", true), new TabloSutunu("kWh", true), new TabloSutunu("kWh/t", true), new TabloSutunu("Puant", true), new TabloSutunu("Dönüş", true) };
			if (maliyet) partiSutunlari.AddRange(new[] { new TabloSutunu("Enerji ₺", true), new TabloSutunu("Metal ₺", true), new TabloSutunu("Sıvı ₺/kg", true) });

			var firinSatirlari = firinlar.Select(kv =>
			{
				var f = kv.Value;
				// Furnace loss comes from the totals as (charge − liquid) / charge, not from
				// averaging each batch's loss. kWh per tonne divides by liquid tonnes: 52,000 kWh
				// over 80,000 kg of liquid is 52,000 / 80 = 650.
				var satir = new List<object> { app.GorunumAdi("ekipman_takip", kv.Key), f.Parti.ToString(Pb.Inv), Tr.SayiBicim(f.Sarj, 0), Tr.SayiBicim(f.Sivi, 0), Yuzde(f.Sarj - f.Sivi, f.Sarj), Tr.SayiBicim(f.Kwh, 0), f.Sivi > 0 ? Tr.SayiBicim(f.Kwh / (f.Sivi / 1000m), 0) : "—", Yuzde(f.Puant, f.Kwh) };
				// Cost per kg of liquid metal is the sum of energy and metal cost divided by the
				// total liquid kg, with "—" when no liquid was recorded.
				if (maliyet) satir.Add(f.Sivi > 0 ? Tr.ParaBicim((f.Enerji + f.Metal) / f.Sivi, "₺") : "—");
				return (IEnumerable<object>)satir;
			}).ToList();
			var firinSutunlari = new List<TabloSutunu> { new TabloSutunu("Fırın", false, "2*"), new TabloSutunu("Parti", true), new TabloSutunu("Şarj kg", true), new TabloSutunu("Sıvı kg", true), new TabloSutunu("Kayıp", true), new TabloSutunu("kWh", true), new TabloSutunu("kWh/t", true), new TabloSutunu("Puant", true) };
			if (maliyet) firinSutunlari.Add(new TabloSutunu("Sıvı ₺/kg", true));

			var basliklar = new[] { "Parti", "Tarih", "Fırın", "Alaşım", "Vardiya", "Şarj kg", "Sıvı kg", "Kayıp %", "kWh", "kWh/ton", "Puant kWh", "Dönüş %", "Enerji ₺", "Metal ₺", "Sıvı ₺/kg" };
			// The export button keeps the excel list it is given. That list is already full here,
			// because the loop has finished.
			return Ui.Dikey(16, Filtre(b, bas, bit, Excel(app, "parti-enerji", "Parti enerji", basliklar, excel)),
				Ui.Kart(Ui.Tablo(firinSutunlari, firinSatirlari, null, null, "Dönemde kapanan parti yok.", true, null, false), "Fırın özeti"),
				Ui.Kart(Ui.Tablo(partiSutunlari, satirlar, null, i => Gezgin.Ac("ergitme_parti", partiler[i].Id), "Dönemde kapanan parti yok.", true, null, true), "Partiler"),
				Ui.Ipucu("Enerji maliyeti parti süresinin gündüz / puant / gece dilimlerine düşen payıyla hesaplanır (dilim fiyatları endeks değerlerinden, yoksa ayarlardan). Dönüş oranı = şarjdaki dönüş / yolluk malzemesinin payı."));
		}

		/// <summary>Analiz uygunluğu: alaşım bazında ilk numunede tutma oranı, parti başına analiz, düzeltmeli partiler ve en sık sapan elementler.</summary>
		public static object AnalizUygunluk(Uygulama app, SayfaBaglami b)
		{
			// Defaults to a 90-day window.
			var (bas, bit) = Donem(b, 90);
			var satirlar = new List<IEnumerable<object>>();
			foreach (var al in app.Listele("alasim", new Kosul(), "kod ASC"))
			{
				// Cancelled batches are left out, but open ones count. PartiEnerji, by contrast,
				// uses only closed batches.
				var partiler = app.Listele("ergitme_parti", new Kosul { ["alasim_id"] = al.Id, ["tarih >="] = bas, ["tarih <="] = bit, ["durum !="] = "iptal" }, null);
				// Alloys with no batch in the window get no row at all.
				if (partiler.Count == 0) continue;
				int ilkTutan = 0, analiz = 0, onayliSapma = 0, duzeltmeli = 0;
				var sapanlar = new Dictionary<string, int>(StringComparer.Ordinal);
				foreach (var p in partiler)
				{
					// Leaves out mechanical-test samples and results that are still null. Sorting
					// by time, then id, makes index 0 the batch's first sample.
					var sonuclar = app.Db.Satirlar("SELECT `sonuc`, `sapan_elementler` FROM `spektro_analiz` WHERE `ergitme_parti_id` = ? AND COALESCE(`numune_turu`, '') != 'mekanik_test' AND `sonuc` IS NOT NULL ORDER BY `saat` ASC, `id` ASC", p.Id);
					analiz += sonuclar.Count;
					// A batch counts as passing on the first sample only if its earliest result is
					// "uygun". A batch with no analysis stays in the denominator and counts as not
					// passing.
					if (sonuclar.Count > 0 && sonuclar[0].Metin("sonuc") == "uygun") ilkTutan++;
					if (p.Metin("analiz_durumu") == "onayli_sapma") onayliSapma++;
					// Counts a batch once if any of its items is a correction or dilution
					// addition, however many such items it has.
					if (app.Db.DegerTam("SELECT COUNT(*) FROM `ergitme_parti_kalem` WHERE `ergitme_parti_id` = ? AND `ilave_turu` IN ('duzeltme','seyreltme')", p.Id) > 0) duzeltmeli++;
					foreach (var s in sonuclar)
					{
						// Each entry is split on ';' and trimmed. Parts that are empty or contain
						// "(uyarı)" are skipped, and the element is the text before the first
						// space. So "Si 2,45; Mn (uyarı)" counts only Si.
						foreach (var bolum in s.Metin("sapan_elementler").Split(';'))
						{
							var oge = bolum.Trim();
							if (oge.Length == 0 || oge.Contains("(uyarı)", StringComparison.Ordinal)) continue;
							var element = oge.Split(' ')[0];
							// Counts are per alloy and add up over every analysis of every batch,
							// so one batch that fails three times adds three.
							sapanlar[element] = (sapanlar.TryGetValue(element, out var n) ? n : 0) + 1;
						}
					}
				}
				// Lists at most four elements, the most frequent first, each followed by its
				// count.
				var enSik = string.Join(", ", sapanlar.OrderByDescending(x => x.Value).Take(4).Select(x => x.Key + " (" + x.Value + ")"));
				// The first-sample pass rate is over batches. For example, 7 passes out of 9
				// batches is 77.8, which gets a yellow badge (60 or above, below 80).
				var oran = ilkTutan * 100m / partiler.Count;
				// The fourth cell is the average number of analyses per batch, such as 14 / 9. It
				// goes through Pb.Yuzde with one digit.
				satirlar.Add(new object[] { al.Metin("kod"), partiler.Count.ToString(Pb.Inv), Ui.Rozet("%" + Pb.Yuzde(oran, 0), oran >= 80 ? "yesil" : oran >= 60 ? "sari" : "kirmizi"), Pb.Yuzde((decimal)analiz / partiler.Count, 1), duzeltmeli.ToString(Pb.Inv), onayliSapma.ToString(Pb.Inv), enSik.Length == 0 ? "—" : enSik });
			}
			return Ui.Dikey(16, Filtre(b, bas, bit),
				Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Alaşım", false, "1.4*"), new TabloSutunu("Parti", true), new TabloSutunu("İlk numunede tutma"), new TabloSutunu("Analiz / parti", true), new TabloSutunu("Düzeltmeli parti", true), new TabloSutunu("Onaylı sapma", true), new TabloSutunu("En sık sapan", false, "2*") }, satirlar, null, null, "Dönemde parti yok.", false, null, true), null));
		}
	}
}
