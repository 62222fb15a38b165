/*
 * Applies the foundry's business rules for several records: part prices pushed into open order
 * lines, scrap purchase slip taxes and approval checks, stock movements with weighted average cost
 * and stock totals, waste storage deadlines, toll balances, alloy template lines, pattern state
 * and equipment status colours. The …Once methods take the incoming record and the stored one
 * (eski, null when new), fill derived fields, throw Hata to refuse, and return the record. The
 * …Sonra methods write follow-on rows. Movements created from a document go through HareketYaz
 * inside IcIcinde, which raises the shared static depth counter that HareketOnce and
 * HareketSilOnce check before letting sourced movements through. Stock is never adjusted by a
 * delta: StokYenile sums every movement again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY;
using CY.Veri;
using CY.Arayuz;
using CY.Belge;
using System.Net.Http;
using System.Windows.Controls;
using System.Windows;

namespace PotaBasi
{
	// ----- Pota Bası iş kuralları -----
	public static partial class Pb
	{
		/// <summary>
		/// Price is per kg and the unit price follows from the weight, for example 50 per kg × 6.2
		/// kg gives 310.00, and a 12-piece line then gets tutar 3720.00.
		/// </summary>
		public static void FiyatUygula(Uygulama app, long parcaId, decimal yeniKg, bool siparise)
		{
			// parça: birim fiyat = kg fiyatı × net ağırlık; açık sipariş kalemleri de güncellenir
			Kayit p = Bul(app, "parca", parcaId); if (p == null || yeniKg <= 0M) { return; }
			decimal ag = p.Ondalik("net_agirlik_kg"); decimal birim = Yuvarla(yeniKg * ag, 2);
			app.Db.Guncelle("parca", new Kayit { ["kg_fiyat"] = yeniKg, ["birim_fiyat"] = birim, ["son_fiyat_guncelleme"] = Tr.Bugun() }, parcaId);
			// Only lines with something left to deliver are repriced; a null kalan counts as the
			// full adet, and a line with kalan 0 keeps its old price. A line's own net weight is
			// used when it is positive, otherwise the part's. The set keeps each touched order
			// once.
			HashSet<long> siparisler = new HashSet<long>(); if (siparise) { foreach (Kayit k in app.Db.Satirlar("SELECT k.`id`, k.`siparis_id`, k.`adet`, k.`net_agirlik_kg` FROM `siparis_kalem` k JOIN `siparis` s ON s.`id` = k.`siparis_id` WHERE k.`parca_id` = ? AND s.`durum` IN ('acik','uretimde','kismi_sevk') AND COALESCE(k.`kalan`, k.`adet`) > 0", parcaId)) { decimal agk = k.Ondalik("net_agirlik_kg"); decimal b = Yuvarla(yeniKg * (agk > 0 ? agk : ag), 2); app.Db.Guncelle("siparis_kalem", new Kayit { ["kg_fiyat"] = yeniKg, ["birim_fiyat"] = b, ["tutar"] = Yuvarla(k.Tam("adet") * b, 2), ["fiyat_tespit_tarihi"] = Tr.Bugun() }, k.Id); siparisler.Add(k.Tam("siparis_id")); } }
			// The order total is re-summed over all of its lines, not only the repriced ones, so
			// lines at other parts' prices stay counted.
			foreach (long s in siparisler) { app.Db.Guncelle("siparis", new Kayit { ["toplam_tutar"] = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `siparis_kalem` WHERE `siparis_id` = ?", s) }, s); }
			// p was read before the update, so p["kg_fiyat"] still holds the old price and the log
			// shows old → new.
			app.KayitEkle("fiyat_guncellendi", "parca", parcaId, p.Metin("parca_no") + ": kg fiyatı " + Tr.ParaBicim(p["kg_fiyat"], "₺") + " → " + Tr.ParaBicim(yeniKg, "₺") + (siparisler.Count > 0 ? " (" + siparisler.Count + " açık sipariş)" : ""));
		}

		/// <summary>
		/// Rates are percentages and every amount is rounded to 2 places. Example ara 1000, KDV 20,
		/// tevkifat 70: tevkifatli gives KDV 200, withheld 140, payable 1060; gider_pusulasi with
		/// stopaj 2 gives stopaj 20, payable 980; istisna_17_4g pays 1000; any other value,
		/// "normal" included, gives 1200.
		/// </summary>
		public static HurdaVergisi HurdaVergi(string uygulama, decimal ara, decimal kdvOrani, decimal tevkifatOrani, decimal stopajOrani)
		{
			switch (uygulama)
			{
				case "istisna_17_4g":
					return new HurdaVergisi(0M, 0M, 0M, ara);
				case "tevkifatli":
					decimal a1 = Yuvarla(ara * kdvOrani / 100M, 2);
					decimal t = Yuvarla(a1 * tevkifatOrani / 100M, 2);
					return new HurdaVergisi(a1, t, 0M, Yuvarla(ara + a1 - t, 2));
				case "gider_pusulasi":
					decimal s = Yuvarla(ara * stopajOrani / 100M, 2);
					return new HurdaVergisi(0M, 0M, s, Yuvarla(ara - s, 2));
				default:
					decimal a2 = Yuvarla(ara * kdvOrani / 100M, 2);
					return new HurdaVergisi(a2, 0M, 0M, Yuvarla(ara + a2, 2));
			}
		}

		/// <summary>
		/// Fills the tax mode, the rates and the computed amounts into the slip before checks run,
		/// so the amounts tested below are always the freshly computed ones.
		/// </summary>
		public static Kayit HurdaOnce(Kayit f, Kayit eski, Uygulama app)
		{
			Kayit satici = Bul(app, "cari", f["satici_id"]);
			// An empty tax mode on the slip is taken from the seller, or "normal" when the seller
			// has none.
			if (Metin(f["kdv_uygulamasi"]).Length == 0) { string v = satici?.MetinVeyaNull("kdv_uygulamasi"); f["kdv_uygulamasi"] = string.IsNullOrEmpty(v) ? "normal" : v; }
			string uyg = f.Metin("kdv_uygulamasi");
			if (uyg == "gider_pusulasi") { f["belge_tipi"] = "gider_pusulasi"; }
			// Sayi gives null only for empty or non-numeric input, so an entered 0 is kept and the
			// sector setting (default 20, 70 or 2) is used only when the field is blank. The
			// chosen rates are written back onto the slip.
			decimal kdv = (decimal?)Sayi(f["kdv_orani"]) ?? app.SektorAyarOndalik("kdv_orani", 20M);
			decimal tevkifat = (decimal?)Sayi(f["tevkifat_orani"]) ?? app.SektorAyarOndalik("hurda_tevkifat", 70M);
			decimal stopaj = (decimal?)Sayi(f["stopaj_orani"]) ?? app.SektorAyarOndalik("gider_pusulasi_stopaj", 2M);
			f["kdv_orani"] = kdv;
			f["tevkifat_orani"] = tevkifat;
			f["stopaj_orani"] = stopaj;
			HurdaVergisi ver = HurdaVergi(uyg, f.Ondalik("ara_toplam"), kdv, tevkifat, stopaj);
			f["kdv_tutari"] = ver.KdvTutari;
			f["tevkif_edilen_kdv"] = ver.TevkifEdilenKdv;
			f["stopaj_tutari"] = ver.StopajTutari;
			f["odenecek_tutar"] = ver.OdenecekTutar;
			bool onayliMi = (f.MetinVeyaNull("durum") ?? "taslak") == "onaylandi" && (eski == null || eski.Metin("durum") != "onaylandi");
			if (eski != null && eski.Metin("durum") == "onaylandi" && !Rol(app, "muhasebe")) { throw new Hata("Onaylanmış alım fişini yalnızca muhasebe ya da yönetici değiştirebilir."); }
			if (onayliMi)
			{
				if (!Rol(app, "muhasebe")) { throw new Hata("Alım fişini yalnızca muhasebe ya da yönetici onaylayabilir; fişi taslak olarak kaydedin."); }
				decimal net = f.Ondalik("kantar_net_kg");
				decimal tartilan = f.Ondalik("tartilan_toplam_kg");
				decimal tolerans = app.SektorAyarOndalik("kantar_tolerans", 0.5M);
				// Example: net 10000 kg with 0.5 % tolerance allows 50 kg of difference, so a
				// weighed total of 10060 kg is refused. With no scale net (0) the check is
				// skipped.
				if (net > 0M && Math.Abs(tartilan - net) > net * tolerans / 100M) { throw new Hata("Kantar neti (" + Tr.SayiBicim(net, 0) + " kg) ile kalemlerin tartılan toplamı (" + Tr.SayiBicim(tartilan, 0) + " kg) arasındaki fark %" + Yuzde(tolerans, 2) + " toleransı aşıyor; fiş onaylanamaz."); }
				if (uyg == "gider_pusulasi")
				{
					// Only the digits of the seller's number count, so separators or spaces do not
					// affect the 11-digit test.
					string vk = new string(Metin(satici?["vkn_tckn"]).Where(char.IsDigit).ToArray());
					if (vk.Length != 11) { throw new Hata("Gider pusulasında satıcının 11 haneli TCKN'si zorunludur (cari kartına girin)."); }
					// Identity proof may come from the slip's image, the seller's image or the
					// kimlik_dosyada flag; any one of them is enough.
					if (Cevir.Bos(f["kimlik_gorseli"]))
					{
						if (Cevir.Bos(satici?["kimlik_gorseli"]) && !f.Bool("kimlik_dosyada")) { throw new Hata("Gider pusulasında satıcının kimlik görseli yüklenmeli ya da \"Kimlik fotokopisi dosyada\" işaretlenmelidir."); }
					}
				}
				decimal nakitSiniri = app.SektorAyarOndalik("nakit_siniri", 30000M);
				// Same limit as NakitSinirAsimi, but here admins and runs with no signed-in user
				// pass; a limit of 0 turns the check off.
				if (f.Metin("odeme_sekli") == "nakit" && nakitSiniri > 0M && f.Ondalik("odenecek_tutar") > nakitSiniri && !app.Kimlik.Yonetici && app.Kimlik.Kullanici != null) { throw new Hata("Ödenecek tutar nakit ödeme sınırını (" + Tr.ParaBicim(nakitSiniri, "₺") + ") aşıyor: banka / PTT ile ödeyin ya da fişi yönetici onaylasın."); }
			}
			return f;
		}

		/// <summary>
		/// Existing movements of the slip are always removed first, so an edited slip or one taken
		/// back from approval leaves no stale stock. Only an approved slip then posts one
		/// giris_alim per line, with odenecek_kg as quantity and the per-kg price as cost.
		/// HareketYaz drops lines without a material or quantity.
		/// </summary>
		public static void HurdaSonra(Kayit f, Uygulama app)
		{
			HareketSil(app, "hurda_alim", f.Id);
			if (f.Metin("durum") != "onaylandi") { return; }
			foreach (Kayit k in app.Kalemler("hurda_alim", f.Id))
			{
				HareketYaz(app, new Kayit { ["tarih"] = Gun(f["tarih"]), ["malzeme_id"] = k["malzeme_id"], ["hareket_turu"] = "giris_alim", ["miktar_kg"] = k["odenecek_kg"], ["birim_maliyet"] = k["birim_fiyat_kg"], ["kaynak_turu"] = "hurda_alim", ["kaynak_id"] = f.Id, ["kaynak_no"] = f.Metin("fis_no"), ["arac_plaka"] = f["arac_plaka"], ["aciklama"] = "Alım: " + app.GorunumAdi("cari", f.Tam("satici_id")) });
			}
		}

		/// <summary>
		/// Deletion is blocked only for approved slips; drafts can be removed.
		/// </summary>
		public static void HurdaSilOnce(Kayit f, Uygulama app)
		{
			if (f.Metin("durum") == "onaylandi") { throw new Hata("Onaylanmış alım fişi silinemez; muhasebe iptal edebilir."); }
		}

		public static bool NakitSinirAsimi(Uygulama app, Kayit f)
		{
			decimal sinir = app.SektorAyarOndalik("nakit_siniri", 30000M);
			return f.Metin("odeme_sekli") == "nakit" && sinir > 0M && f.Ondalik("odenecek_tutar") > sinir;
		}

		/// <summary>
		/// Returns null for null, DBNull, blank or non-numeric input, so callers can tell "not
		/// entered" apart from 0.
		/// </summary>
		public static double? Sayi(object x)
			{ if (x == null || x is DBNull) { return null; } if (x is string s && s.Trim().Length == 0) { return null; } if (!Cevir.SayisalMi(x)) { return null; } return Cevir.Double(x); }

		public static string Metin(object x)
			{ return x == null ? "" : Cevir.Metin(x).Trim(); }

		public static string Yuzde(object v, int basamak = 3)
		{
			// Null or empty text shows a dash instead of a number.
			if (v == null || v is string metin && metin.Length == 0) { return "—"; }
			string s = Tr.SayiBicim(Cevir.Ondalik(v), basamak);
			// When the formatted text holds a comma, trailing zeros and then a bare comma are cut,
			// so "0,500" becomes "0,5" and "2,000" becomes "2".
			return s.Contains(",") ? s.TrimEnd('0').TrimEnd(',') : s;
		}

		/// <summary>
		/// Midpoints round away from zero: 2.345 gives 2.35, where the default rounding would give
		/// 2.34.
		/// </summary>
		public static decimal Yuvarla(decimal x, int n = 2)
			{ return Math.Round(x, n, MidpointRounding.AwayFromZero); }

		public static double Yuvarla(double x, int n)
			{ return Math.Round(x, n, MidpointRounding.AwayFromZero); }

		/// <summary>
		/// Passes when there is no signed-in user, when the user is an admin, or when the user's
		/// role is one of those given, so runs without a user clear every role check here.
		/// </summary>
		public static bool Rol(Uygulama app, params string[] roller)
			{ return app.Kimlik.Kullanici == null || app.Kimlik.Yonetici || roller.Contains(app.Kimlik.Rol); }

		public static bool MaliyetGorur(Uygulama app)
			{ return Rol(app, "uretim_sefi", "muhasebe"); }

		public static bool FiyatGorur(Uygulama app)
			{ return Rol(app, "uretim_sefi", "muhasebe", "satis"); }

		/// <summary>Depth of internal writes (IcIcinde).</summary>
		static int _ic;

		/// <summary>
		/// True while any IcIcinde call is running; being static, the counter is shared by all
		/// callers.
		/// </summary>
		public static bool Ic { get { return _ic > 0; } }

		/// <summary>
		/// A counter rather than a flag, so nested calls keep Ic true until the outermost one
		/// returns; finally lowers it even when islem throws.
		/// </summary>
		public static void IcIcinde(Action islem)
		{
			_ic++;
			try { islem(); }
			finally { _ic--; }
		}

		public static Kayit Bul(Uygulama app, string veri, object id)
		{
			// Ids that convert to zero or less return null without a lookup, so empty foreign keys
			// are simply "not found".
			long n = Cevir.Tam(id); if (n <= 0) { return null; }
			return app.Bul(veri, n);
		}

		/// <summary>
		/// The category is looked up by the code's first character; an empty or unknown code gives
		/// "Diğer".
		/// </summary>
		public static string HataKategori(string kod)
			{ return kod.Length > 0 && HataKategorileri.TryGetValue(kod.Substring(0, 1), out string k) ? k : "Diğer"; }

		/// <summary>
		/// Unknown codes are shown as the code itself in upper case.
		/// </summary>
		public static string HataAdi(string kod)
			{ return HataKodlari.TryGetValue(kod, out string k) ? k : kod.ToUpperInvariant(); }

		/// <summary>
		/// Keeps the first ten characters, the yyyy-MM-dd part of a timestamp text; shorter text is
		/// returned unchanged.
		/// </summary>
		public static string Gun(object ts)
			{ string s = Cevir.Metin(ts); return s.Length >= 10 ? s.Substring(0, 10) : s; }

		/// <summary>
		/// Today minus gun days as invariant yyyy-MM-dd text, the form stored dates are compared
		/// with.
		/// </summary>
		public static string GunOnce(int gun)
			{ return Saat.Bugun.AddDays(-gun).ToString("yyyy-MM-dd", Inv); }

		public static string Kg(object x, int basamak = 0)
			{ return Tr.SayiBicim(Cevir.Ondalik(x), basamak) + " kg"; }

		/// <summary>
		/// Stock is rebuilt from all movements, leaving out those owned by a customer
		/// (sahip_cari_id set), so toll material never counts as own stock. Example: 500 in and
		/// 120.5 out gives 379.50. Waste-class materials also get their storage deadline refreshed
		/// from the same movements.
		/// </summary>
		public static void StokYenile(Uygulama app, long malzemeId)
		{
			if (malzemeId <= 0) { return; }
			decimal giris = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `malzeme_id` = ? AND `yon` = 'giris' AND COALESCE(`sahip_cari_id`, 0) = 0", malzemeId);
			decimal cikis = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `malzeme_id` = ? AND `yon` = 'cikis' AND COALESCE(`sahip_cari_id`, 0) = 0", malzemeId);
			Kayit guncel = new Kayit { ["stok_kg"] = Yuvarla(giris - cikis, 2) };
			Kayit m = app.Bul("malzeme", malzemeId);
			if (m != null && m.Metin("sinif") == "atik") { guncel["depolama_son_tarih"] = AtikDepolamaSonu(app, m); }
			app.Db.Guncelle("malzeme", guncel, malzemeId);
		}

		public static string AtikDepolamaSonu(Uygulama app, Kayit malzeme)
		{
			// en eski bekleyen atık girişinin tarihine depolama limiti (gün) eklenir
			var (enEski, miktar) = AtikBekleyen(app, malzeme.Id);
			long limit = malzeme.Tam("depolama_limit_gun");
			// No deadline when nothing is waiting, when no entry is left open, or when the
			// material has no positive day limit.
			if (enEski == null || miktar <= 0 || limit <= 0) { return null; }
			return Tr.TarihEkle(enEski, (int)limit, "day");
		}

		/// <summary>
		/// Walks entries oldest first, using up total waste deliveries against them; the first
		/// entry not fully covered gives EnEskiTarih. Example: deliveries 150 with entries 100, 80, 50
		/// leaves 50 of the second entry open, so its date is returned. If all entries are covered,
		/// EnEskiTarih is null.
		/// </summary>
		public static (string EnEskiTarih, decimal Miktar) AtikBekleyen(Uygulama app, long malzemeId)
		{
			// Only deliveries of type cikis_atik_teslim use up entries, and only giris_atik and
			// giris_devir count as entries; other movements do not affect the deadline.
			decimal teslim = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `malzeme_id` = ? AND `hareket_turu` = 'cikis_atik_teslim'", malzemeId);
			List<Kayit> girisler = app.Db.Satirlar("SELECT `tarih`, `miktar_kg` FROM `stok_hareket` WHERE `malzeme_id` = ? AND `hareket_turu` IN ('giris_atik','giris_devir') ORDER BY `tarih` ASC, `id` ASC", malzemeId);
			decimal girisToplam = girisler.Sum(g => g.Ondalik("miktar_kg"));
			decimal kalan = teslim;
			string enEskiTarih = null;
			foreach (Kayit g in girisler)
			{
				decimal mk = g.Ondalik("miktar_kg");
				// An entry exactly equal to what is left counts as fully covered.
				if (kalan >= mk) { kalan -= mk; continue; }
				enEskiTarih = g.Metin("tarih");
				break;
			}
			// The waiting amount is all entries minus all deliveries, floored at zero even when
			// deliveries exceed entries.
			return (enEskiTarih, Math.Max(0M, girisToplam - teslim));
		}

		public static void HareketYaz(Uygulama app, Kayit h)
		{
			// Movements without a material, with zero or negative quantity, or with a material
			// that is not found are dropped without error.
			if (Cevir.Bos(h["malzeme_id"]) || Cevir.Ondalik(h["miktar_kg"]) <= 0 || Bul(app, "malzeme", h["malzeme_id"]) == null) { return; }
			h["miktar_kg"] = Yuvarla(Cevir.Ondalik(h["miktar_kg"]), 2);
			h["birim_maliyet"] = Yuvarla(Cevir.Ondalik(h["birim_maliyet"]), 2);
			// Saving inside IcIcinde lets the movement carry its source fields past HareketOnce.
			IcIcinde(() => app.Kaydet("stok_hareket", h, null, null, new KaydetSecenek { Sessiz = true, Denetim = false }));
		}

		public static void HareketSil(Uygulama app, string kaynakTuru, long kaynakId)
		{
			// Material ids are gathered before the delete so each one can have its stock rebuilt
			// afterwards.
			List<long> malzemeIdler = app.Db.KolonTam("SELECT DISTINCT `malzeme_id` FROM `stok_hareket` WHERE `kaynak_turu` = ? AND `kaynak_id` = ?", kaynakTuru, kaynakId);
			if (malzemeIdler.Count == 0) { return; }
			// Entries that moved the average cost (the rule in HareketSonra) are first taken back
			// out of it, so posting the document again does not blend its price in twice. Example:
			// 100 kg at 20 plus 100 kg at 10 averages 15; taking out the second gives
			// (200 × 15 − 100 × 10) / 100 = 20.
			foreach (Kayit g in app.Db.Satirlar("SELECT `malzeme_id`, SUM(`miktar_kg`) AS `kg`, SUM(`miktar_kg` * `birim_maliyet`) AS `deger` FROM `stok_hareket` WHERE `kaynak_turu` = ? AND `kaynak_id` = ? AND `yon` = 'giris' AND `birim_maliyet` > 0 AND COALESCE(`sahip_cari_id`, 0) = 0 AND `hareket_turu` NOT IN ('sayim_artis', 'giris_atik', 'giris_fason') GROUP BY `malzeme_id`", kaynakTuru, kaynakId))
			{
				Kayit m = Bul(app, "malzeme", g["malzeme_id"]);
				// Stock is floored at zero. When nothing would remain after taking the document's
				// quantity out, the average cost is left unchanged.
				decimal stok = Math.Max(0M, m?.Ondalik("stok_kg") ?? 0M), kalan = stok - g.Ondalik("kg");
				if (m != null && kalan > 0M) { app.Db.Guncelle("malzeme", new Kayit { ["ortalama_maliyet_kg"] = Yuvarla((stok * m.Ondalik("ortalama_maliyet_kg") - g.Ondalik("deger")) / kalan, 2) }, m.Id); }
			}
			// The rows are removed with a direct DELETE, so HareketSilOnce does not run for them.
			app.Db.Sorgu("DELETE FROM `stok_hareket` WHERE `kaynak_turu` = ? AND `kaynak_id` = ?", kaynakTuru, kaynakId);
			foreach (long m in malzemeIdler) { StokYenile(app, m); }
		}

		/// <summary>
		/// Users may not edit movements that a document created; only writes inside IcIcinde may. A
		/// new movement made outside IcIcinde is marked "elle" with its source cleared, so it
		/// cannot claim a document.
		/// </summary>
		public static Kayit HareketOnce(Kayit h, Kayit eski, Uygulama app)
		{
			if (eski != null)
			{
				// kaynaklı kayda el atılmaz — dahili yazımda (_ic) atlanır
				if ((eski.MetinVeyaNull("kaynak_turu") ?? "elle") != "elle" && !Ic)
				{
					string kNo = eski.MetinVeyaNull("kaynak_no");
					throw new Hata("Bu hareket " + (string.IsNullOrEmpty(kNo) ? "bir belge" : kNo) + " kaydından otomatik oluştu; düzenlemek için kaynak belgeyi değiştirin.");
				}
			}
			if (eski == null && !Ic) { h["kaynak_turu"] = "elle"; h["kaynak_id"] = null; h["kaynak_no"] = null; }
			string turu = h.Metin("hareket_turu");
			// Direction comes from the type: types in GirisTurleri are "giris", every other type
			// is "cikis".
			h["yon"] = GirisTurleri.Contains(turu) ? "giris" : "cikis";
			if (turu == "cikis_atik_teslim")
			{
				if (Cevir.Bos(h["atik_alici_id"]) || Metin(h["motat_form_no"]).Length == 0) { throw new Hata("Atık tesliminde lisanslı alıcı firma ve MoTAT taşıma formu numarası zorunludur."); }
			}
			Kayit m = Bul(app, "malzeme", h["malzeme_id"]);
			// A blank cost takes the material's current average cost; an entered 0 is kept because
			// Sayi treats it as a value.
			if (m != null) { if (!Sayi(h["birim_maliyet"]).HasValue) { h["birim_maliyet"] = m.Ondalik("ortalama_maliyet_kg"); } }
			if (m != null && turu == "cikis_atik_teslim" && m.Metin("sinif") != "atik") { throw new Hata("Atık teslimi yalnızca atık sınıfındaki malzemeler için yapılır."); }
			return h;
		}

		/// <summary>
		/// Blends an incoming movement into the material's average cost, then rebuilds stock. The
		/// filter is the same one HareketSil reverses: new rows only, incoming, positive cost, not
		/// customer-owned, and not count surplus, waste or toll entries. Example: 200 kg at 15 plus
		/// 100 kg at 30 gives (3000 + 3000) / 300 = 20.
		/// </summary>
		public static void HareketSonra(Kayit h, Kayit eski, Uygulama app)
		{
			long malzemeId = h.Tam("malzeme_id");
			Kayit m = Bul(app, "malzeme", malzemeId);
			string turu = h.Metin("hareket_turu");
			if (m != null && eski == null && h.Metin("yon") == "giris" && h.Ondalik("birim_maliyet") > 0 && Cevir.Bos(h["sahip_cari_id"]) && !(turu == "sayim_artis" || turu == "giris_atik" || turu == "giris_fason"))
			{
				// stok_kg still excludes this movement here because StokYenile runs after, so this
				// order of steps must stay.
				decimal stok = Math.Max(0M, m.Ondalik("stok_kg"));
				decimal miktar = h.Ondalik("miktar_kg");
				// The 0.0001 floor keeps the division defined when both the stock and the quantity
				// are zero.
				decimal maliyet = (stok * m.Ondalik("ortalama_maliyet_kg") + miktar * h.Ondalik("birim_maliyet")) / Math.Max(0.0001M, stok + miktar);
				Kayit ort = new Kayit { ["ortalama_maliyet_kg"] = Yuvarla(maliyet, 2) };
				if (turu == "giris_alim") { ort["son_alis_fiyati_kg"] = h.Ondalik("birim_maliyet"); }
				app.Db.Guncelle("malzeme", ort, malzemeId);
			}
			StokYenile(app, malzemeId);
			// When an edit moved the movement to another material, the old material's stock is
			// rebuilt too.
			if (eski != null && eski.Tam("malzeme_id") != malzemeId) { StokYenile(app, eski.Tam("malzeme_id")); }
		}

		public static void HareketSilOnce(Kayit h, Uygulama app)
		{
			// Document-made movements can be deleted only inside IcIcinde; manual ones and those
			// without a source type always can.
			if ((h.MetinVeyaNull("kaynak_turu") ?? "elle") != "elle" && !Ic) { string kNo = h.MetinVeyaNull("kaynak_no"); throw new Hata("Bu hareket " + (string.IsNullOrEmpty(kNo) ? "bir belge" : kNo) + " kaydından otomatik oluştu; silmek için kaynak belgeyi değiştirin."); }
		}

		public static Kayit AtikMalzeme(Uygulama app, string tip)
		{
			// The first active material of the given type by lowest id, or null when there is
			// none.
			return app.Listele("malzeme", new Kosul { ["tip"] = tip, ["aktif"] = 1 }, "id ASC", 1, 0).FirstOrDefault();
		}

		public static Kayit MalzemeOnce(Kayit m, Kayit eski, Uygulama app)
		{
			// The code is trimmed and upper-cased with Turkish letter rules.
			m["kod"] = Tr.TrBuyuk(Metin(m["kod"]));
			if (m.Metin("tip").StartsWith("atik_", StringComparison.Ordinal) && m.Metin("sinif") != "atik") { throw new Hata("Atık tipindeki malzemenin sınıfı \"Atık\" olmalıdır."); }
			// Negative element values count as zero, and a total up to 100.5 still passes.
			decimal toplam = 0M; foreach (var (alan, _) in Elementler)
			{
				toplam += Math.Max(0M, m.Ondalik(alan));
			}
			if (toplam > 100.5M) { throw new Hata("Element analizlerinin toplamı %100'ü aşamaz (girilen: %" + Yuzde(toplam, 2) + ")."); }
			return m;
		}

		public static string KimlikMaskeli(Kayit k)
		{
			// Only an 11-digit value is masked, keeping the first three and last two digits, for
			// example 12345678901 becomes 123******01.
			string v = new string(Metin(k["vkn_tckn"]).Where(char.IsDigit).ToArray());
			if (v.Length == 0) { return ""; }
			if (v.Length != 11) { return v; }
			return v.Substring(0, 3) + "******" + v.Substring(v.Length - 2);
		}

		public static bool CariTuru(Kayit cari, string tur)
			{ return ("," + cari.Metin("cari_turu") + ",").Contains("," + tur + ","); }

		/// <summary>
		/// Toll material received from the customer, less cikis_satis movements for that owner,
		/// less shipped kg grossed up by the loss percent. Example: 1000 in, 100 out, 500 shipped
		/// at 5 % gives 1000 − 100 − 525 = 375.0, rounded to one decimal.
		/// </summary>
		public static decimal FasonBakiye(Uygulama app, long cariId, decimal fireYuzde)
		{
			decimal giris = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `hareket_turu` = 'giris_fason' AND `sahip_cari_id` = ?", cariId);
			decimal kalan = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `hareket_turu` = 'cikis_satis' AND `sahip_cari_id` = ?", cariId);
			decimal sevk = FasonSevkKg(app, cariId);
			return Yuvarla(giris - kalan - sevk * (1M + fireYuzde / 100M), 1);
		}

		public static decimal FasonSevkKg(Uygulama app, long cariId)
		{
			// Counts shipments of toll orders to this customer of type sevk; a null status counts,
			// only "iptal" is left out.
			return app.Db.DegerOndalik("SELECT COALESCE(SUM(sk.`toplam_kg`),0) FROM `sevkiyat_kalem` sk JOIN `sevkiyat` sv ON sv.`id` = sk.`sevkiyat_id` JOIN `siparis` s ON s.`id` = sv.`siparis_id` WHERE s.`fason_mi` = 1 AND sv.`cari_id` = ? AND sv.`tur` = 'sevk' AND COALESCE(sv.`durum`, '') != 'iptal'", cariId);
		}

		public static Kayit CariOnce(Kayit c, Kayit eski, Uygulama app)
		{
			// A licensed waste firm needs a licence number; every other customer type skips this
			// check.
			if (CariTuru(c, "atik_firmasi") && Metin(c["atik_lisans_no"]).Length == 0) { throw new Hata("Lisanslı atık firmasında çevre lisans numarası zorunludur."); }
			// yeni bireysel hurda satıcısında KDV uygulaması boş ya da normalse gider pusulası varsayılır
			if (eski == null && CariTuru(c, "hurda_saticisi") && c.Metin("kisi_turu") == "bireysel" && (Metin(c["kdv_uygulamasi"]) == "" || Metin(c["kdv_uygulamasi"]) == "normal")) { c["kdv_uygulamasi"] = "gider_pusulasi"; }
			return c;
		}

		/// <summary>
		/// Lines of an alloy template, in the order of AlasimSablonlari: element, min, target,
		/// max, yield and the balance flag. Addition materials are left empty.
		/// </summary>
		static List<Kayit> SablonKalemleri(string sablon)
		{
			// The indexer throws for an unknown template name; both callers check ContainsKey
			// first.
			return AlasimSablonlari[sablon].Select(s => new Kayit { ["element"] = s.element, ["min_yuzde"] = s.min, ["hedef_yuzde"] = s.hedef, ["max_yuzde"] = s.max, ["verim_yuzde"] = s.verim, ["kalan_mi"] = s.kalan ? 1 : 0 }).ToList();
		}

		public static Kayit AlasimOnce(Kayit a, Kayit eski, Uygulama app, List<Kayit> kalemler)
		{
			// şablonlu alaşım boş kalem listesiyle kaydedilirse kalemler şablondan gelir; kalem hiç verilmediyse (null) AlasimSonra doldurur
			string sablon = Metin(a["sablon"]);
			// Only an empty, non-null list is filled, in place, so the caller's own list carries
			// the template lines into the save.
			if (kalemler != null && kalemler.Count == 0 && AlasimSablonlari.ContainsKey(sablon)) { kalemler.AddRange(SablonKalemleri(sablon)); }
			return a;
		}

		public static void AlasimSonra(Kayit a, Uygulama app)
		{
			string sablon = Metin(a["sablon"]);
			// A templated alloy left with no stored lines gets them through a nested save of the
			// lines; its AlasimOnce then sees lines and its AlasimSonra finds them stored, so it
			// stops there.
			if (!AlasimSablonlari.ContainsKey(sablon) || app.Kalemler("alasim", a.Id).Count > 0) { return; }
			// Saves only the lines for the stored alloy id with an empty field record; the
			// template lines are built fresh on each call.
			app.Kaydet("alasim", new Kayit(), a.Id, SablonKalemleri(sablon), new KaydetSecenek { Sessiz = true, Denetim = false });
		}

		public static Kayit ParcaOnce(Kayit p, Kayit eski, Uygulama app)
		{
			string tip = p.Metin("fiyat_tipi");
			// adet fiyatlı parçada kg fiyatı tutulmaz; kg fiyatlıda birim fiyat = kg fiyatı × net ağırlık (FiyatUygula gibi)
			if (tip == "adet_sabit") { p["kg_fiyat"] = null; }
			else if (p.Ondalik("kg_fiyat") > 0M) { p["birim_fiyat"] = Yuvarla(p.Ondalik("kg_fiyat") * p.Ondalik("net_agirlik_kg"), 2); }
			// Expected yield is net weight × cavities over the mould pour weight, with at least one
			// cavity, as in TeklifKalemHesapla. Example: 6.2 kg × 4 over 33 kg gives 75.2 %. Without
			// a pour weight it stays empty.
			decimal kalip = p.Ondalik("kalip_dokum_agirligi_kg");
			// Zero or missing cavities count as one.
			p["beklenen_randiman_yuzde"] = kalip > 0M ? (object)Yuvarla(p.Ondalik("net_agirlik_kg") * Math.Max(1L, p.Tam("goz_sayisi")) / kalip * 100M, 1) : null;
			// model sayacı: devir kalıp + parçanın dökümleri; formdan gelen değer alınmaz
			p["toplam_kalip"] = p.Tam("devir_kalip") + (eski == null ? 0L : app.Db.DegerTam("SELECT COALESCE(SUM(`kalip_adedi`),0) FROM `dokum_kayit` WHERE `parca_id` = ?", eski.Id));
			return p;
		}

		public static Kayit ModelHareketOnce(Kayit h, Kayit eski, Uygulama app)
		{
			Kayit p = Bul(app, "parca", h["parca_id"]);
			// An unknown part leaves the movement unchanged.
			if (p == null) { return h; }
			// model sahibi girilmemişse parçanın müşterisidir (emanet tutanağında basılır)
			if (Cevir.Bos(h["cari_id"])) { h["cari_id"] = p["cari_id"]; }
			return h;
		}

		public static void ModelHareketSonra(Kayit h, Uygulama app)
		{
			long parcaId = h.Tam("parca_id");
			// Only the part's latest movement, by date and then id, sets the pattern state and
			// shelf, so a movement entered late with an older date does not undo a newer one.
			if (app.Db.DegerTam("SELECT `id` FROM `model_hareket` WHERE `parca_id` = ? ORDER BY `tarih` DESC, `id` DESC LIMIT 1", parcaId) != h.Id) { return; }
			// Types not listed give null and leave the pattern state alone.
			string durum = h.Metin("tur") switch { "teslim_alma" or "tamirden_donus" => "kullanima_hazir", "tamire_gonderim" => "tamirde", "musteriye_iade" => "musteriye_iade", "imha" => "hurda", _ => null };
			// yeni raf konumu girildiyse parçaya yazılır
			string raf = Metin(h["raf_konumu"]);
			// With no state change and no shelf given there is nothing to write.
			if (durum == null && raf.Length == 0) { return; }
			Kayit degisim = new Kayit();
			if (durum != null) { degisim["model_durum"] = durum; }
			if (raf.Length > 0) { degisim["raf_konumu"] = raf; }
			app.Db.Guncelle("parca", degisim, parcaId);
		}

		public static Kayit EkipmanOnce(Kayit e, Kayit eski, Uygulama app)
		{
			// sonraki tarih = son işlem tarihi + periyot (ay); biri eksikse girilen sonraki tarih olduğu gibi kalır
			DateTime? son = Cevir.Tarih(e["son_islem_tarihi"]);
			long periyot = e.Tam("periyot_ay");
			// AddMonths clamps to the last day of the target month when the day does not exist
			// there.
			if (son.HasValue && periyot > 0) { e["sonraki_tarih"] = son.Value.AddMonths((int)periyot).ToString("yyyy-MM-dd", Inv); }
			return e;
		}

		/// <summary>
		/// Returns "gri" for inactive equipment, "kirmizi" or "sari" as set below, and null when
		/// nothing applies.
		/// </summary>
		public static string EkipmanRengi(Kayit e, Uygulama app)
		{
			if (!e.Bool("aktif")) { return "gri"; }
			string renk = null;
			// Days left run from today to the next date: overdue is red, 30 days or fewer yellow.
			if (!Cevir.Bos(e["sonraki_tarih"]))
			{
				int kalan = Tr.GunFarki(Tr.Bugun(), e["sonraki_tarih"]);
				// An overdue date returns red at once, before the lining is looked at.
				if (kalan < 0) { return "kirmizi"; }
				if (kalan <= 30) { renk = "sari"; }
			}
			// Furnace lining uses the thresholds of PartiSonra and PanoUyarilar: red at the batch
			// limit, yellow from 90 % of it. A red lining outranks a yellow date.
			long limit = e.Tam("astar_parti_limiti");
			if (e.Metin("tur") == "firin" && limit > 0)
			{
				int sayac = AstarSayaci(app, e);
				if (sayac >= limit) { return "kirmizi"; }
				// Example with a limit of 100: a count of 90 gives yellow and 100 gives red.
				if (sayac >= limit * 0.9M) { renk = "sari"; }
			}
			return renk;
		}
	}
}
