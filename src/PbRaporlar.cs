/*
 * Builds cost, stock, delivery, quality, waste, subcontract and model-archive reports, along with
 * the helpers that every report in the class uses: the date window, the filter bar, the export
 * button and percentage text. A report reads its window with Donem, queries the database and
 * builds display rows. Where it offers export, it also builds a matching list of raw values for
 * Excel. It then stacks a Filtre bar and its cards with Ui.Dikey. Filtre and the customer picker
 * in DisRet write into b.Parametreler and call b.Yenile, so the report runs again with the new
 * values. Row click handlers index back into the list the rows were built from, so that list must
 * stay aligned row for row with what is shown.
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
		// =====================================================================
		//  ÜRETİM
		// =====================================================================

		/// <summary>Parça bazında gerçek maliyet, kâr ve kâr marjı. Sevkiyat kalemlerinden (irsaliyede fiyatlanmışlar).</summary>
		public static object ParcaKarlilik(Uygulama app, SayfaBaglami b)
		{
			// Defaults to a 90-day window.
			var (bas, bit) = Donem(b, 90);
			// Users without cost rights get only a warning and no data.
			if (!Pb.MaliyetGorur(app)) return Ui.Uyari("Kârlılık raporunu yalnızca muhasebe, üretim şefi ve yönetici görebilir.");

			// Adds up shipped items per part from non-cancelled dispatches of type sevk. Ordering
			// by amount, largest first, puts the highest-revenue parts at the top.
			var sevkler = app.Db.Satirlar(
				"SELECT sk.`parca_id`, SUM(sk.`adet`) AS `adet`, SUM(sk.`toplam_kg`) AS `kg`, SUM(sk.`tutar`) AS `tutar` "
				+ "FROM `sevkiyat_kalem` sk JOIN `sevkiyat` sv ON sv.`id` = sk.`sevkiyat_id` "
				+ "WHERE sv.`tur` = 'sevk' AND COALESCE(sv.`durum`, '') != 'iptal' AND sv.`tarih` >= ? AND sv.`tarih` <= ? "
				+ "GROUP BY sk.`parca_id` ORDER BY SUM(sk.`tutar`) DESC", bas, bit + " 23:59:59");

			var satirlar = new List<IEnumerable<object>>();
			var parcalar = new List<long>();
			var musToplam = new Dictionary<long, (decimal Ciro, decimal Kar)>();
			var excel = new List<IReadOnlyList<object>>();
			foreach (var s in sevkler)
			{
				var parca = Pb.Bul(app, "parca", s["parca_id"]);
				// Skipping a missing part or zero shipped kg means the per-kg price below never
				// divides by zero, and parcalar stays aligned with satirlar.
				if (parca == null || s.Ondalik("kg") <= 0) continue;
				// For example, 90,000 ₺ over 1,500 kg is 60 ₺/kg.
				var satisKg = s.Ondalik("tutar") / s.Ondalik("kg");
				// Cost is worked out again for each part and costs several queries per call.
				var m = GercekMaliyetKg(app, parca, bas, bit);
				var karKg = satisKg - m.MaliyetKg;
				// Total profit is margin per kg times shipped kg. For example, (60 − 52) × 1,500 =
				// 12,000 ₺.
				var karToplam = karKg * s.Ondalik("kg");
				parcalar.Add(parca.Id);
				satirlar.Add(new object[] { Ui.IkiSatir(parca.Metin("parca_no"), app.GorunumAdi("cari", parca.Tam("cari_id"))), Tr.SayiBicim(s["adet"], 0), Tr.SayiBicim(s["kg"], 0),
					Tr.ParaBicim(satisKg, "₺"), "%" + Pb.Yuzde(m.Randiman, 1), Tr.ParaBicim(m.MaliyetKg, "₺"),
					Ui.Rozet(Tr.ParaBicim(karKg, "₺"), karKg < 0 ? "kirmizi" : "yesil"), Tr.ParaBicim(karKg * parca.Ondalik("net_agirlik_kg"), "₺"), Ui.Kalin(Tr.ParaBicim(karToplam, "₺")) });
				excel.Add(new object[] { parca.Metin("parca_no"), app.GorunumAdi("cari", parca.Tam("cari_id")), s.Tam("adet"), s.Ondalik("kg"), Pb.Yuvarla(satisKg, 2), m.Randiman, m.MaliyetKg, Pb.Yuvarla(karKg, 2), Pb.Yuvarla(karToplam, 2) });
				var cariId = parca.Tam("cari_id");
				// Customer totals are keyed by the part's cari_id, not by the customer on the
				// dispatch.
				var es = musToplam.TryGetValue(cariId, out var x) ? x : default;
				musToplam[cariId] = (es.Ciro + s.Ondalik("tutar"), es.Kar + karToplam);
			}
			var basliklar = new[] { "Parça", "Müşteri", "Sevk adet", "Sevk kg", "Satış ₺/kg", "Gerçek randıman %", "Maliyet ₺/kg", "Kâr ₺/kg", "Toplam kâr ₺" };
			// Customer rows are sorted by revenue. Margin is profit over revenue, and Yuzde shows
			// "—" for zero revenue.
			var ozet = musToplam.OrderByDescending(kv => kv.Value.Ciro).Select(kv => (IEnumerable<object>)new object[] { app.GorunumAdi("cari", kv.Key), Tr.ParaBicim(kv.Value.Ciro, "₺"), Tr.ParaBicim(kv.Value.Kar, "₺"), Yuzde(kv.Value.Kar, kv.Value.Ciro) }).ToList();

			return Ui.Dikey(16, Filtre(b, bas, bit, Excel(app, "parca-karlilik", "Parça kârlılık", basliklar, excel)),
				Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Parça / müşteri", false, "2*"), new TabloSutunu("Adet", true), new TabloSutunu("Kg", true), new TabloSutunu("Satış ₺/kg", true), new TabloSutunu("Randıman", true), new TabloSutunu("Maliyet ₺/kg", true), new TabloSutunu("Kâr ₺/kg", false), new TabloSutunu("Kâr / parça", true), new TabloSutunu("Toplam kâr", true) }, satirlar, null, i => Gezgin.Ac("parca", parcalar[i]), "Dönemde sevkiyat yok.", false, null, true), "Parça bazında"),
				Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Müşteri", false, "*"), new TabloSutunu("Ciro", true), new TabloSutunu("Kâr", true), new TabloSutunu("Kâr oranı", true) }, ozet, null, null, "—", true, null, false), "Müşteri toplamı"),
				Ui.Ipucu("Maliyet = (sıvı metal kg maliyeti + (1 / gerçek randıman − 1) × yeniden ergitme + kalıplama, maça, temizleme, ısıl işlem ve genel gider) / (1 − gerçek fire). Kalıplama ve diğer giderler parçanın son teklif kaleminden, yoksa ayardaki genel giderden alınır."));
		}

		// Parçanın gerçek randımanı, iç firesi ve kg maliyeti.
		public static GercekMaliyet GercekMaliyetKg(Uygulama app, Kayit p, string bas, string bit)
		{
			// Actual yield and scrap use every inspected casting record of the part, with no date
			// limit. Only the metal cost below is limited to the window.
			var d = app.Db.Satir("SELECT COALESCE(SUM(`kullanilan_sivi_kg`),0) AS `sivi`, COALESCE(SUM(`saglam_adet` * `birim_kg`),0) AS `skg`, COALESCE(SUM(`kontrol_edilen_adet`),0) AS `k`, COALESCE(SUM(`hurda_adet`),0) AS `h` "
				+ "FROM `dokum_kayit` WHERE `parca_id` = ? AND `kontrol_edilen_adet` > 0", p.Id);
			// With no liquid metal recorded, the expected yield from the part card is used
			// instead, so 65 becomes 0.65.
			var randimanOrani = d.Ondalik("sivi") > 0 ? d.Ondalik("skg") / d.Ondalik("sivi") : p.Ondalik("beklenen_randiman_yuzde") / 100m;
			// With no inspections, the part's target scrap is used instead, in the same way.
			var fireOrani = d.Ondalik("k") > 0 ? d.Ondalik("h") / d.Ondalik("k") : p.Ondalik("hedef_fire_yuzde") / 100m;
			var pa = app.Db.Satir("SELECT COALESCE(SUM(`metal_maliyeti` + `enerji_maliyeti`),0) AS `m`, COALESCE(SUM(`sivi_metal_kg`),0) AS `s` "
				+ "FROM `ergitme_parti` WHERE `alasim_id` = ? AND `durum` = 'kapandi' AND `tarih` >= ? AND `tarih` <= ?", p.Tam("alasim_id"), bas, bit);
			// The cost per kg of liquid metal comes from closed batches of the part's alloy in the
			// window. With no liquid in that window, it falls back to Pb.AlasimSiviMaliyeti.
			var sivi = pa.Ondalik("s") > 0 ? pa.Ondalik("m") / pa.Ondalik("s") : Pb.AlasimSiviMaliyeti(app, p.Tam("alasim_id"));
			var yenidenErgitme = Pb.YenidenErgitmeKg(app, p.Tam("alasim_id"), sivi);
			// Metal that does not end up in sound castings is charged at the remelt cost. For
			// example, yield 0.6, liquid 50 and remelt 8 give 50 + (1/0.6 − 1) × 8 ≈ 55.33. A
			// yield of zero falls back to the liquid cost alone.
			var metalKg = randimanOrani > 0 ? sivi + (1m / randimanOrani - 1m) * yenidenErgitme : sivi;
			// Uses the quote line for this part with the highest id.
			var teklifKalem = app.Db.Satir("SELECT `kaliplama_maliyet_kalip`, `maca_maliyet_parca`, `temizleme_maliyet_kg`, `isil_islem_kg`, `genel_gider_kg`, `goz_sayisi` FROM `teklif_kalem` "
				+ "WHERE `parca_id` = ? ORDER BY `id` DESC LIMIT 1", p.Id);
			var netKg = p.Ondalik("net_agirlik_kg");
			decimal digerKg;
			if (teklifKalem != null && netKg > 0)
			{
				// Clamping to at least one cavity keeps the division below from hitting zero when
				// goz_sayisi is 0 or missing.
				var goz = Math.Max(1, teklifKalem.Tam("goz_sayisi"));
				// Moulding cost is per mould, so it is divided by net kg × cavities; for example,
				// 120 ₺ with 2 cavities of 5 kg gives 12 ₺/kg. Core cost is per piece and is
				// divided by net kg. The other three are already per kg.
				digerKg = teklifKalem.Ondalik("kaliplama_maliyet_kalip") / (netKg * goz) + teklifKalem.Ondalik("maca_maliyet_parca") / netKg
					+ teklifKalem.Ondalik("temizleme_maliyet_kg") + teklifKalem.Ondalik("isil_islem_kg") + teklifKalem.Ondalik("genel_gider_kg");
			}
			else digerKg = app.SektorAyarOndalik("genel_gider_kg", 6);
			// Dividing by (1 − scrap) spreads scrapped pieces over the good ones. Capping scrap at
			// 0.9 keeps the divisor at 0.1 or above. For example, (55.33 + 20) / (1 − 0.05) ≈
			// 79.29.
			var maliyetKg = (metalKg + digerKg) / (1m - Math.Min(0.9m, fireOrani));
			// Yield and scrap come back as percentages rounded to one digit, and the cost per kg
			// rounded to two.
			return new GercekMaliyet(Pb.Yuvarla(randimanOrani * 100, 1), Pb.Yuvarla(fireOrani * 100, 1), Pb.Yuvarla(maliyetKg, 2));
		}

		/// <summary>
		/// Holds yield %, scrap % and cost per kg, in that order, as GercekMaliyetKg returns them.
		/// </summary>
		public sealed record GercekMaliyet(decimal Randiman, decimal Fire, decimal MaliyetKg);

		// =====================================================================
		//  MALZEMELER VE ŞARJ
		// =====================================================================

		/// <summary>Malzeme stok durumu: firma malı hareketleriyle devir + giriş − çıkış; sahipli (müşteri) stoğu ayrı.</summary>
		public static object MalzemeStok(Uygulama app, SayfaBaglami b)
		{
			// Defaults to a 30-day window.
			var (bas, bit) = Donem(b, 30);
			var satirlar = new List<IEnumerable<object>>();
			var excel = new List<IReadOnlyList<object>>();
			// The price column is shown to users with cost rights and to the kantar role.
			var fiyatGorur = Pb.MaliyetGorur(app) || app.Kimlik.Rol == "kantar";
			// For each active material, the opening balance is the signed sum of every earlier
			// movement (in is positive, out is negative). Movement in the window is then added up
			// in both directions, inclusive of both ends.
			foreach (var m in app.Listele("malzeme", new Kosul { ["aktif"] = 1 }, "sinif ASC, kod ASC"))
			{
				// Firma malı stoğu: sahip kaydı olmayan hareketler. Sahipli (müşteri) stoğu ayrı tutulur.
				var devir = app.Db.DegerOndalik("SELECT COALESCE(SUM(CASE WHEN `yon` = 'giris' THEN `miktar_kg` ELSE -`miktar_kg` END),0) FROM `stok_hareket` "
					+ "WHERE `malzeme_id` = ? AND COALESCE(`sahip_cari_id`,0) = 0 AND `tarih` < ?", m.Id, bas);
				var giris = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `malzeme_id` = ? AND `yon` = 'giris' AND COALESCE(`sahip_cari_id`,0) = 0 AND `tarih` >= ? AND `tarih` <= ?", m.Id, bas, bit);
				var cikis = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `malzeme_id` = ? AND `yon` = 'cikis' AND COALESCE(`sahip_cari_id`,0) = 0 AND `tarih` >= ? AND `tarih` <= ?", m.Id, bas, bit);
				// Materials with no opening balance and no movement are left out.
				if (devir == 0 && giris == 0 && cikis == 0) continue;
				// For example, 1,000 opening + 400 in − 650 out leaves 750 kg.
				var kalan = devir + giris - cikis;
				var satir = new List<object> { Ui.IkiSatir(m.Metin("kod"), m.Metin("ad")), app.Goster("malzeme", "sinif", m["sinif"]), Tr.SayiBicim(devir, 1), Tr.SayiBicim(giris, 1), Tr.SayiBicim(cikis, 1), Ui.Kalin(Tr.SayiBicim(kalan, 1)) };
				if (fiyatGorur) satir.Add(Tr.ParaBicim(m["ortalama_maliyet_kg"], "₺"));
				satirlar.Add(satir);
				// The 8 cells match the 8 export headers. The price cell is null when hidden.
				excel.Add(new object[] { m.Metin("kod"), m.Metin("ad"), app.Goster("malzeme", "sinif", m["sinif"]), devir, giris, cikis, kalan, fiyatGorur ? (object)m.Ondalik("ortalama_maliyet_kg") : null });
			}
			var sutunlar = new List<TabloSutunu> { new TabloSutunu("Malzeme", false, "2*"), new TabloSutunu("Sınıf"), new TabloSutunu("Devir kg", true), new TabloSutunu("Giriş kg", true), new TabloSutunu("Çıkış kg", true), new TabloSutunu("Kalan kg", true) };
			if (fiyatGorur) sutunlar.Add(new TabloSutunu("Ort. ₺/kg", true));

			// Alaşım bazında şarj karışımı: kapanmış partilerin kalem kırılımı, kilogram olarak.
			var sarjSatirlari = new List<IEnumerable<object>>();
			foreach (var al in app.Listele("alasim", new(), "kod ASC"))
			{
				// Kg per material type over the items of closed batches of this alloy in the
				// window.
				var kirilim = app.Db.Satirlar("SELECT m.`tip` AS `tip`, COALESCE(SUM(k.`gercek_kg`),0) AS `kg` FROM `ergitme_parti_kalem` k JOIN `ergitme_parti` p ON p.`id` = k.`ergitme_parti_id` JOIN `malzeme` m ON m.`id` = k.`malzeme_id` WHERE p.`alasim_id` = ? AND p.`durum` = 'kapandi' AND p.`tarih` >= ? AND p.`tarih` <= ? GROUP BY m.`tip`", al.Id, bas, bit);
				var toplamKg = kirilim.Sum(x => x.Ondalik("kg"));
				// Adds the kg of the types given. Types outside every group still count in
				// toplamKg, so the share columns need not add up to 100.
				decimal Pay(string[] tipler) => kirilim.Where(x => tipler.Contains(x.Metin("tip"))).Sum(x => x.Ondalik("kg"));
				// Alloys with no charge in the window get no row.
				if (toplamKg <= 0) continue;
				var sivi = app.Db.DegerOndalik("SELECT COALESCE(SUM(`sivi_metal_kg`),0) FROM `ergitme_parti` WHERE `alasim_id` = ? AND `durum` = 'kapandi' AND `tarih` >= ? AND `tarih` <= ?", al.Id, bas, bit);
				var ilave = Pay(new[] { "ferroalyaj", "karburizor", "asilayici", "kuresellestirici" });
				// The last cell gives additive kg per tonne of liquid. For example, 120 kg over
				// 40,000 kg of liquid is 3.0.
				sarjSatirlari.Add(new object[] { al.Metin("kod"), Tr.SayiBicim(toplamKg, 0), Yuzde(Pay(new[] { "donus_yolluk" }), toplamKg), Yuzde(Pay(new[] { "pik_demir" }), toplamKg), Yuzde(Pay(new[] { "celik_hurda", "dokum_hurdasi" }), toplamKg), Yuzde(Pay(new[] { "ingot", "saf_metal" }), toplamKg), Yuzde(ilave, toplamKg), sivi > 0 ? Tr.SayiBicim(ilave / (sivi / 1000m), 1) : "—" });
			}
			var excelBasliklar = new[] { "Kod", "Malzeme", "Sınıf", "Devir kg", "Giriş kg", "Çıkış kg", "Kalan kg", "Ortalama ₺/kg" };
			return Ui.Dikey(16, Filtre(b, bas, bit, Excel(app, "malzeme-stok", "Malzeme stok", excelBasliklar, excel)),
				Ui.Kart(Ui.Tablo(sutunlar, satirlar, null, null, "Dönemde hareket yok.", true, null, true), "Malzeme stok hareketi (firma malı)"),
				Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Alaşım", false, "1.4*"), new TabloSutunu("Şarj kg", true), new TabloSutunu("Dönüş", true), new TabloSutunu("Pik", true), new TabloSutunu("Hurda", true), new TabloSutunu("İngot / saf", true), new TabloSutunu("Ferro / ilave", true), new TabloSutunu("İlave kg / t sıvı", true) }, sarjSatirlari, null, null, "Dönemde kapanan parti yok.", true, null, true), "Alaşım bazında şarj karışımı"));
		}

		// =====================================================================
		//  OPERASYONEL GÖSTERGE EKRANLARI (teslimat, model arşivi, fason, kalite, atık)
		// =====================================================================

		/// <summary>Teslimat performansı: açık sipariş kalemleri termin sırasıyla; müşteri bazında aylık sevk tonajı.</summary>
		public static object SiparisTermin(Uygulama app, SayfaBaglami b)
		{
			// Open items of active orders, with kalan used and adet taken when kalan is null.
			// Sorting by termin puts the nearest deadline first.
			var satirlar = app.Db.Satirlar("SELECT k.*, s.`siparis_no`, s.`cari_id`, s.`id` AS `sid` FROM `siparis_kalem` k JOIN `siparis` s ON s.`id` = k.`siparis_id` "
				+ "WHERE s.`durum` IN ('acik','uretimde','kismi_sevk') AND COALESCE(k.`kalan`, k.`adet`) > 0 ORDER BY k.`termin` ASC");
			var bugun = Tr.Bugun();
			// The boundary for the three-day warning.
			var sinir = Tr.TarihEkle(bugun, 3, "day");
			// Updated inside the Select lambda. ToList runs that lambda before the total row is
			// built, which is why the total is correct.
			var ton = 0m;
			var liste = satirlar.Select(k =>
			{
				var kalan = k["kalan"] == null ? k.Tam("adet") : k.Tam("kalan");
				var agirlikTon = kalan * k.Ondalik("net_agirlik_kg") / 1000m;
				ton += agirlikTon;
				// Overdue days are counted only when termin falls before today. The ordinal
				// comparison works because both are date text in the same sortable form.
				var gecikme = !Cevir.Bos(k["termin"]) && string.CompareOrdinal(k.Metin("termin"), bugun) < 0 ? Tr.GunFarki(k["termin"], bugun) : 0;
				// Red means overdue. Yellow means due within three days, today included. Otherwise
				// the cell stays empty.
				object terminRozeti = gecikme > 0 ? Ui.Rozet(gecikme + " gün", "kirmizi", true) : (!Cevir.Bos(k["termin"]) && string.CompareOrdinal(k.Metin("termin"), sinir) <= 0 ? Ui.Rozet("3 gün içinde", "sari", true) : null);
				return (IEnumerable<object>)new object[] { k.Metin("siparis_no"), app.GorunumAdi("cari", k.Tam("cari_id")), app.GorunumAdi("parca", k.Tam("parca_id")), Tr.SayiBicim(k["adet"], 0), Tr.SayiBicim(k["uretilen_saglam"], 0), Tr.SayiBicim(k["sevk_edilen"], 0), Ui.Kalin(Tr.SayiBicim(kalan, 0)), Tr.SayiBicim(agirlikTon, 2), Tr.TarihBicim(k["termin"]), terminRozeti };
			}).ToList();
			// The window only limits the monthly shipment table, by default to 180 days. The open
			// items above ignore it.
			var (bas, bit) = Donem(b, 180);
			var aylik = app.Db.Satirlar("SELECT sv.`cari_id`, " + app.Db.AyIfadesi("sv.`tarih`") + " AS `ay`, COALESCE(SUM(sv.`toplam_kg`),0) AS `kg`, COALESCE(SUM(sv.`toplam_tutar`),0) AS `tutar` FROM `sevkiyat` sv WHERE sv.`tur` = 'sevk' AND COALESCE(sv.`durum`, '') != 'iptal' AND sv.`tarih` >= ? AND sv.`tarih` <= ? GROUP BY sv.`cari_id`, `ay` ORDER BY `ay` ASC", bas, bit + " 23:59:59");
			// The amount shows as "—" for users without price rights.
			var satirAylik = aylik.Select(a => (IEnumerable<object>)new object[] { a.Metin("ay"), app.GorunumAdi("cari", a.Tam("cari_id")), Tr.SayiBicim(a.Ondalik("kg") / 1000m, 2), Pb.FiyatGorur(app) ? Tr.ParaBicim(a["tutar"], "₺") : "—" }).ToList();

			return Ui.Dikey(16,
				Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Sipariş"), new TabloSutunu("Müşteri", false, "1.5*"), new TabloSutunu("Parça", false, "2*"),
					new TabloSutunu("Adet", true), new TabloSutunu("Sağlam", true), new TabloSutunu("Sevk", true), new TabloSutunu("Kalan", true), new TabloSutunu("Kalan t", true),
					new TabloSutunu("Termin"), new TabloSutunu("Gecikme") }, liste, new object[] { "Toplam", null, null, null, null, null, null, Tr.SayiBicim(ton, 2), null, null }, i => Gezgin.Ac("siparis", satirlar[i].Tam("sid")), "Açık sipariş kalemi yok.", false, null, true), "Açık sipariş kalemleri (termin sırasıyla)"),
				Filtre(b, bas, bit),
				Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Ay"), new TabloSutunu("Müşteri", false, "*"), new TabloSutunu("Ton", true), new TabloSutunu("Tutar", true) }, satirAylik, null, null, "Dönemde sevkiyat yok.", true, null, false), "Müşteri bazında aylık sevk"));
		}

		/// <summary>Dış ret: müşteri iadesinin sevk edilen adede oranı (ppm) ve iadelerin parti bağlantısı.</summary>
		public static object DisRet(Uygulama app, SayfaBaglami b)
		{
			// Defaults to a one-year window.
			var (bas, bit) = Donem(b, 365);
			// A missing or non-numeric customer parameter gives 0, which means every customer.
			var cari = Cevir.SayisalMi(Pb.Metin(b.Al("cari"))) ? Cevir.Tam(b.Al("cari")) : 0L;
			// Both queries share this list. The customer id is added only when the customer clause
			// is used, so the list always matches the placeholders.
			var parametreler = new List<object?> { bas, bit + " 23:59:59" };
			var donemKosulu = " AND sv.`tarih` >= ? AND sv.`tarih` <= ?";
			var cariKosulu = "";
			if (cari > 0)
			{
				cariKosulu = " AND sv.`cari_id` = ?";
				parametreler.Add(cari);
			}
			// One grouped pass counts shipped and returned pieces per customer and part, each
			// through its own CASE.
			var satirlar = app.Db.Satirlar("SELECT sv.`cari_id`, sk.`parca_id`, SUM(CASE WHEN sv.`tur` = 'sevk' THEN sk.`adet` ELSE 0 END) AS `sevk`, SUM(CASE WHEN sv.`tur` = 'musteri_iadesi' THEN sk.`adet` ELSE 0 END) AS `iade` "
				+ "FROM `sevkiyat_kalem` sk JOIN `sevkiyat` sv ON sv.`id` = sk.`sevkiyat_id` WHERE COALESCE(sv.`durum`, '') != 'iptal'" + donemKosulu + cariKosulu + " GROUP BY sv.`cari_id`, sk.`parca_id` ORDER BY sv.`cari_id`", [.. parametreler]);
			var liste = satirlar.Select(s =>
			{
				// Returns per million shipped. For example, 3 returned out of 1,200 gives 2,500
				// ppm, which is yellow; above 5,000 is red and 0 is green.
				var ppm = s.Tam("sevk") > 0 ? Math.Round(s.Tam("iade") * 1000000m / s.Tam("sevk"), MidpointRounding.AwayFromZero) : 0m;
				return (IEnumerable<object>)new object[] { app.GorunumAdi("cari", s.Tam("cari_id")), app.GorunumAdi("parca", s.Tam("parca_id")), Tr.SayiBicim(s["sevk"], 0), Tr.SayiBicim(s["iade"], 0), Ui.Rozet(Tr.SayiBicim(ppm, 0) + " ppm", ppm > 5000 ? "kirmizi" : ppm > 0 ? "sari" : "yesil") };
			}).ToList();

			// Alınan iadelerin hangi partiden geldiğine iniliyor.
			var iadeler = app.Db.Satirlar("SELECT sk.`hata_kodu`, sk.`dokum_kayit_id`, sk.`adet`, sk.`iade_nedeni`, sv.`irsaliye_no`, sv.`tarih`, sv.`cari_id`, sv.`id` AS `sid` FROM `sevkiyat_kalem` sk JOIN `sevkiyat` sv ON sv.`id` = sk.`sevkiyat_id` WHERE sv.`tur` = 'musteri_iadesi' AND COALESCE(sv.`durum`, '') != 'iptal'" + donemKosulu + cariKosulu + " ORDER BY sv.`tarih` DESC", [.. parametreler]);
			// Each return is traced from its casting record to the melting batch. A link missing
			// at either step shows "—".
			var satirIade = iadeler.Select(i =>
			{
				var dokum = Pb.Bul(app, "dokum_kayit", i["dokum_kayit_id"]);
				var parti = dokum == null ? null : Pb.Bul(app, "ergitme_parti", dokum["ergitme_parti_id"]);
				return (IEnumerable<object>)new object[] { i.Metin("irsaliye_no"), Tr.TarihBicim(i["tarih"]), app.GorunumAdi("cari", i.Tam("cari_id")), Pb.HataAdi(i.Metin("hata_kodu")), Tr.SayiBicim(i["adet"], 0), dokum?.Metin("lot_no") ?? "—", parti == null ? "—" : parti.Metin("parti_no") + " · " + app.Goster("ergitme_parti", "analiz_durumu", parti["analiz_durumu"]) };
			}).ToList();

			// The headline figures come from Pb.DisRetPpm. A null customer means every customer.
			var genel = Pb.DisRetPpm(app, cari > 0 ? cari : null, bas, bit: bit);
			var musteriSecim = Ui.Secim(null, app.Listele("cari", new Kosul { ["cari_turu ara"] = "musteri" }, "unvan ASC").Select(c => new SecimOgesi(c.Id.ToString(Pb.Inv), c.Metin("unvan"))), cari > 0 ? cari.ToString(Pb.Inv) : null, "Tüm müşteriler");
			musteriSecim.Width = 240;
			// A new selection is saved as the cari parameter and the page reloads, which sends the
			// code through the customer parsing above again.
			musteriSecim.Degisti += (_, _) => { b.Parametreler["cari"] = musteriSecim.SeciliDeger; b.Yenile(); };

			return Ui.Dikey(16, Filtre(b, bas, bit, musteriSecim),
				Ui.DengeliIzgara(new UIElement[] { Ui.Istatistik("Sevk edilen", Tr.SayiBicim(genel.Sevk, 0), "kamyon", "mavi", "adet"), Ui.Istatistik("İade", Tr.SayiBicim(genel.Iade, 0), "geri", "kirmizi", "adet"), Ui.Istatistik("Dış ret", Tr.SayiBicim(genel.Ppm, 0) + " ppm", "uyari", genel.Ppm > 5000 ? "kirmizi" : "yesil", "iade / sevk × 1.000.000") }, 3, 16, 200),
				Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Müşteri", false, "*"), new TabloSutunu("Parça", false, "*"), new TabloSutunu("Sevk", true), new TabloSutunu("İade", true), new TabloSutunu("Dış ret", false) }, liste, null, null, "Dönemde sevkiyat yok.", true, null, false), "Müşteri ve parça bazında"),
				Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("İrsaliye"), new TabloSutunu("Tarih"), new TabloSutunu("Müşteri", false, "*"), new TabloSutunu("Hata", false, "*"), new TabloSutunu("Adet", true), new TabloSutunu("Lot"), new TabloSutunu("Parti / analiz", false, "*") }, satirIade, null, i => Gezgin.Ac("sevkiyat", iadeler[i].Tam("sid")), "Dönemde iade yok.", true, null, true), "İadeler ve parti bağlantısı"));
		}

		/// <summary>Model arşivi: model durumu ve 2 yıl+ kullanılmayan müşteri malı modelleri (iade/imha onay listesi).</summary>
		public static object ModelArsivi(Uygulama app, SayfaBaglami b)
		{
			// Parts listed with a model_no condition, in shelf order, which is also the order of
			// the last table.
			var parcalar = app.Listele("parca", new Kosul { ["model_no !="] = null }, "raf_konumu ASC");
			// The cutoff is 730 days before today and is compared as text against
			// son_kullanim_tarihi.
			var ikiYil = Pb.GunOnce(730);
			// The cell order must match ModelArsiviSutunlari. The life cell shows used / life only
			// when a mould life is set.
			object[] ModelHucreleri(Kayit p) => new object[] { Ui.IkiSatir(p.Metin("model_no"), p.Metin("parca_no") + " · " + p.Metin("ad")), app.GorunumAdi("cari", p.Tam("cari_id")), p.Metin("raf_konumu"), app.Goster("parca", "model_sahiplik", p["model_sahiplik"]), Ui.SecimRozeti(app, "parca", "model_durum", p["model_durum"]), p.Tam("kalip_omru") > 0 ? Tr.SayiBicim(p["toplam_kalip"], 0) + " / " + Tr.SayiBicim(p["kalip_omru"], 0) : Tr.SayiBicim(p["toplam_kalip"], 0), Tr.TarihBicim(p["son_kullanim_tarihi"]) };
			// Each table gets its own list, so a click opens the part from the list that table was
			// built from.
			TabloGorunumu Tablo(List<Kayit> liste, string bos) => Ui.Tablo(ModelArsiviSutunlari(), liste.Select(p => (IEnumerable<object>)ModelHucreleri(p)).ToList(), null, i => Gezgin.Ac("parca", liste[i].Id), bos, true, null, true);
			// Customer-owned models last used before the cutoff that are not yet returned or
			// scrapped. Parts with no last-use date are not included.
			var sorulacak = parcalar.Where(p => p.Metin("model_sahiplik") == "musteri_mali" && !Cevir.Bos(p["son_kullanim_tarihi"]) && string.CompareOrdinal(p.Metin("son_kullanim_tarihi"), ikiYil) < 0 && p.Metin("model_durum") != "musteriye_iade" && p.Metin("model_durum") != "hurda").ToList();
			var tamirde = parcalar.Where(p => p.Metin("model_durum") == "tamir_gerekli" || p.Metin("model_durum") == "tamirde").ToList();
			// Counts as near end of life at 90% or more, so 9,000 moulds on a life of 10,000
			// qualifies.
			var omruneYakin = parcalar.Where(p => p.Tam("kalip_omru") > 0 && p.Tam("toplam_kalip") >= p.Tam("kalip_omru") * 0.9m && p.Metin("model_durum") != "hurda" && p.Metin("model_durum") != "musteriye_iade").ToList();
			// Both lists feeding the repair table hold the same parcalar objects, so Distinct
			// drops a part that is both under repair and near end of life. The counts leave out
			// scrapped and returned models.
			return Ui.Dikey(16,
				Ui.DengeliIzgara(new UIElement[] { Ui.Istatistik("Arşivdeki model", parcalar.Count(p => p.Metin("model_durum") != "hurda" && p.Metin("model_durum") != "musteriye_iade").ToString(Pb.Inv), "arsiv", "mavi"), Ui.Istatistik("Müşteri malı", parcalar.Count(p => p.Metin("model_sahiplik") == "musteri_mali" && p.Metin("model_durum") != "hurda" && p.Metin("model_durum") != "musteriye_iade").ToString(Pb.Inv), "kullanicilar", "mor"), Ui.Istatistik("Tamir gereken", tamirde.Count.ToString(Pb.Inv), "alet", tamirde.Count > 0 ? "kirmizi" : "yesil"), Ui.Istatistik("Müşteriye sorulacak", sorulacak.Count.ToString(Pb.Inv), "soru", sorulacak.Count > 0 ? "turuncu" : "yesil", "2 yıldır kullanılmayan") }, 4, 16, 200),
				Ui.Kart(Tablo(sorulacak, ""), "İade / imha onay listesi (2 yıldır kullanılmayan müşteri modelleri)"),
				Ui.Kart(Tablo(tamirde.Concat(omruneYakin).Distinct().ToList(), "Tamir gereken ya da ömrüne yaklaşan model yok."), "Tamir gereken ve kalıp ömrüne yaklaşan modeller"),
				Ui.Kart(Tablo(parcalar, ""), "Tüm modeller (raf sırasıyla)"));
		}

		/// <summary>Atık beyanı desteği: atık malzemesi hareketleri kodlarıyla özetlenir; EÇBS/MoTAT'a bağlanılmaz, beyanlar bu dökümle doldurulur.</summary>
		public static object Atik(Uygulama app, SayfaBaglami b)
		{
			// Defaults to a one-year window.
			var (bas, bit) = Donem(b, 365);
			var satirlar = new List<IEnumerable<object>>();
			var excel = new List<IReadOnlyList<object>>();
			foreach (var m in app.Listele("malzeme", new Kosul { ["sinif"] = "atik" }, "kod ASC"))
			{
				// Generated and delivered kg come from the movement types giris_atik and
				// cikis_atik_teslim within the window.
				var uretilen = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `malzeme_id` = ? AND `hareket_turu` = 'giris_atik' AND `tarih` >= ? AND `tarih` <= ?", m.Id, bas, bit);
				var teslim = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `malzeme_id` = ? AND `hareket_turu` = 'cikis_atik_teslim' AND `tarih` >= ? AND `tarih` <= ?", m.Id, bas, bit);
				// The pending amount and the oldest pending date come from Pb.AtikBekleyen and do
				// not depend on the window.
				var (ilk, bekleyen) = Pb.AtikBekleyen(app, m.Id);
				// The waiting days are 0 when nothing is pending or there is no start date.
				var gun = ilk == null || bekleyen <= 0 ? 0 : Tr.GunFarki(ilk, Tr.Bugun());
				// The badge turns red past 80% of the storage limit; with a limit of 90 days, that
				// is from day 73. With no limit it stays grey.
				var limit = m.Tam("depolama_limit_gun");
				satirlar.Add(new object[] { Ui.IkiSatir(m.Metin("ad"), m.Metin("atik_kodu") + (m.Bool("tehlikeli_atik") ? " · tehlikeli" : "")), Tr.SayiBicim(uretilen, 0), Tr.SayiBicim(teslim, 0), Ui.Kalin(Tr.SayiBicim(bekleyen, 0)),
					gun > 0 ? Ui.Rozet(gun + " gün" + (limit > 0 ? " / " + limit : ""), limit > 0 && gun > limit * 0.8m ? "kirmizi" : "gri") : "—" });
				excel.Add(new object[] { m.Metin("atik_kodu"), m.Metin("ad"), m.Bool("tehlikeli_atik") ? "Evet" : "Hayır", uretilen, teslim, bekleyen, gun });
			}
			// Deliveries in the window, newest first. The click handler indexes teslimler, so its
			// order must match satirTeslim.
			var teslimler = app.Listele("stok_hareket", new Kosul { ["hareket_turu"] = "cikis_atik_teslim", ["tarih >="] = bas, ["tarih <="] = bit }, "tarih DESC");
			var satirTeslim = teslimler.Select(h => (IEnumerable<object>)new object[] { Tr.TarihBicim(h["tarih"]), app.GorunumAdi("malzeme", h.Tam("malzeme_id")), Tr.SayiBicim(h["miktar_kg"], 0), app.GorunumAdi("cari", h.Tam("atik_alici_id")), h.Metin("motat_form_no"), h.Metin("arac_plaka") }).ToList();
			var basliklar = new[] { "Atık kodu", "Atık", "Tehlikeli", "Oluşan kg", "Teslim kg", "Bekleyen kg", "En eski bekleme (gün)" };
			return Ui.Dikey(16, Filtre(b, bas, bit, Excel(app, "atik-beyan", "Atık", basliklar, excel)),
				Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Atık / kod", false, "2*"), new TabloSutunu("Oluşan kg", true), new TabloSutunu("Teslim kg", true), new TabloSutunu("Bekleyen kg", true), new TabloSutunu("Bekleme") }, satirlar, null, null, "Atık malzemesi tanımlı değil.", true, null, false), "Atık kodu bazında (EÇBS yıllık beyanına hazır)"),
				Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Tarih"), new TabloSutunu("Atık", false, "*"), new TabloSutunu("kg", true), new TabloSutunu("Alıcı firma", false, "*"), new TabloSutunu("MoTAT form"), new TabloSutunu("Plaka") }, satirTeslim, null, i => Gezgin.Ac("stok_hareket", teslimler[i].Id), "Dönemde teslim yok.", true, null, true), "Teslimler"),
				Ui.Ipucu("Program EÇBS / MoTAT'a bağlanmaz; bu döküm beyan ve taşıma formlarını doldurmak için hazırlanır."));
		}

		/// <summary>Fason metal mutabakatı: müşteriden getirilen kg − geri verilen kg − sevk edilen ağırlık.</summary>
		public static object FasonBakiye(Uygulama app, SayfaBaglami b)
		{
			// Totals cover all time for each subcontract customer; this report has no date window.
			var satirlar = new List<IEnumerable<object>>();
			var cariler = app.Listele("cari", new Kosul { ["cari_turu ara"] = "fason" }, "unvan ASC");
			foreach (var f in cariler)
			{
				var geldi = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `hareket_turu` = 'giris_fason' AND `sahip_cari_id` = ?", f.Id);
				// Metal given back is counted from cikis_satis movements that carry this customer
				// as owner.
				var geri = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `hareket_turu` = 'cikis_satis' AND `sahip_cari_id` = ?", f.Id);
				var sevk = Pb.FasonSevkKg(app, f.Id);
				var pay = f.Ondalik("fason_fire_payi_yuzde");
				// The balance comes from Pb.FasonBakiye and is not worked out from the cells in
				// this row. The fire cell is shipped × allowance; for example, 2,000 kg at 3% is
				// 60 kg.
				var bakiye = Pb.FasonBakiye(app, f.Id, pay);
				satirlar.Add(new object[] { f.Metin("unvan"), Tr.SayiBicim(geldi, 1), Tr.SayiBicim(geri, 1), Tr.SayiBicim(sevk, 1), "%" + Pb.Yuzde(pay, 1), Tr.SayiBicim(sevk * pay / 100m, 1), Ui.Rozet(Tr.SayiBicim(bakiye, 1) + " kg", bakiye < 0 ? "kirmizi" : "yesil"), bakiye < 0 ? "Eksik metal: müşteriden metal ya da bedel isteyin" : "Müşteri metali tesiste" });
			}
			return Ui.Dikey(16,
				Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Fason müşteri", false, "1.6*"), new TabloSutunu("Getirilen kg", true), new TabloSutunu("İade edilen kg", true), new TabloSutunu("Sevk edilen kg", true), new TabloSutunu("Fire payı", true), new TabloSutunu("Fire kg", true), new TabloSutunu("Bakiye"), new TabloSutunu("Durum", false, "2*") }, satirlar, null, i => Gezgin.Ac("cari", cariler[i].Id), "Fason müşteri yok.", true, null, true), "Fason metal mutabakatı"),
				Ui.Ipucu("Bakiye = getirilen metal (fason giriş hareketleri) − iade edilen metal − fason siparişlerde sevk edilen parça ağırlığı × (1 + anlaşmalı fire payı)."));
		}

		// ====================== Dönem / filtre yardımcıları ======================

		public static (string, string) Donem(SayfaBaglami b, int varsayilanGun = 90)
		{
			// A start date that is missing or does not parse falls back to the given number of
			// days before today.
			var bas = Alan.TarihCoz(Pb.Metin(b.Al("bas"))) ?? Pb.GunOnce(varsayilanGun);
			var bit = Alan.TarihCoz(Pb.Metin(b.Al("bit"))) ?? Tr.Bugun();
			// Swaps the ends when the start comes after the end. The ordinal comparison is correct
			// for dates in yyyy-MM-dd form.
			if (string.CompareOrdinal(bit, bas) < 0) (bas, bit) = (bit, bas);
			return (bas, bit);
		}

		public static UIElement Filtre(SayfaBaglami b, string bas, string bit, params UIElement[] ekler)
		{
			// ParseExact throws unless bas and bit are in yyyy-MM-dd form, so callers must pass
			// Donem's values or values of the same form.
			var basGirdi = Ui.Tarih(null, DateTime.ParseExact(bas, "yyyy-MM-dd", Pb.Inv));
			basGirdi.Width = 150;
			var bitGirdi = Ui.Tarih(null, DateTime.ParseExact(bit, "yyyy-MM-dd", Pb.Inv));
			bitGirdi.Width = 150;
			var etiket = Ui.Yazi("Dönem", false, 13, true, false);
			etiket.VerticalAlignment = VerticalAlignment.Center;
			var goster = Ui.Buton("Göster", "ikincil", "filtre", () =>
			{
				// An emptied date picker keeps the current bound instead of clearing it.
				b.Parametreler["bas"] = basGirdi.Deger?.ToString("yyyy-MM-dd", Pb.Inv) ?? bas;
				b.Parametreler["bit"] = bitGirdi.Deger?.ToString("yyyy-MM-dd", Pb.Inv) ?? bit;
				b.Yenile();
			});
			var panel = new WrapPanel();
			foreach (var oge in new UIElement[] { etiket, basGirdi, bitGirdi, goster }.Concat(ekler))
			{
				// Null extras are skipped, so callers can pass optional controls as null.
				if (oge == null) continue;
				if (oge is FrameworkElement fe) fe.Margin = new Thickness(0, 4, 10, 4);
				panel.Children.Add(oge);
			}
			return Ui.Kart(panel, null);
		}

		/// <summary>
		/// The list is read only when the button is clicked, so rows added after this call are
		/// still exported.
		/// </summary>
		private static Button Excel(Uygulama app, string dosya, string sayfa, string[] basliklar, List<IReadOnlyList<object>> satirlar)
		{
			return Ui.Buton("Excel'e aktar", "hayalet", "excel", () =>
			{
				// Clicking with no rows shows a notice and writes no file.
				if (satirlar.Count == 0)
				{
					app.Bildir("bilgi", "Aktarılacak satır yok.");
					return;
				}
				// The file name gets today's date as a suffix.
				DisaAktar.Tablo(app, dosya + "-" + Tr.Bugun(), sayfa, basliklar, satirlar);
			});
		}

		/// <summary>
		/// Returns "—" when the denominator is zero or below. For example, 3 over 40 becomes "%"
		/// followed by 7.5 passed through Pb.Yuzde.
		/// </summary>
		private static string Yuzde(decimal pay, decimal payda, int basamak = 1)
		{
			if (payda <= 0) return "—";
			return "%" + Pb.Yuzde(pay / payda * 100m, basamak);
		}
	}
}
