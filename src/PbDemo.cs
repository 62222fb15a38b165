/*
 * Fills an application with a linked foundry dataset by writing every record through the Uygulama
 * save and lookup calls. Yukle runs a fixed chain of private steps that share one Veri object,
 * where most steps store the ids returned by Kaydet under short string keys so later steps can
 * link to them without querying. The order matters: materials come before alloys, accounts and
 * alloys before parts, parts before orders and work orders, and work orders before Uretim pours
 * castings into them. Sevkiyatlar then ships from the inspected castings. Every date is an offset
 * from Saat.Bugun, so the whole history moves with the day it is run, and quantities vary between
 * runs through the Demo random helpers.
 */
using System.Globalization;
using CY.Veri;

namespace PotaBasi;

/// <summary>
/// 'Örnek veri yükle' — bir döküm atölyesi için ekipman, malzeme, cari, alaşım, parça, endeks,
/// stok, hurda alımı, sipariş, ergitme, döküm, sevkiyat ve teklif verisi. Tarihler bugüne göredir.
/// </summary>
public static class PbDemo
{
	/// <summary>
	/// Invariant culture for all date formatting and decimal parsing, so output and parsing do not
	/// depend on the machine locale; under a Turkish culture, for example, "4.2" would not parse as
	/// four point two.
	/// </summary>
	private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	/// <summary>
	/// Turns a day offset into a yyyy-MM-dd string counted from Saat.Bugun: Gun(-45) is 45 days
	/// back and Gun(0) is today. Past events use negative offsets throughout.
	/// </summary>
	private static string Gun(int fark) => Saat.Bugun.AddDays(fark).ToString("yyyy-MM-dd", Inv);
	/// <summary>
	/// Day offset plus fractional hours counted from Saat.Bugun, formatted with the seconds fixed
	/// at 00. For example, Zaman(-2, 17.4) gives two days back at 17:24:00, and 6.6 hours gives
	/// 06:36:00.
	/// </summary>
	private static string Zaman(int gunFark, double saat) =>
		Saat.Bugun.AddDays(gunFark).AddHours(saat).ToString("yyyy-MM-dd HH:mm:00", Inv);

	/// <summary>Alaşım tarifi: fırın, ana şarj oranları (%), hedef sıvı metal kg, ton başına kWh.</summary>
	private static readonly Dictionary<string, (string Firin, (string Kod, double Oran)[] Sarj, decimal Hedef, decimal KwhTon)>
		Tarifler = new(StringComparer.Ordinal) {
			["GJL250"] = ("IND1", [("DON-GJL", 35), ("CHUR", 30), ("PIK", 21), ("DHUR", 11.9), ("KARB", 1.0), ("FESI75", 1.1)], 1850m, 585m),
			["GJS400"] = ("IND1", [("DON-GJS", 35), ("CHUR", 29.2), ("PIK", 32), ("KARB", 1.2), ("FESI75", 0.9), ("FESIMG", 1.7)], 1800m, 612m),
			["GSC25"] = ("IND2", [("CHUR", 69.7), ("DON-CEL", 30), ("KARB", 0.05), ("FESI75", 0.25)], 900m, 690m),
			["ALSI7"] = ("POT1", [("ALI", 60), ("DON-AL", 40)], 280m, 45m),
			["CUZN39"] = ("POT2", [("DON-CUZN", 45), ("PIRHUR", 45), ("CU", 6), ("ZN", 4)], 230m, 340m),
			["CUSN10"] = ("POT2", [("DON-CUSN", 50), ("CU", 45), ("SN", 5)], 230m, 360m),
		};

	/// <summary>Alaşıma göre döküm hata kodları; ilki en sık görülen.</summary>
	private static readonly Dictionary<string, string[]> HataTipi = new(StringComparer.Ordinal) {
		["GJL250"] = ["k01", "e01", "d03", "k02", "t01"],
		["GJS400"] = ["d03", "e02", "m03", "k01", "e01"],
		["GSC25"] = ["d04", "d03", "k01", "e01"],
		["ALSI7"] = ["e01", "d02", "d01", "t02"],
		["CUZN39"] = ["e01", "d03", "t02", "d02"],
		["CUSN10"] = ["d03", "e01", "t01"],
	};

	/// <summary>
	/// Registry passed between the steps. It maps the keys used in this file ("PIK", "konya_tarim",
	/// "GJL250", "P-1001", "IND1") to the record ids returned by Kaydet. The ordinal comparers make
	/// every key an exact, case-sensitive match, and looking up a key that was never registered
	/// throws KeyNotFoundException.
	/// </summary>
	private sealed class Veri
	{
		/// <summary>
		/// Material code to id, for the charge and consumable materials and the three waste
		/// materials alike.
		/// </summary>
		public Dictionary<string, long> Malzeme { get; } = new(StringComparer.Ordinal);
		/// <summary>
		/// Account key to cari id; parts, orders, shipments, quotations and stock movements all
		/// resolve their accounts here.
		/// </summary>
		public Dictionary<string, long> Cari { get; } = new(StringComparer.Ordinal);
		/// <summary>
		/// Alloy key to alasim id. PartiYap indexes Tarifler, HataTipi and this map with the same
		/// key, so an alloy added to one of them needs an entry in all three.
		/// </summary>
		public Dictionary<string, long> Alasim { get; } = new(StringComparer.Ordinal);
		/// <summary>
		/// Part number to parca id, filled by Parcalar and read by orders, production and
		/// quotations.
		/// </summary>
		public Dictionary<string, long> Parca { get; } = new(StringComparer.Ordinal);
		/// <summary>
		/// Furnace code to its ekipman_takip id; only the four furnaces are stored, not the other
		/// equipment rows.
		/// </summary>
		public Dictionary<string, long> Firin { get; } = new(StringComparer.Ordinal);
		/// <summary>
		/// Running kWh meter per furnace code. It starts at the value seeded in Ekipmanlar, and
		/// each closed batch in PartiYap reads it as its start reading and then advances it, so the
		/// readings rise in the order the batches are created.
		/// </summary>
		public Dictionary<string, decimal> Sayac { get; } = new(StringComparer.Ordinal);
		/// <summary>
		/// Order ids from Siparisler in list order. Sevkiyatlar walks them in this order, and
		/// Sonrakiler links element 0 to the first quotation; orders from YeniSiparisler are not
		/// added.
		/// </summary>
		public List<long> Siparis { get; } = [];
	}

	/// <summary>
	/// Entry point. It writes the company settings and the user accounts, then runs the dataset
	/// steps in dependency order with one shared Veri instance.
	/// </summary>
	public static void Yukle(Uygulama app)
	{
		// Company profile stored as key/value settings; only the tax number is generated per run,
		// and the other values are fixed strings.
		app.AyarYaz("firma_adi", "Selçuklu Döküm Sanayi ve Ticaret A.Ş.");
		app.AyarYaz("firma_adres", "Konya Organize Sanayi Bölgesi, Ahmet Özcan Cad. No:41 Selçuklu/Konya");
		app.AyarYaz("firma_telefon", "03322485160");
		app.AyarYaz("firma_eposta", "info@selcukludokum.com.tr");
		app.AyarYaz("firma_vergi_dairesi", "Selçuk");
		app.AyarYaz("firma_vergi_no", Demo.Vkn());

		// ---------------- kullanıcılar ----------------
		app.KullaniciOlustur("Murat Demirci", "sef@demo.local", "Demo1234", "uretim_sefi");
		// Six accounts in total, all sharing one password literal and told apart by the role key
		// in the last argument.
		app.KullaniciOlustur("Hasan Ateş", "ocak@demo.local", "Demo1234", "ocakci");
		app.KullaniciOlustur("Elif Kaya", "lab@demo.local", "Demo1234", "laborant");
		app.KullaniciOlustur("Burak Aydın", "satis@demo.local", "Demo1234", "satis");
		app.KullaniciOlustur("Ramazan Kılıç", "kantar@demo.local", "Demo1234", "kantar");
		app.KullaniciOlustur("Zeynep Arslan", "muhasebe@demo.local", "Demo1234", "muhasebe");

		// Created once here and handed to every step except Endeksler, which neither reads nor
		// stores ids.
		var v = new Veri();
		// Runs first because it fills v.Firin and v.Sayac, which only PartiYap reads later.
		Ekipmanlar(app, v);
		Malzemeler(app, v);
		Cariler(app, v);
		Alasimlar(app, v);
		Parcalar(app, v);
		// Index values must exist before Sonrakiler asks Pb.YeniKgFiyat for new kg prices of the
		// index-linked parts.
		Endeksler(app);
		// Opening stock is dated 45 days back, before the earliest scrap purchase (-38) and the
		// earliest production day (-18).
		DevirStoklari(app, v);
		HurdaAlimlari(app, v);
		Siparisler(app, v);
		// Must follow Siparisler, because PartiYap pours into the open is_emri rows it lists by
		// alloy.
		Uretim(app, v);
		// Must follow Uretim, because shipments draw only on dokum_kayit rows that have reached
		// the "kontrol_edildi" state.
		Sevkiyatlar(app, v);
		// These orders get no work orders and are not added to v.Siparis, so no step pours
		// castings for them or ships them.
		YeniSiparisler(app, v);
		// Last, because it links the first quotation to v.Siparis[0] and reads the slag stock that
		// the closed batches built up.
		Sonrakiler(app, v);
	}

	// =======================================================================
	// ekipman / regülasyon
	// =======================================================================
	private static void Ekipmanlar(Uygulama app, Veri v)
	{
		// ---- fırınlar: astar tarihi, astar parti limiti ve kWh sayacının başlangıç değeri
		foreach (var (kod, ad, tip, kapasite, guc, astarGun, limit, sayac) in
			new[] {
				("IND1", "İndüksiyon fırını 1 (2 t)", "induksiyon", 2000m, 1250m, -32, 60L, 1254300m),
				("IND2", "İndüksiyon fırını 2 (1 t)", "induksiyon", 1000m, 700m, -26, 14L, 846120m),
				("POT1", "Gazlı pota fırını — alüminyum", "pota_gazli", 300m, 15m, -90, 220L, 51200m),
				("POT2", "Dirençli pota fırını — pirinç / bronz", "direncli", 250m, 120m, -60, 160L, 133400m),
			})
		{
			// Each furnace becomes an ekipman_takip row of tur "firin". Its liner date doubles as
			// the last operation date, and astar_parti_limiti caps the batches per lining. For
			// example, IND1 was lined 32 days ago with a limit of 60.
			v.Firin[kod] = app.Kaydet("ekipman_takip", new Kayit {
				["kod"] = kod, ["ad"] = ad, ["tur"] = "firin", ["firin_tipi"] = tip,
				["kapasite_kg"] = kapasite, ["guc_kw"] = guc,
				["astar_tarihi"] = Gun(astarGun), ["astar_parti_limiti"] = limit,
				["islem_turu"] = "astar", ["son_islem_tarihi"] = Gun(astarGun),
				["duzenleyen"] = "Bakım ekibi", ["aktif"] = 1,
			});
			// Initial meter value; PartiYap stores it as kwh_sayac_ilk for the first batch of this
			// furnace.
			v.Sayac[kod] = sayac;
		}

		// ---- ekipman, araç-gereç, basınçlı kap, izin/belge
		foreach (var (kod, ad, tur, islem, islemGunu, periyot, duzenleyen, belgeNo) in new[] {
			("KNT1", "Araç kantarı 60 t", "kantar", "periyodik_muayene", -345, 12L, "Konya Ticaret İl Müdürlüğü", "MUA-2025/1182"),
			("TRZ1", "Laboratuvar terazisi", "kantar", "periyodik_muayene", -200, 12L, "Konya Ticaret İl Müdürlüğü", "MUA-2026/0311"),
			("SPK1", "Optik emisyon spektrometresi", "spektrometre", "kalibrasyon", -171, 6L, "Akredite kalibrasyon laboratuvarı", "KAL-26-0457"),
			("VNC1", "Köprülü vinç 5 t (ergitme holü)", "vinc_kaldirma", "periyodik_kontrol", -368, 12L, "Makine mühendisi (İSG)", "PK-2025-077"),
			("PTA1", "Döküm potası 2 t", "vinc_kaldirma", "periyodik_kontrol", -120, 6L, "Makine mühendisi (İSG)", "PK-2026-031"),
			("KMP1", "Vidalı kompresör ve hava tankı", "basincli_kap_kompresor", "periyodik_kontrol", -270, 12L, "Makine mühendisi (İSG)", "PK-2026-012"),
			("KAL1", "Otomatik kalıplama makinesi 1", "kaliplama_makinesi", "bakim", -75, 3L, "Bakım ekibi", null),
			("KUM1", "Kum hazırlama ünitesi", "kum_hazirlama", "bakim", -40, 3L, "Bakım ekibi", null),
			// İzin/belge
			("CEV1", "Çevre izin ve lisans belgesi", "izin_belge", "izin_yenileme", -1650, 60L, "Çevre, Şehircilik ve İklim Değişikliği İl Müdürlüğü", "ÇİB-42-0915"),
			("EMS1", "Baca gazı emisyon ölçümü", "izin_belge", "emisyon_olcumu", -705, 24L, "Akredite çevre laboratuvarı", "EÖR-2024-221"),
			("BYN1", "EÇBS yıllık atık beyanı", "izin_belge", "beyan", -201, 12L, "Çevre, Şehircilik ve İklim Değişikliği Bakanlığı", "2025 beyanı"),
			("BYN2", "Sanayi Sicil yıllık bilgi beyanı", "izin_belge", "beyan", -172, 12L, "Sanayi ve Teknoloji Bakanlığı", "2025 beyanı"),
		})
		{
			// Twelve non-furnace rows, whose ids are not kept because nothing later refers to
			// them. periyot_ay is a period in months, and the two maintenance rows pass a null
			// belge_no.
			app.Kaydet("ekipman_takip", new Kayit {
				["kod"] = kod, ["ad"] = ad, ["tur"] = tur, ["islem_turu"] = islem,
				["son_islem_tarihi"] = Gun(islemGunu), ["periyot_ay"] = periyot,
				["duzenleyen"] = duzenleyen, ["belge_no"] = belgeNo, ["aktif"] = 1,
			});
		}
	}

	/// <summary>
	/// Saves the charge and consumable materials from one tuple table, then the waste materials
	/// with their waste codes, storage limits and a hazardous flag.
	/// </summary>
	private static void Malzemeler(Uygulama app, Veri v)
	{
		// şarj ve sarf malzemeleri: kod, ad, sınıf, tip, metal grubu, verim %, maliyet/kg, kritik stok, bileşim
		foreach (var (kod, ad, sinif, tip, metalGrubu, verim, fiyat, kritik, bilesim) in new[] {
			("PIK", "Pik demir (Ereğli)", "sarj", "pik_demir", "gri,sfero,celik", 97.0m, 19.50m, 8000m, "c=4.2;si=0.9;mn=0.3;p=0.08;s=0.02;fe=94.5"),
			("CHUR", "Çelik hurda HMS 1/2", "sarj", "celik_hurda", "gri,sfero,celik", 94.0m, 14.20m, 10000m, "c=0.15;si=0.25;mn=0.6;p=0.02;s=0.02;cr=0.08;ni=0.05;cu=0.15;fe=98.6"),
			("DHUR", "Dökme demir hurdası", "sarj", "dokum_hurdasi", "gri", 95.0m, 13.80m, 4000m, "c=3.3;si=2.0;mn=0.5;p=0.06;s=0.06;cu=0.2;fe=93.8"),
			// dönüş / yolluk malzemeleri
			("DON-GJL", "Dönüş / yolluk — gri dökme demir", "sarj", "donus_yolluk", "gri", 96.0m, 21.00m, 0m, "c=3.3;si=1.95;mn=0.65;p=0.05;s=0.08;cr=0.1;cu=0.3;fe=93.5"),
			("DON-GJS", "Dönüş / yolluk — sfero", "sarj", "donus_yolluk", "sfero", 96.0m, 23.00m, 0m, "c=3.62;si=2.5;mn=0.25;p=0.03;s=0.012;mg=0.04;cu=0.1;fe=93.4"),
			("DON-CEL", "Dönüş / yolluk — çelik döküm", "sarj", "donus_yolluk", "celik", 95.0m, 26.00m, 0m, "c=0.21;si=0.45;mn=0.68;p=0.02;s=0.015;fe=98.5"),
			("DON-AL", "Dönüş / yolluk — AlSi7Mg", "sarj", "donus_yolluk", "aluminyum", 95.0m, 105.00m, 0m, "si=7.0;mg=0.33;fe=0.14;ti=0.12;al=92.4"),
			("DON-CUZN", "Dönüş / yolluk — pirinç", "sarj", "donus_yolluk", "pirinc", 96.0m, 245.00m, 0m, "cu=58.0;pb=3.0;fe=0.3;sn=0.2;zn=38.5"),
			("DON-CUSN", "Dönüş / yolluk — bronz", "sarj", "donus_yolluk", "bronz", 97.0m, 390.00m, 0m, "cu=89.3;sn=10.0;pb=0.5;zn=0.2"),
			("PIRHUR", "Pirinç talaş / hurda", "sarj", "dokum_hurdasi", "pirinc", 92.0m, 215.00m, 500m, "cu=58.6;zn=38.4;pb=2.6;fe=0.35;sn=0.05"),
			("ALI", "AlSi7Mg ingot", "sarj", "ingot", "aluminyum", 98.0m, 128.00m, 1500m, "si=7.0;mg=0.36;fe=0.10;ti=0.13;al=92.4"),
			("ALSAF", "Saf alüminyum ingot %99,7", "sarj", "saf_metal", "aluminyum", 99.0m, 118.00m, 300m, "al=99.7;fe=0.15;si=0.1"),
			("CU", "Bakır katot", "sarj", "saf_metal", "pirinc,bronz", 99.0m, 395.00m, 400m, "cu=99.95"),
			("ZN", "Çinko külçe", "sarj", "saf_metal", "pirinc", 96.0m, 132.00m, 200m, "zn=99.95"),
			("SN", "Kalay külçe", "sarj", "saf_metal", "bronz", 99.0m, 1650.00m, 50m, "sn=99.9"),
			("PBK", "Kurşun külçe", "sarj", "saf_metal", "pirinc", 98.0m, 95.00m, 50m, "pb=99.9"),
			// ferroalyajlar / sarflar
			("FESI75", "Ferrosilisyum FeSi75", "sarj", "ferroalyaj", "gri,sfero,celik", 100.0m, 78.00m, 300m, "si=75;fe=24;al=1"),
			("FEMN75", "Ferromangan FeMn75 HC", "sarj", "ferroalyaj", "gri,sfero,celik", 100.0m, 62.00m, 200m, "mn=76;c=7;fe=16"),
			("KARB", "Karbürizör (grafit)", "sarj", "karburizor", "gri,sfero,celik", 100.0m, 24.00m, 300m, "c=98.5"),
			("FESIMG", "Küreselleştirici FeSiMg6", "sarj", "kuresellestirici", "sfero", 100.0m, 95.00m, 250m, "mg=6;si=45;fe=47"),
			("ASIL", "Aşılayıcı (FeSi bazlı)", "sarj", "asilayici", "gri,sfero", 100.0m, 88.00m, 150m, "si=70;fe=28"),
			("MGS", "Magnezyum külçe", "sarj", "saf_metal", "aluminyum", 100.0m, 210.00m, 30m, "mg=99.8"),
			("ALTI", "AlTi5B1 tane inceltici", "sarj", "ferroalyaj", "aluminyum", 100.0m, 260.00m, 20m, "ti=5;al=94"),
			("KUM", "Silis kumu AFS 55", "sarf", "kum", "", 100.0m, 1.20m, 20000m, ""),
			("BENT", "Bentonit", "sarf", "bentonit", "", 100.0m, 4.80m, 3000m, ""),
			("RECINE", "Furan reçine ve sertleştirici", "sarf", "recine", "", 100.0m, 68.00m, 600m, ""),
			("REF", "Fırın astar refrakteri", "sarf", "refrakter", "", 100.0m, 42.00m, 2500m, ""),
			("FLT", "Seramik filtre ve besleyici gömleği", "sarf", "filtre_gomlek", "", 100.0m, 35.00m, 200m, ""),
		})
		{
			// An empty metal group (the consumables) is stored as null. The average cost and the
			// last purchase price start from the same figure.
			var kayit = new Kayit {
				["kod"] = kod, ["ad"] = ad, ["sinif"] = sinif, ["tip"] = tip,
				["metal_grubu"] = metalGrubu.Length == 0 ? null : metalGrubu, ["birim"] = "kg",
				["metal_verimi_yuzde"] = verim, ["ortalama_maliyet_kg"] = fiyat, ["son_alis_fiyati_kg"] = fiyat,
				["kritik_stok_kg"] = kritik, ["aktif"] = 1,
			};
			// Splits the composition text "element=percent;..." into one field per element. For
			// example, "c=4.2;si=0.9" sets kayit["c"] = 4.2 and kayit["si"] = 0.9.
			// RemoveEmptyEntries makes an empty string add no fields.
			foreach (var oz in bilesim.Split(';', StringSplitOptions.RemoveEmptyEntries))
			{
				// Expects exactly one '=' per entry; an entry without one makes p[1] throw
				// IndexOutOfRangeException.
				var p = oz.Split('=');
				// Parsed with the invariant culture, so the dot in "0.08" is read as the decimal
				// separator.
				kayit[p[0]] = decimal.Parse(p[1], Inv);
			}
			// Registers the id under the material code for Alasimlar, DevirStoklari, HurdaAlimlari
			// and the rest.
			v.Malzeme[kod] = app.Kaydet("malzeme", kayit);
		}

		// atıklar
		foreach (var (kod, ad, tip, atikKodu, tehlikeli, limit) in new[] {
			("CURUF", "Ergitme cürufu", "atik_curuf", "10 09 03", false, 180L),
			("DKUM", "Kullanılmış döküm kumu", "atik_dokum_kumu", "10 09 08", false, 365L),
			("TOZ", "Filtre tozu (toz toplama)", "atik_toz", "10 09 09*", true, 180L),
		})
			v.Malzeme[kod] = app.Kaydet("malzeme", new Kayit {
				["kod"] = kod, ["ad"] = ad, ["sinif"] = "atik", ["tip"] = tip, ["atik_kodu"] = atikKodu,
				["tehlikeli_atik"] = tehlikeli ? 1 : 0, ["depolama_limit_gun"] = limit, ["aktif"] = 1,
			});
	}

	/// <summary>
	/// Saves the customer, supplier, scrap seller, carrier and waste firm accounts through a local
	/// helper, keying each id by a short name.
	/// </summary>
	private static void Cariler(Uygulama app, Veri v)
	{
		// Local helper for one account. d bundles the district, country and contract-casting loss
		// share. kisiTuru "bireysel" switches to a personal id number and drops the tax office,
		// e-invoice flag, contact person and email.
		void Cari(string anahtar, string unvan, string caritipi, string kisiTuru, string kdv, string sertifika,
			string il, (string Ilce, string Ulke, decimal Fire) d)
		{
			var bires = kisiTuru == "bireysel";
			// The tax office is null for individuals, "Selçuk" when the province is Konya, and
			// otherwise the province name. The payment term is a random 30, 45 or 60 days for any
			// type containing "musteri" and 0 otherwise. sertifika_istiyor is 1 only for
			// en10204_3_1.
			var k = new Kayit {
				["unvan"] = unvan, ["cari_turu"] = caritipi, ["kisi_turu"] = kisiTuru,
				["vkn_tckn"] = bires ? Demo.Tckn() : Demo.Vkn(), ["vergi_dairesi"] = bires ? null : il == "Konya" ? "Selçuk" : il,
				["efatura_mukellefi"] = bires ? 0 : 1, ["kdv_uygulamasi"] = kdv,
				["yetkili"] = bires ? null : Demo.AdSoyad(), ["telefon"] = Demo.Telefon(), ["il"] = il, ["ilce"] = d.Ilce, ["ulke"] = d.Ulke,
				["adres"] = Demo.Adres(il), ["odeme_vadesi_gun"] = caritipi.Contains("musteri") ? Demo.Sec(30L, 45L, 60L) : 0L,
				["sertifika_istiyor"] = sertifika == "en10204_3_1" ? 1 : 0, ["varsayilan_sertifika"] = sertifika,
				["fason_fire_payi_yuzde"] = d.Fire, ["aktif"] = 1,
			};
			// Non-individuals get a purchasing email whose domain is built from the key with the
			// underscores removed.
			if (!bires) k["eposta"] = "satinalma@" + anahtar.Replace("_", "") + ".com.tr";
			// caritipi may list several comma-separated types, and Contains tests substrings, so
			// "atik_firmasi" matches here and "fason_musteri" would also match "musteri".
			if (caritipi.Contains("atik"))
				k["atik_lisans_no"] = "GKT-42-0187";
			// An IBAN goes only to customer or supplier types. "tedarikci,hurda_saticisi" gets
			// one, but a plain "hurda_saticisi" does not.
			if (caritipi.Contains("musteri") || caritipi.Contains("tedarikci"))
				k["iban"] = Demo.Iban();
			// Saved with SessizSecenek, and the returned id is stored under the helper's key.
			v.Cari[anahtar] = app.Kaydet("cari", k, null, null, KaydetSecenek.SessizSecenek);
		}

		Cari("konya_tarim", "Konya Tarım Makinaları A.Ş.", "musteri", "tuzel", "normal", "en10204_2_2", "Konya", ("Karatay", "TR", 0m));
		Cari("anadolu_pompa", "Anadolu Pompa ve Vana San. Ltd. Şti.", "musteri", "tuzel", "normal", "en10204_3_1", "Konya", ("Selçuklu", "TR", 0m));
		Cari("selcuk_fren", "Selçuk Fren Sistemleri A.Ş.", "musteri", "tuzel", "normal", "en10204_2_2", "Konya", ("Meram", "TR", 0m));
		// The only account with two types and a nonzero contract-casting loss share (3 %); its
		// scrap later enters stock as customer-owned material.
		Cari("ege_armatur", "Ege Armatür Pirinç San. Ltd. Şti.", "musteri,fason_musteri", "tuzel", "normal", "yok", "İzmir", ("Çiğli", "TR", 3m));
		Cari("mevlana_oto", "Mevlana Otomotiv Yan Sanayi A.Ş.", "musteri", "tuzel", "normal", "en10204_3_1", "Konya", ("Selçuklu", "TR", 0m));
		Cari("kayseri_komp", "Kayseri Kompresör Sanayi Ltd. Şti.", "musteri", "tuzel", "normal", "en10204_2_2", "Kayseri", ("Melikgazi", "TR", 0m));
		Cari("eregli_pik", "Ereğli Pik Demir Ticaret A.Ş.", "tedarikci", "tuzel", "normal", "yok", "Zonguldak", ("Karadeniz Ereğli", "TR", 0m));
		Cari("alfer", "Alfer Ferroalyaj ve Metal Ltd. Şti.", "tedarikci", "tuzel", "normal", "yok", "Kocaeli", ("Gebze", "TR", 0m));
		Cari("bursa_metal", "Bursa Metal Geri Dönüşüm A.Ş.", "tedarikci,hurda_saticisi", "tuzel", "tevkifatli", "yok", "Bursa", ("Nilüfer", "TR", 0m));
		Cari("karatay_hurda", "Karatay Hurdacılık Ltd. Şti.", "hurda_saticisi", "tuzel", "istisna_17_4g", "yok", "Konya", ("Karatay", "TR", 0m));
		// Individual sellers: the helper gives them a personal id number, no tax office and
		// e-invoice 0. HurdaAlimlari also leaves their document number empty.
		Cari("mehmet_toplar", "Mehmet Toplar", "hurda_saticisi", "bireysel", "gider_pusulasi", "yok", "Konya", ("Meram", "TR", 0m));
		Cari("yusuf_kara", "Yusuf Kara", "hurda_saticisi", "bireysel", "gider_pusulasi", "yok", "Konya", ("Selçuklu", "TR", 0m));
		Cari("meram_nakliyat", "Meram Nakliyat ve Lojistik", "nakliyeci", "sahis_firmasi", "normal", "yok", "Konya", ("Meram", "TR", 0m));
		Cari("cevre_geri", "Çevre Geri Kazanım Lisanslı Atık A.Ş.", "atik_firmasi", "tuzel", "normal", "yok", "Konya", ("Karatay", "TR", 0m));
	}

	/// <summary>
	/// Saves six alloys with their limits. The local SablonKalemleri turns the rows of a
	/// Pb.AlasimSablonlari template into alasim_kalem rows and fills ilave_malzeme_id only for
	/// elements present in the element-to-material map. An unknown template key throws.
	/// </summary>
	private static void Alasimlar(Uygulama app, Veri v)
	{
		// element kalemleri şablondan; ilave malzemeler element → malzeme kodu eşlemesiyle bağlanır
		List<Kayit> SablonKalemleri(string sablon, Dictionary<string, string> ilave) =>
			Pb.AlasimSablonlari[sablon].Select(s => new Kayit {
				["element"] = s.element, ["min_yuzde"] = s.min, ["hedef_yuzde"] = s.hedef, ["max_yuzde"] = s.max,
				["verim_yuzde"] = s.verim, ["kalan_mi"] = s.kalan ? 1 : 0,
				["ilave_malzeme_id"] = ilave.TryGetValue(s.element, out var kod) ? v.Malzeme[kod] : null,
			}).ToList();

		// The fourth Kaydet argument is the line-item list and the null id creates a new record.
		// Carbon, silicon and manganese are linked to KARB, FESI75 and FEMN75.
		v.Alasim["GJL250"] = app.Kaydet("alasim", new Kayit {
			["kod"] = "EN-GJL-250", ["ad"] = "Lamel grafitli dökme demir", ["metal_grubu"] = "gri", ["standart"] = "EN 1561",
			["cekme_min_mpa"] = 250, ["sertlik_min_hb"] = 180, ["sertlik_max_hb"] = 240,
			["ce_min"] = 3.85m, ["ce_max"] = 4.15m, ["dokum_sicakligi_min"] = 1380, ["dokum_sicakligi_max"] = 1420,
			["pota_kaybi_yuzde"] = 3, ["donus_malzeme_id"] = v.Malzeme["DON-GJL"], ["seyreltici_malzeme_id"] = v.Malzeme["CHUR"],
			["aktif"] = 1,
		}, null, SablonKalemleri("gri_250", new() { ["c"] = "KARB", ["si"] = "FESI75", ["mn"] = "FEMN75" }));

		// Same pattern as GJL250, plus magnesium linked to the FESIMG nodulariser and tighter CE
		// limits.
		v.Alasim["GJS400"] = app.Kaydet("alasim", new Kayit {
			["kod"] = "EN-GJS-400-15", ["ad"] = "Küresel grafitli dökme demir (sfero)", ["metal_grubu"] = "sfero", ["standart"] = "EN 1563",
			["cekme_min_mpa"] = 400, ["akma_min_mpa"] = 250, ["uzama_min_yuzde"] = 15, ["sertlik_min_hb"] = 130, ["sertlik_max_hb"] = 180,
			["ce_min"] = 4.30m, ["ce_max"] = 4.65m, ["dokum_sicakligi_min"] = 1360, ["dokum_sicakligi_max"] = 1400,
			["pota_kaybi_yuzde"] = 4, ["donus_malzeme_id"] = v.Malzeme["DON-GJS"], ["seyreltici_malzeme_id"] = v.Malzeme["CHUR"],
			["aktif"] = 1,
		}, null, SablonKalemleri("sfero_400", new() { ["c"] = "KARB", ["si"] = "FESI75", ["mn"] = "FEMN75", ["mg"] = "FESIMG" }));

		// GS-C25: karbon çeliği döküm (EN 10213 GP240GH)
		v.Alasim["GSC25"] = app.Kaydet("alasim", new Kayit {
			["kod"] = "GS-C25", ["ad"] = "Karbon çeliği döküm (GP240GH)", ["metal_grubu"] = "celik", ["standart"] = "EN 10213",
			["cekme_min_mpa"] = 420, ["akma_min_mpa"] = 240, ["uzama_min_yuzde"] = 22, ["sertlik_min_hb"] = 120, ["sertlik_max_hb"] = 170,
			["dokum_sicakligi_min"] = 1560, ["dokum_sicakligi_max"] = 1600,
			["pota_kaybi_yuzde"] = 5, ["donus_malzeme_id"] = v.Malzeme["DON-CEL"], ["seyreltici_malzeme_id"] = v.Malzeme["CHUR"],
			["aktif"] = 1,
		}, null, SablonKalemleri("celik_gsc25", new() { ["c"] = "KARB", ["si"] = "FESI75", ["mn"] = "FEMN75" }));

		// The diluting material is ALSAF instead of CHUR, and only magnesium and titanium get
		// addition materials, so silicon has no linked addition.
		v.Alasim["ALSI7"] = app.Kaydet("alasim", new Kayit {
			["kod"] = "EN AC-42100", ["ad"] = "AlSi7Mg0,3 alüminyum döküm (T6)", ["metal_grubu"] = "aluminyum", ["standart"] = "EN 1706",
			["cekme_min_mpa"] = 230, ["akma_min_mpa"] = 190, ["uzama_min_yuzde"] = 2, ["sertlik_min_hb"] = 75,
			["dokum_sicakligi_min"] = 700, ["dokum_sicakligi_max"] = 740, ["pota_kaybi_yuzde"] = 2,
			["donus_malzeme_id"] = v.Malzeme["DON-AL"], ["seyreltici_malzeme_id"] = v.Malzeme["ALSAF"],
			["aktif"] = 1,
		}, null, SablonKalemleri("alsi7mg", new() { ["mg"] = "MGS", ["ti"] = "ALTI" }));

		// Zinc ingot is the diluting material; copper and lead are linked to CU and PBK.
		v.Alasim["CUZN39"] = app.Kaydet("alasim", new Kayit {
			["kod"] = "CuZn39Pb3", ["ad"] = "Kurşunlu pirinç (CC754S)", ["metal_grubu"] = "pirinc", ["standart"] = "EN 1982",
			["cekme_min_mpa"] = 280, ["uzama_min_yuzde"] = 10, ["sertlik_min_hb"] = 70,
			["dokum_sicakligi_min"] = 980, ["dokum_sicakligi_max"] = 1030, ["pota_kaybi_yuzde"] = 2,
			["donus_malzeme_id"] = v.Malzeme["DON-CUZN"], ["seyreltici_malzeme_id"] = v.Malzeme["ZN"],
			["aktif"] = 1,
		}, null, SablonKalemleri("cuzn39pb3", new() { ["cu"] = "CU", ["pb"] = "PBK" }));

		// CuSn10: kalemler 'sablon' alanından oluşur; kalay kalemine ilave malzeme sonradan bağlanır
		v.Alasim["CUSN10"] = app.Kaydet("alasim", new Kayit {
			["kod"] = "CuSn10", ["ad"] = "Kalay bronzu (CC480K)", ["metal_grubu"] = "bronz", ["standart"] = "EN 1982",
			["sablon"] = "cusn10",
			["cekme_min_mpa"] = 250, ["uzama_min_yuzde"] = 5, ["sertlik_min_hb"] = 70,
			["dokum_sicakligi_min"] = 1120, ["dokum_sicakligi_max"] = 1180, ["pota_kaybi_yuzde"] = 2,
			["donus_malzeme_id"] = v.Malzeme["DON-CUSN"], ["seyreltici_malzeme_id"] = v.Malzeme["CU"],
			["aktif"] = 1,
		});
		// Depends on Kalemler returning the item rows that the previous save built from the
		// template. If no "sn" row comes back, the tin link is skipped without error.
		var cusn = app.Kalemler("alasim", v.Alasim["CUSN10"])
			.FirstOrDefault(k => k.Metin("element") == "sn");
		// Writes straight to the alasim_kalem table by row id through Db.Guncelle rather than
		// through Kaydet.
		if (cusn is not null)
			app.Db.Guncelle("alasim_kalem", new Kayit { ["ilave_malzeme_id"] = v.Malzeme["SN"] }, cusn.Id);
	}

	// =======================================================================
	// parçalar
	// =======================================================================
	private static void Parcalar(Uygulama app, Veri v)
	{
		// parça no, ad, cari, alaşım, net kg, göz, kalıp döküm kg, kalıplama, hedef fire %, fiyat tipi, kg/birim fiyat,
		// endeks, baz kg fiyat, baz endeks, metal payı, döviz, model no, model türü, sahiplik, raf, kalıp ömrü,
		// devir kalıp, model durumu, sertifika, ısıl işlem
		foreach (var (pno, pad, cari, alasim, net, goz, dokumAgirlik, kaliplama, hedefFire, fiyatTipi, fiyat, endeks, bazKg, bazEndeks,
			metalPayi, doviz, modelNo, modelTuru, modelSahiplik, raf, kalipOmru, devirKalip, modelDurum, sertifika, isilIslem) in new[] {
			("P-1001", "Traktör arka aks göbeği", "konya_tarim", "GJS400", 18.5m, 1L, 26.0m, "yas_kum_makine", 4m, "kg_sabit", 92.00m, "yok", 0m, 0m, 0m, "TRY", "M-1001", "makine_plakasi", "musteri_mali", "A-01-1", 30000L, 18450L, "kullanima_hazir", "en10204_2_2", "yok"),
			("P-1002", "Pulluk ayak bağlantı parçası", "konya_tarim", "GJL250", 6.2m, 4L, 33.0m, "yas_kum_makine", 5m, "kg_sabit", 64.00m, "yok", 0m, 0m, 0m, "TRY", "M-1002", "makine_plakasi", "musteri_mali", "A-02-3", 25000L, 22400L, "kullanima_hazir", "yok", "yok"),
			("P-2001", "Pompa gövdesi DN80", "anadolu_pompa", "GJL250", 24.0m, 1L, 34.0m, "furan", 6m, "kg_endeksli", 70.40m, "HURDA_HMS", 68.00m, 365m, 1.10m, "TRY", "M-2001", "el_kalip_modeli", "musteri_mali", "B-01-2", 6000L, 1850L, "kullanima_hazir", "en10204_3_1", "yok"),
			("P-2002", "Vana kapağı DN100", "anadolu_pompa", "GJS400", 9.8m, 2L, 27.0m, "furan", 5m, "kg_endeksli", 84.00m, "HURDA_HMS", 84.00m, 365m, 1.08m, "TRY", "M-2002", "el_kalip_modeli", "musteri_mali", "B-02-1", 5000L, 3120L, "tamir_gerekli", "en10204_3_1", "yok"),
			("P-3001", "Fren kampanası Ø410", "selcuk_fren", "GJL250", 31.0m, 1L, 41.0m, "yas_kum_makine", 4m, "kg_sabit", 58.50m, "yok", 0m, 0m, 0m, "TRY", "M-3001", "makine_plakasi", "musteri_mali", "C-01-1", 40000L, 9600L, "kullanima_hazir", "en10204_2_2", "yok"),
			("P-3002", "Fren diski Ø330", "selcuk_fren", "GJL250", 11.4m, 2L, 30.0m, "yas_kum_makine", 4m, "kg_sabit", 60.00m, "yok", 0m, 0m, 0m, "TRY", "M-3002", "makine_plakasi", "musteri_mali", "C-01-4", 40000L, 12000L, "kullanima_hazir", "en10204_2_2", "yok"),
			("P-4001", "Vana gövdesi 1/2\" pirinç", "ege_armatur", "CUZN39", 0.42m, 12L, 7.1m, "kokil", 5m, "kg_endeksli", 318.00m, "LME_CU", 315.00m, 9650m, 0.58m, "TRY", "K-4001", "kokil_kalip", "firma_mali", "D-02-1", 60000L, 31500L, "kullanima_hazir", "yok", "yok"),
			("P-4002", "Rakor gövdesi 3/4\" pirinç", "ege_armatur", "CUZN39", 0.31m, 16L, 6.4m, "kokil", 5m, "kg_endeksli", 322.00m, "LME_CU", 319.00m, 9650m, 0.58m, "TRY", "K-4002", "kokil_kalip", "firma_mali", "D-02-2", 60000L, 8800L, "kullanima_hazir", "yok", "yok"),
			("P-5001", "Motor braketi AlSi7Mg", "mevlana_oto", "ALSI7", 2.35m, 4L, 13.2m, "kokil", 5m, "kg_endeksli", 6.25m, "LME_AL", 6.10m, 2450m, 1.12m, "EUR", "K-5001", "kokil_kalip", "musteri_mali", "E-01-1", 50000L, 12400L, "kullanima_hazir", "en10204_3_1", "t6"),
			("P-5002", "Şanzıman kapağı AlSi7Mg", "mevlana_oto", "ALSI7", 4.8m, 2L, 13.9m, "kokil", 6m, "adet_sabit", 1180.00m, "yok", 0m, 0m, 0m, "TRY", "K-5002", "kokil_kalip", "musteri_mali", "E-01-3", 50000L, 4100L, "kullanima_hazir", "en10204_3_1", "t6"),
			("P-6001", "Kompresör silindir gömleği", "kayseri_komp", "GSC25", 14.2m, 1L, 23.5m, "furan", 7m, "kg_sabit", 118.00m, "yok", 0m, 0m, 0m, "TRY", "M-6001", "el_kalip_modeli", "musteri_mali", "F-01-1", 3000L, 640L, "kullanima_hazir", "en10204_2_2", "normalizasyon"),
			("P-7001", "Burç CuSn10", "kayseri_komp", "CUSN10", 1.25m, 6L, 11.0m, "yas_kum_el", 5m, "kg_sabit", 520.00m, "yok", 0m, 0m, 0m, "TRY", "M-7001", "el_kalip_modeli", "musteri_mali", "F-02-2", 8000L, 2100L, "kullanima_hazir", "yok", "yok"),
			("P-9001", "Eski tip kasnak Ø250", "konya_tarim", "GJL250", 8.6m, 2L, 24.0m, "yas_kum_el", 5m, "kg_sabit", 55.00m, "yok", 0m, 0m, 0m, "TRY", "M-9001", "el_kalip_modeli", "musteri_mali", "G-04-2", 15000L, 6200L, "kullanima_hazir", "yok", "yok"),
			("P-9002", "Pompa çarkı (proje iptal)", "anadolu_pompa", "GJL250", 3.9m, 2L, 11.0m, "furan", 6m, "kg_sabit", 75.00m, "yok", 0m, 0m, 0m, "TRY", "M-9002", "el_kalip_modeli", "musteri_mali", "G-04-5", 5000L, 900L, "kullanima_hazir", "en10204_3_1", "yok"),
		})
		{
			// Derives several fields from the tuple. The drawing number is "MR-" plus the part
			// number without "P-" plus two random digits ("P-1001" → "MR-1001-57"). Kokil parts
			// get 1 core per mould, others 0–2. The adet_sabit part (P-5002) keeps its price in
			// birim_fiyat with kg_fiyat null. Zero base values become null. baz_kur is set only
			// for TRY-priced kg_endeksli parts, so EUR-priced P-5001 gets null. The customs code
			// and model material follow the alloy and the model type.
			v.Parca[pno] = app.Kaydet("parca", new Kayit {
				["parca_no"] = pno, ["musteri_resim_no"] = "MR-" + pno[2..] + "-" + Demo.Sayi(10, 99), ["ad"] = pad,
				["cari_id"] = v.Cari[cari], ["alasim_id"] = v.Alasim[alasim], ["net_agirlik_kg"] = net,
				["goz_sayisi"] = goz, ["kalip_dokum_agirligi_kg"] = dokumAgirlik, ["maca_adedi_kalip"] = kaliplama == "kokil" ? 1L : Demo.Sayi(0, 2),
				["kaliplama_tipi"] = kaliplama, ["hedef_fire_yuzde"] = hedefFire,
				["isil_islem"] = isilIslem, ["sertifika_tipi"] = sertifika, ["fiyat_tipi"] = fiyatTipi, ["doviz"] = doviz,
				["kg_fiyat"] = fiyatTipi == "adet_sabit" ? null : fiyat, ["birim_fiyat"] = fiyatTipi == "adet_sabit" ? fiyat : null,
				["endeks"] = endeks,
				["baz_kg_fiyat"] = bazKg == 0m ? null : bazKg,
				["baz_endeks"] = bazEndeks == 0m ? null : bazEndeks,
				["baz_kur"] = fiyatTipi == "kg_endeksli" && doviz == "TRY" ? 41.20m : null,
				["metal_payi"] = metalPayi == 0m ? null : metalPayi,
				["endeks_donemi"] = "onceki_ay_ort",
				["son_fiyat_guncelleme"] = fiyatTipi == "kg_endeksli" ? Gun(-50) : null,
				["gtip"] = (alasim is "CUZN39" or "CUSN10") ? "7419.80" : alasim == "ALSI7" ? "7616.99" : "7325.10",
				["model_no"] = modelNo, ["model_turu"] = modelTuru, ["model_sahiplik"] = modelSahiplik,
				["model_malzemesi"] = modelTuru == "kokil_kalip" ? "celik" : modelTuru == "makine_plakasi" ? "aluminyum" : "ahsap",
				["maca_sandigi_sayisi"] = Demo.Sayi(0, 2), ["raf_konumu"] = raf, ["model_durum"] = modelDurum,
				["model_giris_tarihi"] = Gun(-(int)Demo.Sayi(400, 1500)), ["kalip_omru"] = kalipOmru, ["devir_kalip"] = devirKalip,
				["boya"] = (alasim is "GJL250" or "GJS400") ? 1 : 0,
				["aktif"] = 1,
			});
		}

		// modellerin teslim alma kayıtları
		foreach (var (par, gun) in new (string Par, int Gun)[] {
			("P-1001", -900), ("P-2001", -420), ("P-3001", -1100), ("P-6001", -300), ("P-9001", -1500), ("P-9002", -700),
		})
			app.Kaydet("model_hareket", new Kayit {
				["tarih"] = Gun(gun), ["tur"] = "teslim_alma", ["parca_id"] = v.Parca[par],
				["teslim_eden"] = Demo.AdSoyad(), ["teslim_alan"] = "Murat Demirci",
				["parca_sayisi"] = Demo.Sayi(1, 4), ["durum_aciklamasi"] = "Model ve maça sandığı eksiksiz teslim alındı.",
			});
		// P-3002 modeli tamire gönderildi ve döndü; P-9002 modeli müşteriye iade edildi
		app.Kaydet("model_hareket", new Kayit { ["tarih"] = Gun(-60), ["tur"] = "tamire_gonderim",
			["parca_id"] = v.Parca["P-3002"], ["teslim_eden"] = "Murat Demirci", ["teslim_alan"] = "Konya Modelhane",
			["durum_aciklamasi"] = "Yolluk girişinde aşınma, plaka eğilmesi." });
		// Return from repair puts the model back on the part's own shelf C-01-4. P-3002 has no
		// delivery record of its own in the list above.
		app.Kaydet("model_hareket", new Kayit { ["tarih"] = Gun(-48), ["tur"] = "tamirden_donus",
			["parca_id"] = v.Parca["P-3002"], ["teslim_eden"] = "Konya Modelhane", ["teslim_alan"] = "Murat Demirci", ["raf_konumu"] = "C-01-4" });
		// Return of the cancelled project's model to the customer, with disposal consent and a
		// piece count of 2.
		app.Kaydet("model_hareket", new Kayit { ["tarih"] = Gun(-12), ["tur"] = "musteriye_iade",
			["parca_id"] = v.Parca["P-9002"], ["teslim_eden"] = "Murat Demirci", ["teslim_alan"] = "Serkan Öztürk (Anadolu Pompa)",
			["imha_onayi"] = 1, ["parca_sayisi"] = 2, ["durum_aciklamasi"] = "Proje iptali nedeniyle müşterinin yazılı talebiyle iade edildi." });
		// P-9001: son kullanım 820 gün önce; model sorma tarihi bundan 730 gün sonra
		app.Db.Guncelle("parca", new Kayit { ["son_kullanim_tarihi"] = Gun(-820), ["model_sor_tarihi"] = Tr.TarihEkle(Gun(-820), 730, "day") }, v.Parca["P-9001"]);
	}

	// =======================================================================
	// endeks + devir
	// =======================================================================
	private static void Endeksler(Uygulama app)
	{
		// (kod, baz, günlük eğim, oynaklık, ondalık)
		var seri = new[] {
			("LME_AL", 2440.0m, 3.2m, 28m, 0), ("LME_CU", 9580.0m, 9.5m, 85m, 0), ("LME_ZN", 2760.0m, 1.5m, 30m, 0),
			("LME_SN", 32800.0m, 20m, 300m, 0), ("LME_PB", 1985.0m, 0.8m, 15m, 0), ("HURDA_HMS", 362.0m, 0.35m, 4.0m, 0),
			("PIK_DEMIR", 432.0m, 0.25m, 3.0m, 0), ("USD_TRY", 41.18m, 0.0105m, 0.0300m, 4), ("EUR_TRY", 47.85m, 0.0110m, 0.0600m, 4),
		};
		// son 120 gün, haftalık seri
		for (var gun = -119; gun <= 0; gun += 7)
		{
			// Week index 0–17 across the 18 weekly points from day -119 to day 0. The daily slope
			// times 7 days gives the weekly drift. For example, LME_CU in week 17 is 9580 + 9.5 ×
			// 119 = 10710.5 plus noise within ±85, then rounded to whole units.
			var hafta = (gun + 119) / 7;
			// ondalik is the number of decimals kept: 0 for metals and scrap, 4 for exchange
			// rates.
			foreach (var (kod, baz, egim, vol, ondalik) in seri)
			{
				// The noise is drawn with the same number of decimals, and midpoints round away
				// from zero.
				var deger = decimal.Round(baz + egim * hafta * 7m + Demo.Ondalik(-vol, vol, ondalik), ondalik, MidpointRounding.AwayFromZero);
				// Codes ending in "TRY" are tagged as source "tcmb" and the others as "csv"; saved
				// with SessizSecenek.
				app.Kaydet("endeks_deger", new Kayit {
					["endeks"] = kod, ["tarih"] = Gun(gun), ["deger"] = deger, ["kaynak"] = kod.EndsWith("TRY") ? "tcmb" : "csv",
				}, null, null, KaydetSecenek.SessizSecenek);
			}
		}
		// elektrik tarifesi: son 4 ayın ay başı değerleri
		var bas = new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1);
		// Four monthly points, from three months back up to the current month, each dated on the
		// first day of its month.
		for (var ay = -3; ay <= 0; ay++)
		{
			// Derived from bas, the first day of the current month, so each point falls on a month
			// start.
			var tarih = bas.AddMonths(ay).ToString("yyyy-MM-dd", Inv);
			// Factor 1.000, 1.015, 1.030, 1.045 for the oldest to the current month. For example,
			// the current daytime tariff is 3.05 × 1.045 = 3.18725, and decimal.Round without a
			// mode rounds the midpoint to even, giving 3.1872.
			var kat = 1.0m + (ay + 3) * 0.015m;
			// Three tariff bands share one factor per month; only the daytime band carries a
			// description.
			app.Kaydet("endeks_deger", new Kayit { ["endeks"] = "ELEKTRIK_GUNDUZ", ["tarih"] = tarih,
				["deger"] = decimal.Round(3.05m * kat, 4), ["kaynak"] = "elle", ["aciklama"] = "Sanayi OG üç zamanlı tarife" }, null, null, KaydetSecenek.SessizSecenek);
			// Peak band, scaled by the same monthly factor.
			app.Kaydet("endeks_deger", new Kayit { ["endeks"] = "ELEKTRIK_PUANT", ["tarih"] = tarih,
				["deger"] = decimal.Round(4.68m * kat, 4), ["kaynak"] = "elle" }, null, null, KaydetSecenek.SessizSecenek);
			// Night band, scaled the same way.
			app.Kaydet("endeks_deger", new Kayit { ["endeks"] = "ELEKTRIK_GECE", ["tarih"] = tarih,
				["deger"] = decimal.Round(1.92m * kat, 4), ["kaynak"] = "elle" }, null, null, KaydetSecenek.SessizSecenek);
		}
	}

	/// <summary>
	/// Writes the opening stock as "giris_devir" movements valued at each material's average cost,
	/// then the waste and customer-owned entries with zero cost.
	/// </summary>
	private static void DevirStoklari(Uygulama app, Veri v)
	{
		// açılış stoğu: devir hareketiyle
		foreach (var (kod, kg) in new Dictionary<string, decimal>(StringComparer.Ordinal) {
			["PIK"] = 26000m, ["CHUR"] = 38000m, ["DHUR"] = 12000m, ["DON-GJL"] = 9000m, ["DON-GJS"] = 8000m,
			["DON-CEL"] = 3000m, ["DON-AL"] = 900m, ["DON-CUZN"] = 700m, ["DON-CUSN"] = 300m, ["PIRHUR"] = 900m,
			["ALI"] = 4200m, ["ALSAF"] = 600m, ["CU"] = 1200m, ["ZN"] = 400m, ["SN"] = 120m, ["PBK"] = 80m,
			["FESI75"] = 1800m, ["FEMN75"] = 700m, ["KARB"] = 1400m, ["FESIMG"] = 900m, ["ASIL"] = 400m, ["MGS"] = 60m, ["ALTI"] = 45m,
			["KUM"] = 48000m, ["BENT"] = 5200m, ["RECINE"] = 450m, ["REF"] = 3100m, ["FLT"] = 380m,
		})
		{
			// Reads the material back to get ortalama_maliyet_kg. The ! assumes the id just stored
			// in v.Malzeme resolves.
			var malz = app.Bul("malzeme", v.Malzeme[kod])!;
			// Every opening movement is dated 45 days back and carries the material's average cost
			// as its unit cost.
			app.Kaydet("stok_hareket", new Kayit {
				["tarih"] = Gun(-45), ["malzeme_id"] = malz.Id, ["hareket_turu"] = "giris_devir", ["miktar_kg"] = kg,
				["birim_maliyet"] = malz["ortalama_maliyet_kg"], ["aciklama"] = "Açılış devri (sayım)",
			}, null, null, KaydetSecenek.SessizSecenek);
		}
		// Kept outside the dictionary because waste materials have no average cost set in
		// Malzemeler, so the cost is given explicitly as 0.
		app.Kaydet("stok_hareket", new Kayit { ["tarih"] = Gun(-45), ["malzeme_id"] = v.Malzeme["DKUM"],
			["hareket_turu"] = "giris_devir", ["miktar_kg"] = 14000m, ["birim_maliyet"] = 0m, ["aciklama"] = "Açılış devri" }, null, null, KaydetSecenek.SessizSecenek);
		// The first of two filter dust entries, 160 days back, adding to the waste stock that the
		// storage day limit on TOZ applies to.
		app.Kaydet("stok_hareket", new Kayit { ["tarih"] = Gun(-160), ["malzeme_id"] = v.Malzeme["TOZ"],
			["hareket_turu"] = "giris_atik", ["miktar_kg"] = 1850m, ["birim_maliyet"] = 0m, ["aciklama"] = "Toz toplama filtresi boşaltma" }, null, null, KaydetSecenek.SessizSecenek);
		// Second dust entry 30 days back; together the two entries give 2470 kg of TOZ.
		app.Kaydet("stok_hareket", new Kayit { ["tarih"] = Gun(-30), ["malzeme_id"] = v.Malzeme["TOZ"],
			["hareket_turu"] = "giris_atik", ["miktar_kg"] = 620m, ["birim_maliyet"] = 0m, ["aciklama"] = "Toz toplama filtresi boşaltma" }, null, null, KaydetSecenek.SessizSecenek);
		// Customer-owned scrap enters as "giris_fason" with sahip_cari_id set and zero cost, so it
		// is kept apart from the firm's own PIRHUR at its average cost.
		app.Kaydet("stok_hareket", new Kayit { ["tarih"] = Gun(-20), ["malzeme_id"] = v.Malzeme["PIRHUR"],
			["hareket_turu"] = "giris_fason", ["miktar_kg"] = 1450m, ["birim_maliyet"] = 0m, ["sahip_cari_id"] = v.Cari["ege_armatur"],
			["arac_plaka"] = "35 EGA 318", ["aciklama"] = "Fason döküm için müşteri pirinç talaşı" }, null, null, KaydetSecenek.SessizSecenek);
	}

	// =======================================================================
	// hurda alımları (fiş + kalemler)
	// =======================================================================
	private static void HurdaAlimlari(Uygulama app, Veri v)
	{
		(int gun, string satici, (string Kod, decimal Kg, decimal Kes, decimal Fiyat)[] Kalem, string odeme, string durum)[] alim = [
			(-38, "karatay_hurda", [("CHUR", 8420m, 2m, 14.10m), ("DHUR", 3180m, 3m, 13.60m)], "banka", "onaylandi"),
			(-33, "bursa_metal", [("CHUR", 12650m, 1.5m, 14.35m)], "banka", "onaylandi"),
			(-29, "mehmet_toplar", [("CHUR", 1180m, 4m, 13.40m), ("PIRHUR", 86m, 2m, 212.00m)], "nakit", "onaylandi"),
			(-24, "karatay_hurda", [("CHUR", 9900m, 2m, 14.20m)], "banka", "onaylandi"),
			(-19, "yusuf_kara", [("DHUR", 940m, 5m, 12.90m)], "nakit", "onaylandi"),
			(-15, "bursa_metal", [("CHUR", 14120m, 1.5m, 14.45m), ("DHUR", 2210m, 2.5m, 13.70m)], "banka", "onaylandi"),
			(-9, "karatay_hurda", [("CHUR", 7740m, 2m, 14.30m)], "cek", "onaylandi"),
			(-5, "mehmet_toplar", [("PIRHUR", 214m, 3m, 214.00m)], "nakit", "onaylandi"),
			(-2, "bursa_metal", [("CHUR", 11380m, 1.5m, 14.50m)], "banka", "taslak"),
			(-1, "yusuf_kara", [("CHUR", 2350m, 4m, 13.50m)], "nakit", "taslak"),
		];
		// Ten purchases, each saved as a hurda_alim slip with its line items; the last two stay
		// "taslak".
		foreach (var (gun, satici, kalem, odeme, durum) in alim)
		{
			// Sum of the weighed kg over the slip's lines, before any deduction.
			var toplam = kalem.Sum(k => k.Kg);
			// Random tare between 9800 and 14200 kg.
			var dara = Demo.Sayi(9800, 14200);
			// Net weight is the weighed total ±0.2 %, rounded to whole kg. For example, 11600 kg
			// gives a net between 11576.8 and 11623.2 before rounding, so the scale gross (tare +
			// net) differs slightly from the line sum.
			var net = toplam + Demo.Ondalik(-0.002m * toplam, 0.002m * toplam, 0);
			// Weighing happens between 09:00 and 15:00. Individual sellers get no document number,
			// and only approved slips get an invoice number. Each line carries its deduction
			// percentage and kg price.
			app.Kaydet("hurda_alim", new Kayit {
				["tarih"] = Zaman(gun, 9 + Demo.Sayi(0, 6)), ["satici_id"] = v.Cari[satici],
				["arac_plaka"] = Demo.Plaka("42"), ["sofor"] = Demo.AdSoyad(),
				["kantar_brut_kg"] = dara + net,
				["kantar_dara_kg"] = dara, ["odeme_sekli"] = odeme,
				["kimlik_dosyada"] = 1,
				["satici_belge_no"] = satici is "mehmet_toplar" or "yusuf_kara" ? null : "GIB" + Demo.Sayi(2026000001L, 2026099999L),
				["durum"] = durum, ["fatura_no"] = durum == "onaylandi" ? "MHS-" + Demo.Sayi(1000, 9999) : null,
			}, null, kalem.Select(k => new Kayit {
				["malzeme_id"] = v.Malzeme[k.Kod], ["tartilan_kg"] = k.Kg, ["kesinti_yuzde"] = k.Kes, ["birim_fiyat_kg"] = k.Fiyat,
			}).ToList());
		}
	}

	// =======================================================================
	// siparişler
	// =======================================================================
	private static void Siparisler(Uygulama app, Veri v)
	{
		// (cari, sipariş günü, fason, müşteri sipariş no, kalemler: parça/adet/termin günü)
		var liste = new (string Cari, int Gun, bool Fason, string MusteriSiparisNo, (string Parca, long Adet, int Gun)[] Kal)[] {
			("konya_tarim", -26, false, "KTM-PO-26118", [("P-1001", 300, 10), ("P-1002", 1200, -2)]),
			("anadolu_pompa", -22, false, "APV-4512", [("P-2001", 120, 5), ("P-2002", 300, 28)]),
			("selcuk_fren", -21, false, "SF-2026-0871", [("P-3001", 250, 2), ("P-3002", 700, 16)]),
			("ege_armatur", -18, true, "EGA-F-0193", [("P-4001", 2400, 8)]),
			("ege_armatur", -14, false, "EGA-0207", [("P-4002", 3200, 21)]),
			("mevlana_oto", -16, false, "MVL-PO-7745", [("P-5001", 900, 12), ("P-5002", 120, 30)]),
			("kayseri_komp", -13, false, "KK-26/311", [("P-6001", 60, 18), ("P-7001", 600, 9)]),
		};
		// The index is used only to read liste[idx]; the orders are saved in list order, so
		// v.Siparis[0] is the first konya_tarim order.
		for (var idx = 0; idx < liste.Length; idx++)
		{
			// The tuple carries the account key, order day, contract flag, customer PO number and
			// the part/quantity/due-day lines.
			var s = liste[idx];
			// Each line copies the part's weight and prices as they stand now and records the
			// order date as the price fixing date.
			var kalemler = s.Kal.Select(k => {
				var par = app.Bul("parca", v.Parca[k.Parca])!;
				return new Kayit { ["parca_id"] = par.Id, ["adet"] = k.Adet, ["termin"] = Gun(k.Gun),
					["net_agirlik_kg"] = par["net_agirlik_kg"], ["kg_fiyat"] = par["kg_fiyat"], ["birim_fiyat"] = par["birim_fiyat"],
					["fiyat_tespit_tarihi"] = Gun(s.Gun) };
			}).ToList();
			// The order takes the account's default certificate type.
			var cari = app.Bul("cari", v.Cari[s.Cari])!;
			// The order is saved with its lines and SessizSecenek, and its id is kept for the work
			// orders and later steps.
			var id = app.Kaydet("siparis", new Kayit {
				["tarih"] = Gun(s.Gun), ["cari_id"] = cari.Id, ["musteri_siparis_no"] = s.MusteriSiparisNo,
				["fason_mi"] = s.Fason ? 1 : 0, ["sertifika_tipi"] = cari["varsayilan_sertifika"],
			}, null, kalemler, KaydetSecenek.SessizSecenek);
			// Kept in list order for Sevkiyatlar and for the quotation link in Sonrakiler.
			v.Siparis.Add(id);
			// üretim planı (is_emri)
			foreach (var k in s.Kal)
			{
				// The part is read again to choose the moulding line and the initial state.
				var par = app.Bul("parca", v.Parca[k.Parca])!;
				app.Kaydet("is_emri", new Kayit {
					["tarih"] = Gun(s.Gun + 1), ["siparis_id"] = id, ["parca_id"] = par.Id, ["planlanan_adet"] = k.Adet,
					["plan_tarihi"] = Gun(Math.Min(-1, s.Gun + 6)),
					["kalip_hatti"] = par.Metin("kaliplama_tipi") == "kokil" ? "kokil" :
						par.Metin("kaliplama_tipi") == "yas_kum_makine" ? (k.Parca.EndsWith('1') ? "makine_hatti_1" : "makine_hatti_2") : "el_kaliplama",
					["oncelik"] = k.Gun <= 3 ? "acil" : "normal",
					["durum"] = par.Metin("model_durum") == "kullanima_hazir" ? "kaliplamada" : "planlandi",
				});
			}
		}
	}

	/// <summary>Dün gelen, henüz iş emri açılmamış siparişler.</summary>
	private static void YeniSiparisler(Uygulama app, Veri v)
	{
		// Two orders dated yesterday, with no fason_mi flag and no work orders.
		foreach (var (cariAnahtar, musteriNo, kalem) in new (string Cari, string MusteriSiparisNo, (string Parca, long Adet, int Gun)[] Kal)[] {
			("selcuk_fren", "SF-2026-0934", [("P-3002", 500, 35), ("P-3001", 120, 28)]),
			("konya_tarim", "KTM-PO-26177", [("P-1002", 800, 24)]),
		})
		{
			// The account is read only for its default certificate type.
			var cari = app.Bul("cari", v.Cari[cariAnahtar])!;
			// Saved with SessizSecenek, the same as Siparisler, but the id is discarded.
			app.Kaydet("siparis", new Kayit {
				["tarih"] = Gun(-1), ["cari_id"] = cari.Id, ["musteri_siparis_no"] = musteriNo,
				["sertifika_tipi"] = cari["varsayilan_sertifika"],
			}, null, kalem.Select(k => {
				// Line prices and weights are copied from the part, with yesterday as the price
				// fixing date.
				var par = app.Bul("parca", v.Parca[k.Parca])!;
				return new Kayit { ["parca_id"] = par.Id, ["adet"] = k.Adet, ["termin"] = Gun(k.Gun),
					["net_agirlik_kg"] = par["net_agirlik_kg"], ["kg_fiyat"] = par["kg_fiyat"], ["birim_fiyat"] = par["birim_fiyat"],
					["fiyat_tespit_tarihi"] = Gun(-1) };
			}).ToList(), KaydetSecenek.SessizSecenek);
		}
	}

	// =======================================================================
	// ergitme / döküm / spektro akışı
	// =======================================================================
	private static void Uretim(Uygulama app, Veri v)
	{
		// son 18 günün kapanmış partileri
		for (var gun = -18; gun <= -1; gun++)
		{
			// IND1 melts every day, alternating GJL250 on even days and GJS400 on odd days.
			// Because day numbers are negative, the remainders here are zero or negative. Days
			// divisible by 5 start at 17.4 h instead of 6.6 h.
			// On a day divisible by both 5 and 3 the 14.2 h batch comes first, so IND1's meter
			// readings follow the clock.
			if (gun % 15 == 0) PartiYap(app, v, "GJL250", "IND1", gun, 14.2, kapat: true);
			// The main IND1 batch of each day; the existing notes above give the alloy and
			// start-hour rules.
			PartiYap(app, v, gun % 2 == 0 ? "GJL250" : "GJS400", "IND1", gun, gun % 5 == 0 ? 17.4 : 6.6, kapat: true);
			// IND2 runs only on even days: GSC25 when the day is divisible by 4 (-16, -12, -8, -4)
			// and GJS400 otherwise (-18, -14, -10, -6, -2).
			if (gun % 2 == 0) PartiYap(app, v, gun % 4 == 0 ? "GSC25" : "GJS400", "IND2", gun, 13.0, kapat: true);
			// With negative day numbers, -1, -5, -9, -13 and -17 give a remainder of -1, so the
			// aluminium pot runs on those days at 08:00.
			if (gun % 4 == -1) PartiYap(app, v, "ALSI7", "POT1", gun, 8.0, kapat: true);
			// Days -2 to -18 in steps of 4. A remainder of -2 mod 8 (-2, -10, -18) gives bronze
			// and the others (-6, -14) give brass.
			if (gun % 4 == -2) PartiYap(app, v, gun % 8 == -2 ? "CUSN10" : "CUZN39", "POT2", gun, 9.5, kapat: true);
			// A second IND1 batch at 14:12 on days -3, -6, -9, -12 and -18; day -15 is excluded
			// because its extra batch was created first.
			if (gun % 3 == 0 && gun % 15 != 0) PartiYap(app, v, "GJL250", "IND1", gun, 14.2, kapat: true);
		}
		// bugün devam eden partiler
		PartiYap(app, v, "GJS400", "IND1", 0, Math.Max(0.5, Saat.Simdi.Hour - 2.5), kapat: false, sonDurum: "ergitiliyor");
		// Today's aluminium batch gets poured but kapat is false, so it is neither closed nor
		// quality checked. It starts 1.8 h before the current hour but no earlier than 00:30; at
		// 14:00 that gives 12:12.
		PartiYap(app, v, "ALSI7", "POT1", 0, Math.Max(0.5, Saat.Simdi.Hour - 1.8), kapat: false, sonDurum: "dokumde");
		// bir de planlanmış GSC-25 partisi (şarj planı var, analiz yok)
		var tanim = Tarifler["GSC25"];
		// Same charge calculation as PartiYap: a material-id-to-ratio map and a 900 kg target,
		// matching the GSC25 entry in Tarifler.
		var s = Pb.SarjHesapla(app, v.Alasim["GSC25"], tanim.Sarj.ToDictionary(t => v.Malzeme[t.Kod], t => t.Oran), 900d);
		// Planned batch only: it has planned kg and unit cost, but no actual kg, no analysis and
		// no pour. Unlike the PartiYap saves, it passes no save option.
		app.Kaydet("ergitme_parti", new Kayit {
			["tarih"] = Gun(0), ["vardiya"] = "2", ["firin_id"] = v.Firin["IND2"], ["alasim_id"] = v.Alasim["GSC25"],
			["hedef_sivi_kg"] = 900, ["durum"] = "planlandi", ["notlar"] = "Kompresör gömleği iş emri",
		}, null, s.Kalemler.Select(kv => new Kayit {
			["malzeme_id"] = kv.Key, ["ilave_turu"] = "ana_sarj", ["planlanan_kg"] = (decimal)kv.Value,
			["birim_maliyet"] = app.Bul("malzeme", kv.Key)!["ortalama_maliyet_kg"],
		}).ToList());
	}

	/// <summary>Tek bir ergitme partisinin yaşamını (şarj → ergitme → ocak önü analizi → düzeltme → döküm → kapanış → kalite kontrol) üretir.</summary>
	private static void PartiYap(Uygulama app, Veri v, string alasimAnahtar, string firinKod, int gun, double basSaat, bool kapat, string sonDurum = "kapandi")
	{
		// The alloy key selects the id, the recipe and later the defect list, so it must exist in
		// v.Alasim, Tarifler and HataTipi.
		var al = v.Alasim[alasimAnahtar];
		var tanim = Tarifler[alasimAnahtar];
		var hedef = tanim.Hedef;
		var firinId = v.Firin[firinKod];
		// Planned charge per material id for the recipe's target liquid weight.
		var sarj = Pb.SarjHesapla(app, al, tanim.Sarj.ToDictionary(t => v.Malzeme[t.Kod], t => t.Oran), (double)hedef);
		var basZaman = Zaman(gun, basSaat);
		// The shift follows the start hour: before 8 gives "3", 8 up to 16 gives "1", and from 16
		// on gives "2". For example, 6.6 h gives "3", 14.2 h gives "1" and 17.4 h gives "2".
		var vardiya = basSaat < 8 ? "3" : basSaat < 16 ? "1" : "2";

		// The planned rows carry the calculated kg cast to decimal and the material's current
		// average cost.
		var planKalemleri = sarj.Kalemler.Select(kv => new Kayit {
			["malzeme_id"] = kv.Key, ["ilave_turu"] = "ana_sarj", ["planlanan_kg"] = (decimal)kv.Value,
			["birim_maliyet"] = app.Bul("malzeme", kv.Key)!["ortalama_maliyet_kg"],
		}).ToList();
		// Creates the batch as "planlandi" with the planned rows. Every save in this method passes
		// DenetimsizSecenek.
		var partiId = app.Kaydet("ergitme_parti", new Kayit {
			["tarih"] = Gun(gun), ["vardiya"] = vardiya, ["firin_id"] = firinId, ["alasim_id"] = al, ["hedef_sivi_kg"] = hedef,
			["ocakci"] = Demo.Sec("Hasan Ateş", "Mustafa Er", "Ali Yıldırım"), ["durum"] = "planlandi",
		}, null, planKalemleri, KaydetSecenek.DenetimsizSecenek);

		// gerçek şarj: planlanandan biraz sapar
		var gercekKalemler = planKalemleri.Select(k => {
			// Copies each planned row so planKalemleri keeps its planned values.
			var y = k.Kopya();
			// Actual kg is the planned kg times a factor from 0.985 to 1.02, rounded to 0.1 kg
			// with midpoints to even. For example, 650 × 1.013 = 658.45 becomes 658.4.
			y["gercek_kg"] = Math.Round(k.Ondalik("planlanan_kg") * Demo.Ondalik(0.985m, 1.02m, 3), 1);
			return y;
		}).ToList();
		// Start reading for this batch, taken before the meter is advanced at closing.
		var ilkSayac = v.Sayac[firinKod];
		// Second save on the same id: it sets the melting state, start time and start meter
		// reading, and passes the actual rows.
		app.Kaydet("ergitme_parti", new Kayit {
			["durum"] = "ergitiliyor", ["baslangic_saati"] = basZaman, ["kwh_sayac_ilk"] = ilkSayac,
		}, partiId, gercekKalemler, KaydetSecenek.DenetimsizSecenek);

		// Estimated composition computed from the actual charge kg, keyed by material id.
		var tahmin = Pb.TahminiAnaliz(app, al, gercekKalemler.ToDictionary(k => k.Tam("malzeme_id"), k => (double)k.Ondalik("gercek_kg")));
		// Used below as a map from element to its alloy definition row.
		var alasimTanimi = Pb.AlasimTanim(app, al);
		// Each estimated element is scaled by a random factor between 0.97 and 1.03.
		var deger = tahmin.Analiz.ToDictionary(x => x.Key, x => x.Value * (double)Demo.Ondalik(0.97m, 1.03m, 3));
		// Carbon drops to 86 % of its value for today's melting batch and for IND1 on day -7; the
		// day -7 case is the same one forced off-limits after correction.
		if ((sonDurum == "ergitiliyor" || (gun == -7 && firinKod == "IND1")) && deger.ContainsKey("c"))
			deger["c"] *= 0.86;
		// kalan element: diğerlerinin toplamından tamamlanır
		var kalanEl = Pb.KalanElement(alasimTanimi);
		// The balance element gets 100 minus the sum of the others, never below zero. For example,
		// with other elements summing to 6.2 the balance becomes 93.8.
		if (kalanEl is not null && deger.ContainsKey(kalanEl))
			deger[kalanEl] = Math.Max(0.0, 100.0 - deger.Where(x => x.Key != kalanEl).Sum(x => x.Value));

		// The furnace-side sample is taken one hour after the start.
		var analizSaati = basSaat + 1.0;
		var analizId = AnalizYaz(app, partiId, "ocak_on", Zaman(gun, analizSaati), deger);
		// Read back because the sonuc verdict is not written by AnalizYaz.
		var analiz = app.Bul("spektro_analiz", analizId)!;
		var sapma = false;
		// The correction path runs only when the saved analysis has sonuc "uygun_degil".
		if (analiz.Metin("sonuc") == "uygun_degil")
		{
			// Skipped for the batch still melting today, so that batch keeps its uncorrected
			// analysis and gets no extra rows.
			var duzeltme = Pb.AnalizDuzeltmesi(app, analiz);
			if (duzeltme is not null && duzeltme.Oneriler.Count > 0 && sonDurum != "ergitiliyor")
			{
				// Rebuilds the row list from the saved rows, reduced by Sec to the listed columns,
				// so the existing rows are resent together with the new ones.
				var yeni = app.Kalemler("ergitme_parti", partiId)
					.Select(k => k.Sec(new[] { "malzeme_id", "ilave_turu", "planlanan_kg", "gercek_kg", "birim_maliyet", "sahip_cari_id" }))
					.ToList();
				// Each suggestion becomes a row of its own addition type, with planned and actual
				// kg equal.
				foreach (var o in duzeltme.Oneriler)
					yeni.Add(new Kayit {
						["malzeme_id"] = o.MalzemeId, ["ilave_turu"] = o.Tur,
						["planlanan_kg"] = (decimal)o.Kg, ["gercek_kg"] = (decimal)o.Kg, ["birim_maliyet"] = o.BirimMaliyet,
					});
				// An empty header Kayit with the full row list writes only the rows for this
				// batch.
				app.Kaydet("ergitme_parti", new Kayit(), partiId, yeni, KaydetSecenek.DenetimsizSecenek);
				// düzeltme sonrası analiz: elementler hedef çevresinde, sınırlar içinde
				var duzeltilmis = new Dictionary<string, double>(StringComparer.Ordinal);
				// Only IND1 on day -7 ends outside the limits after correction.
				var sinirDisi = gun == -7 && firinKod == "IND1";
				// Each non-balance element is drawn at its target ±3 % and then clamped: below min
				// it becomes min × 1.01, above max it becomes max × 0.99. For example, target 0.50
				// × 1.03 = 0.515 with max 0.51 becomes 0.5049.
				foreach (var (el, satir) in alasimTanimi)
				{
					if (satir.Bool("kalan_mi")) continue;
					// A missing target counts as 0, which the min clamp then lifts when a minimum
					// exists.
					duzeltilmis[el] = (Pb.Hedef(satir) ?? 0) * (double)Demo.Ondalik(0.97m, 1.03m, 3);
					var min = Pb.Sayi(satir["min_yuzde"]);
					if (min is not null && duzeltilmis[el] < min) duzeltilmis[el] = min.Value * 1.01;
					var max = Pb.Sayi(satir["max_yuzde"]);
					if (max is not null && duzeltilmis[el] > max) duzeltilmis[el] = max.Value * 0.99;
				}
				if (sinirDisi)
				{
					// ilk element üst sınırın üzerinde kalır: döküm sapma onayıyla yapılır
					var ilkEl = alasimTanimi.Keys.First(k => alasimTanimi[k].Tam("kalan_mi") == 0);
					// The first non-balance element is set 6 % above its max. This needs that
					// element to have a max_yuzde, because .Value on a missing one throws.
					duzeltilmis[ilkEl] = Pb.Sayi(alasimTanimi[ilkEl]["max_yuzde"]).Value * 1.06;
					// Carried into every casting record of this batch as sapma_onay 1.
					sapma = true;
				}
				// The post-correction sample comes 0.4 h (24 minutes) after the first.
				AnalizYaz(app, partiId, "duzeltme_sonrasi", Zaman(gun, analizSaati + 0.4), duzeltilmis);
			}
		}

		// Today's melting batch stops here, with no pour, no closing and no quality check.
		if (sonDurum == "ergitiliyor")
			return;

		// Re-read to get analiz_durumu, which this method never writes itself.
		var parti = app.Bul("ergitme_parti", partiId)!;
		var analizDurumu = parti.Metin("analiz_durumu");
		// A batch whose status stayed out of spec or under correction is also poured under
		// deviation approval.
		if (analizDurumu is "uygun_degil" or "duzeltmede")
			sapma = true;
		// Moves to "dokumde" with a pouring temperature drawn between the alloy's min and max;
		// GJL250, for example, gets 1380–1420.
		app.Kaydet("ergitme_parti", new Kayit {
			["durum"] = "dokumde",
			["dokum_sicakligi"] = Demo.Sayi(app.Bul("alasim", al)!.Tam("dokum_sicakligi_min"), app.Bul("alasim", al)!.Tam("dokum_sicakligi_max")),
		}, partiId, null, KaydetSecenek.DenetimsizSecenek);

		// ---------------- döküm: açık iş emirlerinden en fazla ikisine
		var sivi = Pb.TahminiSivi(app, app.Kalemler("ergitme_parti", partiId));
		// 93 % of the estimate is available for moulds. For example, 1850 kg gives 1720.5 kg.
		var kalan = sivi * 0.93m;
		// Open work orders for this alloy, oldest plan date first, with id breaking ties.
		var emirler = app.Listele("is_emri", new Kosul {
			["alasim_id"] = al, ["durum not in"] = new[] { "tamamlandi", "iptal" },
		}, "plan_tarihi ASC, id ASC");
		// The first pour is 1.9 h after the start, and each further pour is 0.3 h later.
		var dokumSaati = basSaat + 1.9;
		// At most two work orders receive metal from one batch.
		foreach (var em in emirler.Take(2))
		{
			if (kalan <= 0) break;
			var parca = app.Bul("parca", em.Tam("parca_id"))!;
			// Mould count is the smaller of the moulds still needed (never negative) and the floor
			// of available kg ÷ mould weight, halved when more than one order matches. For
			// example, 1720.5 kg with 34 kg moulds and two orders gives floor(25.30) = 25.
			var kalipSayi = Math.Min(
				Math.Max(0L, em.Tam("gerekli_kalip") - em.Tam("dokulen_kalip")),
				(long)Math.Floor(kalan / parca.Ondalik("kalip_dokum_agirligi_kg") / (emirler.Count > 1 ? 2 : 1)));
			// A zero count writes no casting record and leaves the metal for the next order.
			if (kalipSayi > 0)
			{
				// The casting record copies the batch's saved pouring temperature and the
				// deviation flag.
				app.Kaydet("dokum_kayit", new Kayit {
					["tarih"] = Zaman(gun, dokumSaati), ["ergitme_parti_id"] = partiId, ["is_emri_id"] = em.Id, ["parca_id"] = parca.Id, ["kalip_adedi"] = kalipSayi,
					["dokum_sicakligi"] = app.Bul("ergitme_parti", partiId)!["dokum_sicakligi"], ["dokucu"] = Demo.Sec("Kemal Usta", "Osman Döker", "Hüseyin Çelik"),
					["sapma_onay"] = sapma ? 1 : 0,
				}, null, null, KaydetSecenek.DenetimsizSecenek);
				// Subtracts the poured weight. For example, 25 × 34 = 850 kg leaves 870.5 kg for
				// the second order.
				kalan -= kalipSayi * parca.Ondalik("kalip_dokum_agirligi_kg");
				dokumSaati += 0.3;
			}
		}

		// Batches created with kapat false end here, without closing or quality check.
		if (!kapat) return;
		if (sonDurum == "kapandi")
		{
			parti = app.Bul("ergitme_parti", partiId)!;
			// Withdrawn liquid is the estimate × 0.975–0.995, rounded to whole kg, but at least 5
			// kg above what was already poured. For example, 1850 × 0.985 = 1822.25 becomes 1822,
			// unless 1830 kg were poured, which forces 1835.
			var cekilenSivi = Math.Max(Math.Round(sivi * Demo.Ondalik(0.975m, 0.995m, 3), 0), parti.Ondalik("dokulen_sivi_kg") + 5);
			// Melting takes 1.7–2.5 h, and the close time adds a further 0.7 h.
			var sure = 1.6 + (double)Demo.Ondalik(0.1m, 0.9m, 2);
			// kWh is tonnes × the recipe's kWh per tonne × 0.95–1.07. For example, 1822 kg of
			// GJL250 at factor 1.0 gives 1.822 × 585 = 1065.87, rounded to 1066.
			var kwh = Math.Round(cekilenSivi / 1000m * tanim.KwhTon * Demo.Ondalik(0.95m, 1.07m, 3), 0);
			// The aluminium pot uses no random factor. For example, 275 kg × 45 / 1000 = 12.375
			// rounds to 12.
			if (firinKod == "POT1")
				kwh = Math.Round(cekilenSivi / 1000m * tanim.KwhTon, 0);
			// The next batch on this furnace starts from this reading.
			v.Sayac[firinKod] = ilkSayac + kwh;
			// Slag is 1.2 % of the charge for the aluminium and copper alloys and 2.8 % otherwise.
			// For example, a 1900 kg charge at 2.8 % gives 53.2, rounded to 53.
			var curufOrani = (alasimAnahtar is "ALSI7" or "CUZN39" or "CUSN10" ? 0.012m : 0.028m);
			// The closing save writes the end time, the end meter reading, the withdrawn liquid
			// and the slag; sarj_toplam_kg is read from the batch, not computed here.
			app.Kaydet("ergitme_parti", new Kayit {
				["durum"] = "kapandi", ["bitis_saati"] = Zaman(gun, basSaat + sure + 0.7),
				["kwh_sayac_son"] = ilkSayac + kwh, ["sivi_metal_kg"] = cekilenSivi,
				["curuf_kg"] = Math.Round(parti.Ondalik("sarj_toplam_kg") * curufOrani, 0),
			}, partiId, null, KaydetSecenek.DenetimsizSecenek);
			// mekanik test (sfero, çelik, alüminyum)
			if ((alasimAnahtar is "GJS400" or "GSC25" or "ALSI7") && Demo.Olasilik(60))
				MekanikYaz(app, partiId, al, Zaman(gun + 1, 10));
		}

		// kalite kontrol: en az 30 saat önce dökülen kayıtlar
		foreach (var d in app.Listele("dokum_kayit", new Kosul { ["ergitme_parti_id"] = partiId }, null))
		{
			// Only castings poured at least 30 h before Saat.Simdi are checked. A date that cannot
			// be parsed falls back to now, gives 0 hours, and is skipped.
			if ((Saat.Simdi - (Cevir.Tarih(d["tarih"]) ?? Saat.Simdi)).TotalHours < 30) continue;
			// The poured piece count comes from the saved record; this method writes only
			// kalip_adedi.
			var dokulen = d.Tam("dokulen_parca");
			var hataOrani = Demo.Ondalik(0.015m, 0.085m, 3);
			// Defective pieces are the poured count × 1.5–8.5 %, rounded with midpoints away from
			// zero. For example, 100 × 0.045 = 4.5 gives 5.
			var hatali = (long)Math.Round(dokulen * hataOrani, MidpointRounding.AwayFromZero);
			// Defect codes for this alloy; the first entry gets at least half of the defects.
			var tipler = HataTipi[alasimAnahtar];
			var dagilim = new Dictionary<string, long>(StringComparer.Ordinal);
			// Indices below half the defect count take the first code and the rest are drawn at
			// random from the whole list. For example, 5 defects give indices 0–2 the first code
			// and indices 3–4 random codes.
			for (var i = 0; i < hatali; i++)
			{
				var kod = i < hatali * 0.5 ? tipler[0] : Demo.Sec(tipler);
				// Counts per code, adding 1 to the count found so far or starting from 0.
				dagilim[kod] = (dagilim.TryGetValue(kod, out var adet) ? adet : 0L) + 1L;
			}
			// Reworked pieces are the smaller of the sound count and a random 0 to max(1, poured /
			// 25). The control date is the day after the pour, but not later than today; one
			// defect row is written per code.
			app.Kaydet("dokum_kayit", new Kayit {
				["kontrol_edilen_adet"] = dokulen, ["rotus_adet"] = Math.Min(Math.Max(0L, dokulen - hatali), Demo.Sayi(0, Math.Max(1L, dokulen / 25))), ["kontrol_eden"] = "Elif Kaya",
				["kontrol_tarihi"] = Gun(Math.Min(0, gun + 1)),
			}, d.Id, dagilim.Select(kv => new Kayit {
				["hata_kodu"] = kv.Key, ["adet"] = kv.Value,
			}).ToList(), KaydetSecenek.DenetimsizSecenek);
		}
	}

	/// <summary>
	/// Writes one spectro analysis row with a column per element key, each rounded to 3 decimals
	/// with midpoints away from zero, and returns its id.
	/// </summary>
	private static long AnalizYaz(Uygulama app, long partiId, string tur, string saat, Dictionary<string, double> degerler)
	{
		// Every sample row gets the same lab user and is saved as already approved.
		var k = new Kayit { ["ergitme_parti_id"] = partiId, ["numune_turu"] = tur, ["saat"] = saat, ["laborant"] = "Elif Kaya", ["onaylandi"] = 1 };
		// Element keys become column names directly, so they must match the spectro_analiz
		// columns.
		foreach (var (el, deger) in degerler)
			k[el] = decimal.Round((decimal)deger, 3, MidpointRounding.AwayFromZero);
		return app.Kaydet("spektro_analiz", k, null, null, KaydetSecenek.DenetimsizSecenek);
	}

	/// <summary>
	/// Writes a mechanical test row whose values lie above the alloy's minimums. For example,
	/// GJS400 with a 400 MPa minimum gets a tensile value of 408–460.
	/// </summary>
	private static void MekanikYaz(Uygulama app, long partiId, long alasimId, string saat)
	{
		// alaşımın minimum değerlerinin üzerinde değer üret
		var al = app.Bul("alasim", alasimId)!;
		// Tensile strength is always filled in; yield, elongation and hardness are left null when
		// the alloy's minimum is not positive.
		var cekme = al.Tam("cekme_min_mpa");
		app.Kaydet("spektro_analiz", new Kayit {
			["ergitme_parti_id"] = partiId, ["numune_turu"] = "mekanik_test", ["saat"] = saat, ["laborant"] = "Elif Kaya",
			["onaylandi"] = 1,
			["cekme_mpa"] = cekme + Demo.Sayi(8, 60),
			["akma_mpa"] = al.Tam("akma_min_mpa") > 0 ? al.Tam("akma_min_mpa") + Demo.Sayi(5, 40) : null,
			["uzama_yuzde"] = al.Ondalik("uzama_min_yuzde") > 0 ? al.Ondalik("uzama_min_yuzde") + Demo.Ondalik(0.5m, 5m, 1) : null,
			["sertlik_hb"] = al.Tam("sertlik_min_hb") > 0 ? al.Tam("sertlik_min_hb") + Demo.Sayi(5, 30) : null,
		}, null, null, KaydetSecenek.DenetimsizSecenek);
	}

	// =======================================================================
	// sevkiyat
	// =======================================================================
	private static void Sevkiyatlar(Uygulama app, Veri v)
	{
		// sipariş kalemleri, kontrol edilmiş döküm kayıtlarından eskiden yeniye sevk edilir
		var sevkSayisi = 0;
		// Walks the orders in the order Siparisler saved them, so earlier orders get the oldest
		// checked castings first.
		foreach (var siparisId in v.Siparis)
		{
			// The order is read only for its account id.
			var sip = app.Bul("siparis", siparisId)!;
			// The account id is used on every shipment of this order.
			var cari = app.Bul("cari", sip.Tam("cari_id"))!;
			// Each order line is filled separately from castings of the same part.
			foreach (var k in app.Kalemler("siparis", siparisId))
			{
				// Checked castings of the part with sound pieces left, oldest first. They are not
				// filtered by order, so any casting of that part can serve the line.
				var dokumler = app.Listele("dokum_kayit", new Kosul { ["parca_id"] = k.Tam("parca_id"), ["durum"] = "kontrol_edildi", ["kalan_saglam >"] = 0 }, "tarih ASC");
				// her sevkiyat en fazla iki döküm kaydından kalem alır
				var kalanAdet = k.Tam("adet");
				// Each pair of casting records becomes one shipment, with one line per record
				// used.
				foreach (var chunk in dokumler.Chunk(2))
				{
					// Stops when the order line's quantity is fully covered.
					if (kalanAdet <= 0) break;
					var kalemler = new List<Kayit>();
					// The latest control date in the pair decides the shipment day. The yyyy-MM-dd
					// text sorts in date order, so a string Max works.
					var kontrolTarihi = chunk.Max(l => l.Metin("kontrol_tarihi"));
					foreach (var y in chunk)
					{
						// Takes the smaller of what is still needed and what is left. For example,
						// a 300 piece line with records holding 120 and 250 takes 120 and then
						// 180.
						var girer = Math.Min(kalanAdet, y.Tam("kalan_saglam"));
						if (girer <= 0)
							continue;
						kalanAdet -= girer;
						kalemler.Add(new Kayit {
							["dokum_kayit_id"] = y.Id, ["parca_id"] = y["parca_id"], ["adet"] = girer, ["birim_kg"] = y["birim_kg"],
						});
					}
					// A pair that contributes nothing creates no shipment.
					if (kalemler.Count == 0)
						continue;
					// Capped at 0, so no shipment is dated after today.
					var gunFarki = Math.Min(0, Tr.GunFarki(Tr.Bugun(), kontrolTarihi) + 1);
					// Shipments older than 4 days are written as accepted e-waybills with an
					// invoice.
					var gecmis = gunFarki < -4;
					sevkSayisi++;
					var tckn = Demo.Tckn();
					// sevkSayisi counts shipments across all orders; every fourth one, if recent,
					// lacks the plate and driver id and so stays "hazirlanmadi".
					var eksikBilgi = !gecmis && sevkSayisi % 4 == 0;
					// A shipment dated today gets the current hour minus 0.5, limited to 0.2–15.5;
					// earlier days get 15:30.
					app.Kaydet("sevkiyat", new Kayit {
						["tur"] = "sevk", ["tarih"] = Zaman(gunFarki, gunFarki == 0 ? Math.Min(15.5, Math.Max(0.2, Saat.Simdi.Hour - 0.5)) : 15.5), ["cari_id"] = cari.Id, ["siparis_id"] = siparisId,
						["arac_plaka"] = eksikBilgi ? null : Demo.Plaka("42"),
						["sofor_adi"] = Demo.AdSoyad(), ["sofor_tckn"] = eksikBilgi ? null : tckn, ["nakliyeci_id"] = v.Cari["meram_nakliyat"],
						// tartılan ağırlık: net ağırlık + %3 ambalaj
						["tartilan_kg"] = decimal.Round(kalemler.Sum(x => x.Tam("adet") * x.Ondalik("birim_kg")) * 1.03m, 0),
						// eski sevkiyatlar kabul edilmiş ve faturalanmış; araç/şoför bilgisi eksik olanların e-irsaliyesi hazırlanmamış
						["e_irsaliye_durumu"] = gecmis ? "kabul" : eksikBilgi ? "hazirlanmadi" : "aktarima_hazir",
						["e_irsaliye_ettn"] = gecmis ? Guid.NewGuid().ToString() : null,
						["fatura_durumu"] = gecmis ? "faturalandi" : "faturalanmadi",
						["fatura_no"] = gecmis ? "SDS2026" + Demo.Sayi(100000000L, 999999999L) : null,
						["durum"] = "sevk_edildi",
					}, null, kalemler, KaydetSecenek.DenetimsizSecenek);
					// Checked after each shipment; it leaves only the pair loop of the current
					// order line.
					if (sevkSayisi >= 16) break;
				}
			}
		}

		// müşteri iadeleri: ilk sevkiyattan bir kısım hatalı parça geri gelir
		foreach (var (cari, kod, neden) in new[] {
			("selcuk_fren", "k01", "Sürtünme yüzeyinde kum kalıntısı"),
			("mevlana_oto", "e01", "İşlemede gaz boşluğu çıktı"),
		})
		{
			// Returns are raised for two customers, each citing a defect code and a reason.
			var mus = v.Cari[cari];
			// Finds the line of the customer's earliest "sevk" shipment by shipment date, reading
			// the columns needed to mirror it.
			var ilkKalem = app.Db.Satir("SELECT sk.`dokum_kayit_id`, sk.`parca_id`, sk.`adet`, sk.`birim_kg` FROM `sevkiyat_kalem` sk JOIN `sevkiyat` sv ON sv.`id` = sk.`sevkiyat_id` WHERE sv.`cari_id` = ? AND sv.`tur` = 'sevk' ORDER BY sv.`tarih` ASC LIMIT 1", mus);
			// A customer with no shipment gets no return.
			if (ilkKalem is not null)
			{
				// One fortieth of the shipped line, but at least 1. For example, 300 gives 7 and
				// 30 gives 1.
				var iade = Math.Max(1L, ilkKalem.Tam("adet") / 40);
				// The return is saved as a shipment of type "musteri_iadesi" dated yesterday at
				// 11:00, with its e-waybill not prepared.
				app.Kaydet("sevkiyat", new Kayit {
					["tur"] = "musteri_iadesi", ["tarih"] = Zaman(-1, 11), ["cari_id"] = mus,
					["durum"] = "sevk_edildi", ["e_irsaliye_durumu"] = "hazirlanmadi", ["notlar"] = "Müşteri giriş kalite kontrolünde ayrıldı.",
				}, null, new[] {
					new Kayit {
						// Copies the casting, part and unit weight from the shipped line so the
						// return points back to the same casting record.
						["dokum_kayit_id"] = ilkKalem["dokum_kayit_id"]!, ["parca_id"] = ilkKalem["parca_id"]!, ["adet"] = iade,
						["birim_kg"] = ilkKalem["birim_kg"]!, ["hata_kodu"] = kod, ["iade_nedeni"] = neden,
					},
				}, KaydetSecenek.DenetimsizSecenek);
			}
		}
	}

	/// <summary>Teklifler, kg fiyatı güncelleme önerileri, sarf tüketimi, atık teslimleri ve sayım farkı.</summary>
	private static void Sonrakiler(Uygulama app, Veri v)
	{
		// ---- teklifler -------------------------------------------------------
		Kayit Kalem(string parcaNo, long adet, decimal kaliplama, decimal maca, decimal temizleme, decimal isil, decimal marj, decimal model)
		{
			// Builds one quotation line from the part. The annual quantity is 6 × the order
			// quantity (300 gives 1800), and overhead is fixed at 6 per kg.
			var par = app.Bul("parca", v.Parca[parcaNo])!;
			// The part name, weight, cavity count and scrap target are copied; the cost and margin
			// inputs come from the arguments.
			return new Kayit {
				["parca_id"] = par.Id, ["parca_adi"] = par["ad"], ["alasim_id"] = par["alasim_id"],
				["net_agirlik_kg"] = par["net_agirlik_kg"], ["goz_sayisi"] = par["goz_sayisi"], ["kalip_dokum_agirligi_kg"] = par["kalip_dokum_agirligi_kg"],
				["yillik_adet"] = adet * 6L, ["siparis_adet"] = adet,
				["kaliplama_maliyet_kalip"] = kaliplama, ["maca_maliyet_parca"] = maca, ["temizleme_maliyet_kg"] = temizleme,
				["isil_islem_kg"] = isil, ["genel_gider_kg"] = 6m, ["hedef_fire_yuzde"] = par["hedef_fire_yuzde"], ["kar_marji_yuzde"] = marj, ["model_bedeli"] = model,
			};
		}
		app.Kaydet("teklif", new Kayit { ["tarih"] = Gun(-35), ["cari_id"] = v.Cari["konya_tarim"], ["gecerlilik_tarihi"] = Gun(-20), ["odeme_vadesi"] = "45 gün", ["durum"] = "kabul" },
			null, [Kalem("P-1001", 300, 38.0m, 0m, 4.5m, 0m, 18m, 0m)]);
		// Accepted quotation whose line includes heat treatment at 9 per kg.
		app.Kaydet("teklif", new Kayit { ["tarih"] = Gun(-6), ["cari_id"] = v.Cari["kayseri_komp"], ["gecerlilik_tarihi"] = Gun(9), ["odeme_vadesi"] = "60 gün", ["durum"] = "kabul", ["fiyat_formulu_notu"] = "Sabit kg fiyatı; ısıl işlem (normalizasyon) dahil." },
			null, [Kalem("P-6001", 120, 145.0m, 22m, 6m, 9m, 20m, 0m)]);
		// Sent quotation still valid until tomorrow, with two lines and an index-based price note.
		app.Kaydet("teklif", new Kayit { ["tarih"] = Gun(-4), ["cari_id"] = v.Cari["anadolu_pompa"], ["gecerlilik_tarihi"] = Gun(1), ["odeme_vadesi"] = "60 gün", ["durum"] = "gonderildi",
			["fiyat_formulu_notu"] = "kg fiyatı HMS 1/2 hurda endeksine bağlıdır: önceki ay ortalaması × USD/TRY; metal payı 1,10." },
			null, [Kalem("P-2001", 240, 95.0m, 18m, 5m, 0m, 17m, 0m), Kalem("P-2002", 600, 70.0m, 6m, 5m, 0m, 17m, 0m)]);
		// A draft in EUR with a fixed rate and no validity date.
		app.Kaydet("teklif", new Kayit {
			["tarih"] = Gun(-2), ["cari_id"] = v.Cari["mevlana_oto"], ["odeme_vadesi"] = "90 gün", ["durum"] = "taslak",
			["doviz"] = "EUR", ["kur"] = 48.95m,
		}, null, [Kalem("P-5001", 4000, 42.0m, 0m, 9m, 14m, 15m, 0m)]);
		// A rejected quotation whose validity has already passed.
		app.Kaydet("teklif", new Kayit {
			["tarih"] = Gun(-30), ["cari_id"] = v.Cari["selcuk_fren"], ["gecerlilik_tarihi"] = Gun(-15), ["odeme_vadesi"] = "45 gün", ["durum"] = "red",
			["notlar"] = "Müşteri fiyatı yüksek buldu.",
		}, null, [Kalem("P-3001", 500, 40.0m, 0m, 4m, 0m, 22m, 0m)]);
		// uzun süredir kullanılmayan model için model bedelli teklif
		app.Kaydet("teklif", new Kayit { ["tarih"] = Gun(-8), ["cari_id"] = v.Cari["konya_tarim"], ["gecerlilik_tarihi"] = Gun(7), ["odeme_vadesi"] = "45 gün", ["durum"] = "kabul" },
			null, [Kalem("P-9001", 400, 30m, 0m, 4m, 0m, 18m, 8500m)]);
		// ilk teklif siparişe dönüştü
		var teklifId = app.Db.DegerTam("SELECT `id` FROM `teklif` ORDER BY `id` ASC LIMIT 1");
		// Marks the quotation as turned into an order and points it at v.Siparis[0], the first
		// konya_tarim order, which also holds 300 × P-1001.
		app.Db.Guncelle("teklif", new Kayit { ["durum"] = "siparise_donustu", ["siparis_id"] = v.Siparis[0] }, teklifId);
		// The reverse link, written directly through Db.Guncelle like the line above.
		app.Db.Guncelle("siparis", new Kayit { ["teklif_id"] = teklifId }, v.Siparis[0]);

		// ---- endeksli parçalar için kg fiyatı güncelleme önerileri (ilki onaylı)
		var parcalar = app.Listele("parca", new Kosul { ["fiyat_tipi"] = "kg_endeksli" }, "parca_no ASC");
		// Counts only saved proposals, because parts without a new price are skipped before the
		// increment.
		var sira = 0;
		// Index-linked parts come in part-number order: P-2001, P-2002, P-4001, P-4002, P-5001.
		foreach (var par in parcalar)
		{
			// Pb.YeniKgFiyat derives the period, average index, average rate and new kg price from
			// the stored index history.
			var f = Pb.YeniKgFiyat(app, par);
			// A part with no computable new price gets no proposal.
			if (f.YeniKgFiyat is null) continue;
			// The first proposal is dated 10 days back, approved and applied to orders; the others
			// are dated yesterday and left pending.
			app.Kaydet("fiyat_oneri", new Kayit {
				["tarih"] = Gun(sira == 0 ? -10 : -1), ["parca_id"] = par.Id, ["donem"] = f.Donem, ["ort_endeks"] = f.OrtEndeks,
				["ort_kur"] = f.OrtKur, ["eski_kg_fiyat"] = par["kg_fiyat"], ["yeni_kg_fiyat"] = f.YeniKgFiyat,
				["durum"] = sira == 0 ? "onaylandi" : "bekliyor", ["siparise_uygula"] = sira == 0 ? 1 : 0,
			}, null, null, KaydetSecenek.SessizSecenek);
			// At most three proposals are saved.
			if (++sira >= 3) break;
		}

		// ---- sarf tüketimi ve atık hareketleri ------------------------------
		foreach (var (gun, kod, kg) in new (int Gun, string Kod, decimal Kg)[] {
			(-14, "KUM", 21200m), (-14, "BENT", 2400m), (-7, "RECINE", 180m), (-7, "REF", 1150m), (-3, "FLT", 220m),
			(-3, "KUM", 14500m),
		})
			app.Kaydet("stok_hareket", new Kayit { ["tarih"] = Gun(gun), ["malzeme_id"] = v.Malzeme[kod],
				["hareket_turu"] = "cikis_sarf", ["miktar_kg"] = kg, ["aciklama"] = "Kalıphane / ergitme sarfı" }, null, null, KaydetSecenek.SessizSecenek);
		// Used sand from regeneration adds 9600 kg to the 14000 kg opening stock of DKUM.
		app.Kaydet("stok_hareket", new Kayit { ["tarih"] = Gun(-10), ["malzeme_id"] = v.Malzeme["DKUM"],
			["hareket_turu"] = "giris_atik", ["miktar_kg"] = 9600m, ["aciklama"] = "Kum rejenerasyonundan atılan kum" }, null, null, KaydetSecenek.SessizSecenek);
		// Delivers 60 % of the slag stock_kg as read now, after the closed batches wrote their
		// slag. For example, 2000 kg gives 1200, which goes to the waste firm with a form number.
		app.Kaydet("stok_hareket", new Kayit { ["tarih"] = Gun(-6), ["malzeme_id"] = v.Malzeme["CURUF"],
			["hareket_turu"] = "cikis_atik_teslim", ["miktar_kg"] = Math.Round(app.Bul("malzeme", v.Malzeme["CURUF"])!.Ondalik("stok_kg") * 0.6m, 0),
			["atik_alici_id"] = v.Cari["cevre_geri"], ["motat_form_no"] = "MoTAT-2026-" + Demo.Sayi(100000, 999999), ["arac_plaka"] = "42 CGK 104",
			["aciklama"] = "Cüruf teslimi" }, null, null, KaydetSecenek.SessizSecenek);
		// Delivers 12000 kg of used sand, leaving 11600 of the 23600 kg entered above.
		app.Kaydet("stok_hareket", new Kayit { ["tarih"] = Gun(-6), ["malzeme_id"] = v.Malzeme["DKUM"],
			["hareket_turu"] = "cikis_atik_teslim", ["miktar_kg"] = 12000m, ["atik_alici_id"] = v.Cari["cevre_geri"],
			["motat_form_no"] = "MoTAT-2026-" + Demo.Sayi(100000, 999999), ["arac_plaka"] = "42 CGK 104", ["aciklama"] = "Kullanılmış kum teslimi" }, null, null, KaydetSecenek.SessizSecenek);
		// ay sonu sayım farkı
		app.Kaydet("stok_hareket", new Kayit { ["tarih"] = Gun(-2), ["malzeme_id"] = v.Malzeme["FESI75"],
			["hareket_turu"] = "sayim_azalis", ["miktar_kg"] = 35m, ["aciklama"] = "Ay sonu sayım farkı" }, null, null, KaydetSecenek.SessizSecenek);
	}
}
