// TEMPORARY declarations so src compiles while issue 3 is written; each member moves to its real place and leaves this file.
using CY.Veri;
namespace PotaBasi;
public static partial class Pb
{
    static int _ic;
    static List<long>? _sevkEskiLotlar;
    static (List<long> Lotlar, long SiparisId)? _sevkSilinen;
    public static string Dilim(Uygulama app, int saat) => throw new NotImplementedException();
    public static double DilimFiyati(Uygulama app, string dilim, string? gun) => throw new NotImplementedException();
    public static Dictionary<string, double> AnalizDegerleri(Kayit analiz) => throw new NotImplementedException();
    public static DuzeltmeSonucu Duzeltme(Uygulama app, long alasimId, IReadOnlyDictionary<string, double> analiz, double siviKg, double? kapasiteKg) => throw new NotImplementedException();
    public static SarjSonucu SarjHesapla(Uygulama app, long alasimId, Dictionary<long, double> oranYuzde, double hedefSiviKg) => throw new NotImplementedException();
    public static TahminiAnalizSonucu TahminiAnaliz(Uygulama app, long alasimId, Dictionary<long, double> malzemeKg) => throw new NotImplementedException();
    public static decimal AlasimSiviMaliyeti(Uygulama app, long alasimId) => throw new NotImplementedException();
    public static void SiparisYenile(Uygulama app, long siparisId) => throw new NotImplementedException();
}
