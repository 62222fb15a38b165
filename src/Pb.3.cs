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
		public static void FiyatUygula(CY.Veri.Uygulama app, long parcaId, decimal yeniKg, bool siparise)
		{
			// parça: birim fiyat = kg fiyatı × net ağırlık; açık sipariş kalemleri de güncellenir
			CY.Veri.Kayit p = Bul(app, "parca", parcaId); if (p == null || yeniKg <= 0M) { return; }
			decimal ag = p.Ondalik("net_agirlik_kg"); decimal birim = Yuvarla(yeniKg * ag, 2);
			app.Db.Guncelle("parca", new CY.Veri.Kayit { ["kg_fiyat"] = yeniKg, ["birim_fiyat"] = birim, ["son_fiyat_guncelleme"] = CY.Veri.Tr.Bugun() }, parcaId);
			// An order item uses its own net weight when that is positive, else the part's. Only
			// items with units still open in open, in-production or partly shipped orders are
			// repriced.
			HashSet<long> siparisler = new HashSet<long>(); if (siparise) { foreach (CY.Veri.Kayit k in app.Db.Satirlar("SELECT k.`id`, k.`siparis_id`, k.`adet`, k.`net_agirlik_kg` FROM `siparis_kalem` k JOIN `siparis` s ON s.`id` = k.`siparis_id` WHERE k.`parca_id` = ? AND s.`durum` IN ('acik','uretimde','kismi_sevk') AND COALESCE(k.`kalan`, k.`adet`) > 0", parcaId)) { decimal agk = k.Ondalik("net_agirlik_kg"); decimal b = Yuvarla(yeniKg * (agk > 0 ? agk : ag), 2); app.Db.Guncelle("siparis_kalem", new CY.Veri.Kayit { ["kg_fiyat"] = yeniKg, ["birim_fiyat"] = b, ["tutar"] = Yuvarla(k.Tam("adet") * b, 2), ["fiyat_tespit_tarihi"] = CY.Veri.Tr.Bugun() }, k.Id); siparisler.Add(k.Tam("siparis_id")); } }
			// Order totals are summed again from every item, not only the repriced ones, and each
			// order is updated once thanks to the set.
			foreach (long s in siparisler) { app.Db.Guncelle("siparis", new CY.Veri.Kayit { ["toplam_tutar"] = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `siparis_kalem` WHERE `siparis_id` = ?", s) }, s); }
			// p still holds the price from before the update, so the log shows old → new.
			app.KayitEkle("fiyat_guncellendi", "parca", parcaId, p.Metin("parca_no") + ": kg fiyatı " + CY.Veri.Tr.ParaBicim(p["kg_fiyat"], "₺") + " → " + CY.Veri.Tr.ParaBicim(yeniKg, "₺") + (siparisler.Count > 0 ? " (" + siparisler.Count + " açık sipariş)" : ""));
		}

		public static Pb.HurdaVergisi HurdaVergi(string uygulama, decimal ara, decimal kdvOrani, decimal tevkifatOrani, decimal stopajOrani)
		{
			switch (uygulama)
			{
				// Exempt: no tax, payable equals the subtotal.
				case "istisna_17_4g":
					return new Pb.HurdaVergisi(0M, 0M, 0M, ara);
				case "tevkifatli":
					// VAT is rounded before withholding is taken from it. Example: subtotal 1000,
					// 20% gives 200, 70% withheld gives 140, payable 1060.
					decimal a1 = Yuvarla(ara * kdvOrani / 100M, 2);
					decimal t = Yuvarla(a1 * tevkifatOrani / 100M, 2);
					return new Pb.HurdaVergisi(a1, t, 0M, Yuvarla(ara + a1 - t, 2));
				case "gider_pusulasi":
					// Withholding tax is deducted from the subtotal. Example: 1000 at 2% gives
					// payable 980.
					decimal s = Yuvarla(ara * stopajOrani / 100M, 2);
					return new Pb.HurdaVergisi(0M, 0M, s, Yuvarla(ara - s, 2));
				// Any other or unknown treatment is taxed as plain VAT added to the subtotal.
				default:
					decimal a2 = Yuvarla(ara * kdvOrani / 100M, 2);
					return new Pb.HurdaVergisi(a2, 0M, 0M, Yuvarla(ara + a2, 2));
			}
		}

		public static CY.Veri.Kayit HurdaOnce(CY.Veri.Kayit f, CY.Veri.Kayit eski, CY.Veri.Uygulama app)
		{
			CY.Veri.Kayit satici = Bul(app, "cari", f["satici_id"]);
			// An empty treatment is taken from the seller account, then defaults to "normal".
			if (Pb.Metin(f["kdv_uygulamasi"]).Length == 0) { string v = (satici != null ? satici.MetinVeyaNull("kdv_uygulamasi") : null); f["kdv_uygulamasi"] = (string.IsNullOrEmpty(v) ? "normal" : v); }
			string uyg = f.Metin("kdv_uygulamasi");
			if (uyg == "gider_pusulasi") { f["belge_tipi"] = "gider_pusulasi"; }
			decimal? kdvO = (decimal?)Pb.Sayi(f["kdv_orani"]);
			// A rate given on the slip wins, even zero; only an empty or non-numeric value falls
			// back to the sector setting. The resolved rates are written back so the slip keeps
			// the rates it was taxed with.
			decimal kdv = ((kdvO.HasValue ? kdvO.GetValueOrDefault() : (decimal?)null) ?? app.SektorAyarOndalik("kdv_orani", 20M));
			decimal? tO = (decimal?)Pb.Sayi(f["tevkifat_orani"]);
			decimal tevkifat = ((tO.HasValue ? tO.GetValueOrDefault() : (decimal?)null) ?? app.SektorAyarOndalik("hurda_tevkifat", 70M));
			decimal? sO = (decimal?)Pb.Sayi(f["stopaj_orani"]);
			decimal stopaj = ((sO.HasValue ? sO.GetValueOrDefault() : (decimal?)null) ?? app.SektorAyarOndalik("gider_pusulasi_stopaj", 2M));
			f["kdv_orani"] = kdv;
			f["tevkifat_orani"] = tevkifat;
			f["stopaj_orani"] = stopaj;
			Pb.HurdaVergisi ver = Pb.HurdaVergi(uyg, f.Ondalik("ara_toplam"), kdv, tevkifat, stopaj);
			f["kdv_tutari"] = ver.KdvTutari;
			f["tevkif_edilen_kdv"] = ver.TevkifEdilenKdv;
			f["stopaj_tutari"] = ver.StopajTutari;
			f["odenecek_tutar"] = ver.OdenecekTutar;
			// Approval counts as new only on the change into "onaylandi". Saving an already
			// approved slip again does not repeat the scale, ID and cash checks.
			bool onayliMi = ((f.MetinVeyaNull("durum") ?? "taslak") == "onaylandi") && (!(eski != null) || eski.Metin("durum") != "onaylandi");
			// Editing an approved slip requires the accounting role. Rol also passes
			// administrators and sessions with no user.
			if (eski != null && eski.Metin("durum") == "onaylandi" && !Pb.Rol(app, "muhasebe")) { throw new CY.Veri.Hata("Onaylanmış alım fişini yalnızca muhasebe ya da yönetici değiştirebilir."); }
			if (onayliMi)
			{
				if (!Pb.Rol(app, "muhasebe")) { throw new CY.Veri.Hata("Alım fişini yalnızca muhasebe ya da yönetici onaylayabilir; fişi taslak olarak kaydedin."); }
				decimal net = f.Ondalik("kantar_net_kg");
				decimal tartilan = f.Ondalik("tartilan_toplam_kg");
				decimal tolerans = app.SektorAyarOndalik("kantar_tolerans", 0.5M);
				// Tolerance is a percent of scale net. Example: net 10000 kg at 0.5% allows up to
				// 50 kg difference. A net of zero skips the check.
				if (net > 0M && Math.Abs(tartilan - net) > net * tolerans / 100M) { throw new CY.Veri.Hata("Kantar neti (" + CY.Veri.Tr.SayiBicim(net, 0) + " kg) ile kalemlerin tartılan toplamı (" + CY.Veri.Tr.SayiBicim(tartilan, 0) + " kg) arasındaki fark %" + Pb.Yuzde(tolerans, 2) + " toleransı aşıyor; fiş onaylanamaz."); }
				if (uyg == "gider_pusulasi")
				{
					// Only digits are kept before the 11-digit length check, so spaces and
					// separators in the stored value are ignored.
					string vk = new string(Pb.Metin(satici != null ? satici["vkn_tckn"] : null).Where(char.IsDigit).ToArray());
					if (vk.Length != 11) { throw new CY.Veri.Hata("Gider pusulasında satıcının 11 haneli TCKN'si zorunludur (cari kartına girin)."); }
					if (CY.Veri.Cevir.Bos(f["kimlik_gorseli"]))
					{
						if (CY.Veri.Cevir.Bos((satici != null ? satici["kimlik_gorseli"] : null)) && !f.Bool("kimlik_dosyada")) { throw new CY.Veri.Hata("Gider pusulasında satıcının kimlik görseli yüklenmeli ya da \"Kimlik fotokopisi dosyada\" işaretlenmelidir."); }
					}
				}
				decimal nakitSiniri = app.SektorAyarOndalik("nakit_siniri", 30000M);
				// Administrators and sessions with no user are exempt. A limit of zero or less
				// turns the cap off.
				if (f.Metin("odeme_sekli") == "nakit" && nakitSiniri > 0M && f.Ondalik("odenecek_tutar") > nakitSiniri && !app.Kimlik.Yonetici && app.Kimlik.Kullanici != null) { throw new CY.Veri.Hata("Ödenecek tutar nakit ödeme sınırını (" + CY.Veri.Tr.ParaBicim(nakitSiniri, "₺") + ") aşıyor: banka / PTT ile ödeyin ya da fişi yönetici onaylasın."); }
			}
			return f;
		}

		public static void HurdaSonra(CY.Veri.Kayit f, CY.Veri.Uygulama app)
		{
			// Earlier movements from this slip are always cleared first. This keeps re-saving from
			// doubling stock, and a slip that is no longer approved ends with no movements.
			Pb.HareketSil(app, "hurda_alim", f.Id);
			if (f.Metin("durum") != "onaylandi") { return; }
			foreach (CY.Veri.Kayit k in app.Kalemler("hurda_alim", f.Id))
			{
				Pb.HareketYaz(app, new CY.Veri.Kayit { ["tarih"] = Pb.Gun(f["tarih"]), ["malzeme_id"] = k["malzeme_id"], ["hareket_turu"] = "giris_alim", ["miktar_kg"] = k["odenecek_kg"], ["birim_maliyet"] = k["birim_fiyat_kg"], ["kaynak_turu"] = "hurda_alim", ["kaynak_id"] = f.Id, ["kaynak_no"] = f.Metin("fis_no"), ["arac_plaka"] = f["arac_plaka"], ["aciklama"] = "Alım: " + app.GorunumAdi("cari", f.Tam("satici_id")) });
			}
		}

		public static void HurdaSilOnce(CY.Veri.Kayit f, CY.Veri.Uygulama app)
		{
			if (f.Metin("durum") == "onaylandi") { throw new CY.Veri.Hata("Onaylanmış alım fişi silinemez; muhasebe iptal edebilir."); }
		}

		public static bool NakitSinirAsimi(CY.Veri.Uygulama app, CY.Veri.Kayit f)
		{
			decimal sinir = app.SektorAyarOndalik("nakit_siniri", 30000M);
			return f.Metin("odeme_sekli") == "nakit" && sinir > 0M && f.Ondalik("odenecek_tutar") > sinir;
		}

		public static double? Sayi(object x)
			{ if (x == null || x is System.DBNull) { return null; } if (x is string && ((string)x).Trim().Length == 0) { return null; } if (!CY.Veri.Cevir.SayisalMi(x)) { return null; } return CY.Veri.Cevir.Double(x); }

		public static string Metin(object x)
			{ return (x == null ? "" : CY.Veri.Cevir.Metin(x).Trim()); }

		public static string Yuzde(object v, int basamak = 3)
		{
			if (v == null || v is string && ((string)v).Length == 0) { return "—"; }
			string s = CY.Veri.Tr.SayiBicim(CY.Veri.Cevir.Ondalik(v), basamak);
			// Trailing decimal zeros are trimmed only when the formatted number has a comma
			// decimal separator.
			return (s.Contains(",") ? s.TrimEnd('0').TrimEnd(',') : s);
		}

		public static decimal Yuvarla(decimal x, int n = 2)
			{ return Math.Round(x, n, MidpointRounding.AwayFromZero); }

		public static double Yuvarla(double x, int n)
			{ return Math.Round(x, n, MidpointRounding.AwayFromZero); }

		public static bool Rol(CY.Veri.Uygulama app, params string[] roller)
			{ return app.Kimlik.Kullanici == null || app.Kimlik.Yonetici || new List<string>(roller).Contains(app.Kimlik.Rol); }

		public static bool MaliyetGorur(CY.Veri.Uygulama app)
			{ return Pb.Rol(app, "uretim_sefi", "muhasebe"); }

		public static bool FiyatGorur(CY.Veri.Uygulama app)
			{ return Pb.Rol(app, "uretim_sefi", "muhasebe", "satis"); }

		/// <summary>Depth of internal writes (IcIcinde).</summary>
		static int _ic;

		public static bool Ic { get { return _ic > 0; } }

		/// <summary>
		/// Counter rather than flag, so nested internal writes stay marked until the outermost one
		/// ends; finally keeps it balanced on exceptions.
		/// </summary>
		public static void IcIcinde(Action islem)
		{
			_ic++;
			try { islem(); }
			finally { _ic--; }
		}

		public static CY.Veri.Kayit Bul(CY.Veri.Uygulama app, string veri, object id)
		{
			long n = CY.Veri.Cevir.Tam(id); if (n <= 0) { return null; }
			return app.Bul(veri, n);
		}

		public static string HataKategori(string kod)
			{ string k; return (kod.Length > 0 && Pb.HataKategorileri.TryGetValue(kod.Substring(0, 1), out k) ? k : "Diğer"); }

		public static string HataAdi(string kod)
			{ string k; return (Pb.HataKodlari.TryGetValue(kod, out k) ? k : kod.ToUpperInvariant()); }

		/// <summary>
		/// Keeps the first 10 characters, the yyyy-MM-dd part of a timestamp.
		/// </summary>
		public static string Gun(object ts)
			{ string s = CY.Veri.Cevir.Metin(ts); return (s.Length >= 10 ? s.Substring(0, 10) : s); }

		public static string GunOnce(int gun)
			{ return CY.Veri.Saat.Bugun.AddDays(-gun).ToString("yyyy-MM-dd", Pb.Inv); }

		public static string Kg(object x, int basamak = 0)
			{ return CY.Veri.Tr.SayiBicim(CY.Veri.Cevir.Ondalik(x), basamak) + " kg"; }

		public static void StokYenile(CY.Veri.Uygulama app, long malzemeId)
		{
			if (malzemeId <= 0) { return; }
			// Only own stock is counted; movements with an owner account (toll-processing
			// material) are left out of stok_kg.
			decimal giris = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `malzeme_id` = ? AND `yon` = 'giris' AND COALESCE(`sahip_cari_id`, 0) = 0", malzemeId);
			decimal cikis = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `malzeme_id` = ? AND `yon` = 'cikis' AND COALESCE(`sahip_cari_id`, 0) = 0", malzemeId);
			CY.Veri.Kayit guncel = new CY.Veri.Kayit { ["stok_kg"] = Pb.Yuvarla(giris - cikis, 2) };
			CY.Veri.Kayit m = app.Bul("malzeme", malzemeId);
			if (m != null && m.Metin("sinif") == "atik") { guncel["depolama_son_tarih"] = Pb.AtikDepolamaSonu(app, m); }
			app.Db.Guncelle("malzeme", guncel, malzemeId);
		}

		public static string AtikDepolamaSonu(CY.Veri.Uygulama app, CY.Veri.Kayit malzeme)
		{
			// en eski bekleyen atık girişinin tarihine depolama limiti (gün) eklenir
			var bekleyen = Pb.AtikBekleyen(app, malzeme.Id);
			string son = bekleyen.SonTarih; decimal miktar = bekleyen.Miktar;
			long limit = malzeme.Tam("depolama_limit_gun");
			// No date is returned when nothing is pending, no entry is open, or the material has
			// no positive storage limit in days.
			if (son == null || !(miktar > 0) || limit <= 0) { return null; }
			return CY.Veri.Tr.TarihEkle(son, (int)limit, "day");
		}

		/// <summary>
		/// Walks entries oldest first, using up total waste deliveries against them; the first
		/// entry not fully covered gives SonTarih. Example: deliveries 150 with entries 100, 80, 50
		/// leaves 50 of the second entry open, so its date is returned. If all entries are covered,
		/// SonTarih is null.
		/// </summary>
		public static (string SonTarih, decimal Miktar) AtikBekleyen(CY.Veri.Uygulama app, long malzemeId)
		{
			decimal satir = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `malzeme_id` = ? AND `hareket_turu` = 'cikis_atik_teslim'", malzemeId);
			List<CY.Veri.Kayit> girisler = app.Db.Satirlar("SELECT `tarih`, `miktar_kg` FROM `stok_hareket` WHERE `malzeme_id` = ? AND `hareket_turu` IN ('giris_atik','giris_devir') ORDER BY `tarih` ASC, `id` ASC", malzemeId);
			decimal girisToplam = girisler.Sum(g => g.Ondalik("miktar_kg"));
			decimal kalan = satir;
			string sonTarih = null;
			foreach (CY.Veri.Kayit g in girisler)
			{
				decimal mk = g.Ondalik("miktar_kg");
				if (kalan >= mk) { kalan -= mk; continue; }
				sonTarih = g.Metin("tarih");
				break;
			}
			// The pending amount is total entries minus deliveries, floored at zero so
			// over-delivery never gives a negative quantity.
			return (sonTarih, Math.Max(0M, girisToplam - satir));
		}

		public static void HareketYaz(CY.Veri.Uygulama app, CY.Veri.Kayit h)
		{
			// Movements with no material, zero or negative quantity, or an unknown material are
			// dropped without error.
			if (CY.Veri.Cevir.Bos(h["malzeme_id"]) || CY.Veri.Cevir.Ondalik(h["miktar_kg"]) <= 0 || Pb.Bul(app, "malzeme", h["malzeme_id"]) == null) { return; }
			h["miktar_kg"] = Pb.Yuvarla(CY.Veri.Cevir.Ondalik(h["miktar_kg"]), 2);
			h["birim_maliyet"] = Pb.Yuvarla(CY.Veri.Cevir.Ondalik(h["birim_maliyet"]), 2);
			// Written inside IcIcinde so the movement hooks allow a sourced record and keep its
			// source fields.
			Pb.IcIcinde(() => app.Kaydet("stok_hareket", h, null, null, new CY.Veri.KaydetSecenek { Sessiz = true, Denetim = false }));
		}

		public static void HareketSil(CY.Veri.Uygulama app, string kaynakTuru, long kaynakId)
		{
			List<long> mIdler = app.Db.KolonTam("SELECT DISTINCT `malzeme_id` FROM `stok_hareket` WHERE `kaynak_turu` = ? AND `kaynak_id` = ?", kaynakTuru, kaynakId);
			if (mIdler.Count == 0) { return; }
			// Entries that moved the average cost (the rule in HareketSonra) are first taken back
			// out of it, so posting the document again does not blend its price in twice. Example:
			// 100 kg at 20 plus 100 kg at 10 averages 15; taking out the second gives
			// (200 × 15 − 100 × 10) / 100 = 20.
			foreach (CY.Veri.Kayit g in app.Db.Satirlar("SELECT `malzeme_id`, SUM(`miktar_kg`) AS `kg`, SUM(`miktar_kg` * `birim_maliyet`) AS `deger` FROM `stok_hareket` WHERE `kaynak_turu` = ? AND `kaynak_id` = ? AND `yon` = 'giris' AND `birim_maliyet` > 0 AND COALESCE(`sahip_cari_id`, 0) = 0 AND `hareket_turu` NOT IN ('sayim_artis', 'giris_atik', 'giris_fason') GROUP BY `malzeme_id`", kaynakTuru, kaynakId))
			{
				CY.Veri.Kayit m = Pb.Bul(app, "malzeme", g["malzeme_id"]);
				decimal stok = Math.Max(0M, m?.Ondalik("stok_kg") ?? 0M), kalan = stok - g.Ondalik("kg");
				if (m != null && kalan > 0M) { app.Db.Guncelle("malzeme", new CY.Veri.Kayit { ["ortalama_maliyet_kg"] = Pb.Yuvarla((stok * m.Ondalik("ortalama_maliyet_kg") - g.Ondalik("deger")) / kalan, 2) }, m.Id); }
			}
			// Material ids are read before the delete so that each affected material's stock can
			// be recalculated afterwards.
			app.Db.Sorgu("DELETE FROM `stok_hareket` WHERE `kaynak_turu` = ? AND `kaynak_id` = ?", kaynakTuru, kaynakId);
			foreach (long m in mIdler) { Pb.StokYenile(app, m); }
		}

		public static CY.Veri.Kayit HareketOnce(CY.Veri.Kayit h, CY.Veri.Kayit eski, CY.Veri.Uygulama app)
		{
			if (eski != null)
			{
				// kaynaklı kayda el atılmaz — dahili yazımda (_ic) atlanır
				if ((eski.MetinVeyaNull("kaynak_turu") ?? "elle") != "elle" && !Pb.Ic)
				{
					string kNo = eski.MetinVeyaNull("kaynak_no");
					throw new CY.Veri.Hata("Bu hareket " + (string.IsNullOrEmpty(kNo) ? "bir belge" : kNo) + " kaydından otomatik oluştu; düzenlemek için kaynak belgeyi değiştirin.");
				}
			}
			// Only a new movement made outside an internal write is forced to manual, with no
			// source.
			if (eski == null && !Pb.Ic) { h["kaynak_turu"] = "elle"; h["kaynak_id"] = null; h["kaynak_no"] = null; }
			string turu = h.Metin("hareket_turu");
			h["yon"] = (Pb.GirisTurleri.Contains(turu) ? "giris" : "cikis");
			if (turu == "cikis_atik_teslim")
			{
				if (CY.Veri.Cevir.Bos(h["atik_alici_id"]) || Pb.Metin(h["motat_form_no"]).Length == 0) { throw new CY.Veri.Hata("Atık tesliminde lisanslı alıcı firma ve MoTAT taşıma formu numarası zorunludur."); }
			}
			CY.Veri.Kayit m = Pb.Bul(app, "malzeme", h["malzeme_id"]);
			if (m != null) { if (!Pb.Sayi(h["birim_maliyet"]).HasValue) { h["birim_maliyet"] = m.Ondalik("ortalama_maliyet_kg"); } }
			if (m != null && turu == "cikis_atik_teslim" && m.Metin("sinif") != "atik") { throw new CY.Veri.Hata("Atık teslimi yalnızca atık sınıfındaki malzemeler için yapılır."); }
			return h;
		}

		public static void HareketSonra(CY.Veri.Kayit h, CY.Veri.Kayit eski, CY.Veri.Uygulama app)
		{
			long mIdn = h.Tam("malzeme_id");
			CY.Veri.Kayit m = Pb.Bul(app, "malzeme", mIdn);
			string turu = h.Metin("hareket_turu");
			// The average is moved only by a new, priced, own-stock entry. Count gains, waste
			// entries and toll-processing entries are left out, as is any movement with an owner
			// account, because they carry no purchase cost.
			if (m != null && eski == null && h.Metin("yon") == "giris" && h.Ondalik("birim_maliyet") > 0 && CY.Veri.Cevir.Bos(h["sahip_cari_id"]) && !(turu == "sayim_artis" || turu == "giris_atik" || turu == "giris_fason"))
			{
				decimal stok = Math.Max(0M, m.Ondalik("stok_kg"));
				decimal miktar = h.Ondalik("miktar_kg");
				// Weighted average cost, with negative stock counted as zero. Example: 100 kg at
				// 10 plus 50 kg at 16 gives 1800 / 150 = 12. The 0.0001 floor only prevents
				// division by zero.
				decimal maliyet = (stok * m.Ondalik("ortalama_maliyet_kg") + miktar * h.Ondalik("birim_maliyet")) / Math.Max(0.0001M, stok + miktar);
				CY.Veri.Kayit ort = new CY.Veri.Kayit { ["ortalama_maliyet_kg"] = Pb.Yuvarla(maliyet, 2) };
				if (turu == "giris_alim") { ort["son_alis_fiyati_kg"] = h.Ondalik("birim_maliyet"); }
				app.Db.Guncelle("malzeme", ort, mIdn);
			}
			// Stock is recalculated after the cost update, because the average above reads stok_kg
			// from before this movement. If the material changed on edit, the old material is
			// recalculated too.
			Pb.StokYenile(app, mIdn);
			if (eski != null && eski.Tam("malzeme_id") != mIdn) { Pb.StokYenile(app, eski.Tam("malzeme_id")); }
		}

		public static void HareketSilOnce(CY.Veri.Kayit h, CY.Veri.Uygulama app)
		{
			if ((h.MetinVeyaNull("kaynak_turu") ?? "elle") != "elle" && !Pb.Ic) { string kNo = h.MetinVeyaNull("kaynak_no"); throw new CY.Veri.Hata("Bu hareket " + (string.IsNullOrEmpty(kNo) ? "bir belge" : kNo) + " kaydından otomatik oluştu; silmek için kaynak belgeyi değiştirin."); }
		}

		public static CY.Veri.Kayit AtikMalzeme(CY.Veri.Uygulama app, string tip)
		{
			return app.Listele("malzeme", new CY.Veri.Kosul { ["tip"] = tip, ["aktif"] = 1 }, "id ASC", 1, 0).FirstOrDefault();
		}

		public static CY.Veri.Kayit MalzemeOnce(CY.Veri.Kayit m, CY.Veri.Kayit eski, CY.Veri.Uygulama app)
		{
			m["kod"] = CY.Veri.Tr.TrBuyuk(Pb.Metin(m["kod"]));
			if (m.Metin("tip").StartsWith("atik_", StringComparison.Ordinal) && m.Metin("sinif") != "atik") { throw new CY.Veri.Hata("Atık tipindeki malzemenin sınıfı \"Atık\" olmalıdır."); }
			decimal toplam = 0M; foreach ((string alan, string _a) in Pb.Elementler)
			{
				toplam += Math.Max(0M, m.Ondalik(alan));
			}
			// Allows 0.5 above 100 for analysis rounding; negative values count as zero.
			if (toplam > 100.5M) { throw new CY.Veri.Hata("Element analizlerinin toplamı %100'ü aşamaz (girilen: %" + Pb.Yuzde(toplam, 2) + ")."); }
			return m;
		}

		public static string KimlikMaskeli(CY.Veri.Kayit k)
		{
			string v = new string((Pb.Metin(k["vkn_tckn"]) ?? "").Where(char.IsDigit).ToArray());
			if (v.Length == 0) { return ""; }
			if (v.Length != 11) { return v; }
			// Only 11-digit numbers are masked, showing the first 3 and last 2 digits. Other
			// lengths come back unmasked.
			return v.Substring(0, 3) + "******" + v.Substring(v.Length - 2);
		}

		/// <summary>
		/// cari_turu is a comma list; wrapping it in commas makes a type match whole entries only.
		/// </summary>
		public static bool CariTuru(CY.Veri.Kayit cari, string tur)
			{ return ("," + cari.Metin("cari_turu") + ",").Contains("," + tur + ","); }

		public static decimal FasonBakiye(CY.Veri.Uygulama app, long cariId, decimal fireYuzde)
		{
			decimal giris = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `hareket_turu` = 'giris_fason' AND `sahip_cari_id` = ?", cariId);
			decimal kalan = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar_kg`),0) FROM `stok_hareket` WHERE `hareket_turu` = 'cikis_satis' AND `sahip_cari_id` = ?", cariId);
			decimal sevk = Pb.FasonSevkKg(app, cariId);
			// Balance is toll material received minus what left as sales, minus shipments grossed
			// up for loss. Example: 1000 in, 0 out, 500 shipped at 2% gives 1000 − 510 = 490,
			// rounded to one decimal.
			return Pb.Yuvarla(giris - kalan - sevk * (1M + fireYuzde / 100M), 1);
		}

		public static decimal FasonSevkKg(CY.Veri.Uygulama app, long cariId)
		{
			return app.Db.DegerOndalik("SELECT COALESCE(SUM(sk.`toplam_kg`),0) FROM `sevkiyat_kalem` sk JOIN `sevkiyat` sv ON sv.`id` = sk.`sevkiyat_id` JOIN `siparis` s ON s.`id` = sv.`siparis_id` WHERE s.`fason_mi` = 1 AND sv.`cari_id` = ? AND sv.`tur` = 'sevk' AND COALESCE(sv.`durum`, '') != 'iptal'", cariId);
		}

		public static CY.Veri.Kayit CariOnce(CY.Veri.Kayit c, CY.Veri.Kayit eski, CY.Veri.Uygulama app)
		{
			if (Pb.CariTuru(c, "atik_firmasi") && Pb.Metin(c["atik_lisans_no"]).Length == 0) { throw new CY.Veri.Hata("Lisanslı atık firmasında çevre lisans numarası zorunludur."); }
			// yeni bireysel hurda satıcısında KDV uygulaması boş ya da normalse gider pusulası varsayılır
			if (eski == null && Pb.CariTuru(c, "hurda_saticisi") && c.Metin("kisi_turu") == "bireysel" && (Pb.Metin(c["kdv_uygulamasi"]) == "" || Pb.Metin(c["kdv_uygulamasi"]) == "normal")) { c["kdv_uygulamasi"] = "gider_pusulasi"; }
			return c;
		}

		/// <summary>
		/// Lines of an alloy template, in the order of Pb.AlasimSablonlari: element, min, target,
		/// max, yield and the balance flag. Addition materials are left empty.
		/// </summary>
		static List<CY.Veri.Kayit> SablonKalemleri(string sablon)
		{
			return Pb.AlasimSablonlari[sablon].Select(s => new CY.Veri.Kayit { ["element"] = s.el, ["min_yuzde"] = s.min, ["hedef_yuzde"] = s.hd, ["max_yuzde"] = s.max, ["verim_yuzde"] = s.vm, ["kalan_mi"] = s.zr ? 1 : 0 }).ToList();
		}

		public static CY.Veri.Kayit AlasimOnce(CY.Veri.Kayit a, CY.Veri.Kayit eski, CY.Veri.Uygulama app, List<CY.Veri.Kayit> kalemler)
		{
			// şablonlu alaşım boş kalem listesiyle kaydedilirse kalemler şablondan gelir; kalem hiç verilmediyse (null) AlasimSonra doldurur
			string sablon = Pb.Metin(a["sablon"]);
			if (kalemler != null && kalemler.Count == 0 && Pb.AlasimSablonlari.ContainsKey(sablon)) { kalemler.AddRange(Pb.SablonKalemleri(sablon)); }
			return a;
		}

		public static void AlasimSonra(CY.Veri.Kayit a, CY.Veri.Uygulama app)
		{
			string sablon = Pb.Metin(a["sablon"]);
			// A templated alloy left with no stored lines gets them through a nested save of the
			// lines; its AlasimOnce then sees lines and its AlasimSonra finds them stored, so it
			// stops there.
			if (!Pb.AlasimSablonlari.ContainsKey(sablon) || app.Kalemler("alasim", a.Id).Count > 0) { return; }
			app.Kaydet("alasim", new CY.Veri.Kayit(), a.Id, Pb.SablonKalemleri(sablon), new CY.Veri.KaydetSecenek { Sessiz = true, Denetim = false });
		}

		public static CY.Veri.Kayit ParcaOnce(CY.Veri.Kayit p, CY.Veri.Kayit eski, CY.Veri.Uygulama app)
		{
			string tip = p.Metin("fiyat_tipi");
			// adet fiyatlı parçada kg fiyatı tutulmaz; kg fiyatlıda birim fiyat = kg fiyatı × net ağırlık (FiyatUygula gibi)
			if (tip == "adet_sabit") { p["kg_fiyat"] = null; }
			else if (p.Ondalik("kg_fiyat") > 0M) { p["birim_fiyat"] = Pb.Yuvarla(p.Ondalik("kg_fiyat") * p.Ondalik("net_agirlik_kg"), 2); }
			// Expected yield is net weight × cavities over the mould pour weight, with at least one
			// cavity, as in TeklifKalemHesapla. Example: 6.2 kg × 4 over 33 kg gives 75.2 %. Without
			// a pour weight it stays empty.
			decimal kalip = p.Ondalik("kalip_dokum_agirligi_kg");
			p["beklenen_randiman_yuzde"] = kalip > 0M ? (object)Pb.Yuvarla(p.Ondalik("net_agirlik_kg") * Math.Max(1L, p.Tam("goz_sayisi")) / kalip * 100M, 1) : null;
			// model sayacı: devir kalıp + parçanın dökümleri; formdan gelen değer alınmaz
			p["toplam_kalip"] = p.Tam("devir_kalip") + (eski == null ? 0L : app.Db.DegerTam("SELECT COALESCE(SUM(`kalip_adedi`),0) FROM `dokum_kayit` WHERE `parca_id` = ?", eski.Id));
			return p;
		}

		public static CY.Veri.Kayit ModelHareketOnce(CY.Veri.Kayit h, CY.Veri.Kayit eski, CY.Veri.Uygulama app)
		{
			CY.Veri.Kayit p = Pb.Bul(app, "parca", h["parca_id"]);
			if (p == null) { return h; }
			// model sahibi girilmemişse parçanın müşterisidir (emanet tutanağında basılır)
			if (CY.Veri.Cevir.Bos(h["cari_id"])) { h["cari_id"] = p["cari_id"]; }
			return h;
		}

		public static void ModelHareketSonra(CY.Veri.Kayit h, CY.Veri.Uygulama app)
		{
			long parcaId = h.Tam("parca_id");
			// Only the part's latest movement, by date and then id, sets the pattern state and
			// shelf, so a movement entered late with an older date does not undo a newer one.
			if (app.Db.DegerTam("SELECT `id` FROM `model_hareket` WHERE `parca_id` = ? ORDER BY `tarih` DESC, `id` DESC LIMIT 1", parcaId) != h.Id) { return; }
			string durum = h.Metin("tur") switch { "teslim_alma" or "tamirden_donus" => "kullanima_hazir", "tamire_gonderim" => "tamirde", "musteriye_iade" => "musteriye_iade", "imha" => "hurda", _ => null };
			// yeni raf konumu girildiyse parçaya yazılır
			string raf = Pb.Metin(h["raf_konumu"]);
			if (durum == null && raf.Length == 0) { return; }
			CY.Veri.Kayit degisim = new CY.Veri.Kayit();
			if (durum != null) { degisim["model_durum"] = durum; }
			if (raf.Length > 0) { degisim["raf_konumu"] = raf; }
			app.Db.Guncelle("parca", degisim, parcaId);
		}

		public static CY.Veri.Kayit EkipmanOnce(CY.Veri.Kayit e, CY.Veri.Kayit eski, CY.Veri.Uygulama app)
		{
			// sonraki tarih = son işlem tarihi + periyot (ay); biri eksikse girilen sonraki tarih olduğu gibi kalır
			DateTime? son = CY.Veri.Cevir.Tarih(e["son_islem_tarihi"]);
			long periyot = e.Tam("periyot_ay");
			if (son.HasValue && periyot > 0) { e["sonraki_tarih"] = son.Value.AddMonths((int)periyot).ToString("yyyy-MM-dd", Pb.Inv); }
			return e;
		}

		public static string EkipmanRengi(CY.Veri.Kayit e, CY.Veri.Uygulama app)
		{
			if (!e.Bool("aktif")) { return "gri"; }
			string renk = null;
			// Days left run from today to the next date: overdue is red, 30 days or fewer yellow.
			if (!CY.Veri.Cevir.Bos(e["sonraki_tarih"]))
			{
				int kalan = CY.Veri.Tr.GunFarki(CY.Veri.Tr.Bugun(), e["sonraki_tarih"]);
				if (kalan < 0) { return "kirmizi"; }
				if (kalan <= 30) { renk = "sari"; }
			}
			// Furnace lining uses the thresholds of PartiSonra and PanoUyarilar: red at the batch
			// limit, yellow from 90 % of it. A red lining outranks a yellow date.
			long limit = e.Tam("astar_parti_limiti");
			if (e.Metin("tur") == "firin" && limit > 0)
			{
				int sayac = Pb.AstarSayaci(app, e);
				if (sayac >= limit) { return "kirmizi"; }
				if (sayac >= limit * 0.9M) { renk = "sari"; }
			}
			return renk;
		}
	}
}
