using System.Windows;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace PotaBasi;

public static partial class Pb
{
	public sealed partial record SarjSonucu
	{
	}

	/// <summary>Disaridan donen iade ozeti: sevk, iade ve ppm.</summary>
	public sealed record DisRet(long Sevk, long Iade, long Ppm);

	/// <summary>Teklif degerleri: maliyet/kg, kg fiyati, birim fiyat ve tutar.</summary>
	public sealed record TeklifHesabi(decimal SiviMaliyetKg, decimal YenidenErgitmeKg, decimal Randiman,
		decimal MetalKg, decimal KaliplamaKg, decimal MacaKg, decimal DigerKg,
		decimal MaliyetKg, decimal KgFiyat, decimal BirimFiyat, decimal Tutar);

	/// <summary>Fiyat formulu hesabi: ortalamalar, yeni kg fiyati ve donem bilgisi.</summary>
	public sealed record FiyatHesabi(decimal? OrtEndeks, decimal? OrtKur, decimal? YeniKgFiyat, string Donem, string Eksik,
		decimal? DegisimYuzde, bool EsikAlti);

	/// <summary>Hurda alimlarindan stopaj hesabi.</summary>
	public sealed record HurdaVergisi(decimal KdvTutari, decimal TevkifEdilenKdv, decimal StopajTutari, decimal OdenecekTutar);
}
