// TEMPORARY declarations so src compiles while issue 4 is written; each member moves to its real place and leaves this file.
using CY.Veri;
namespace PotaBasi;
public static partial class Pb
{
    public static Kayit AlasimOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit> kalemler) => throw new NotImplementedException();
    public static void AlasimSonra(Kayit k, Uygulama app) => throw new NotImplementedException();
    public static Kayit ParcaOnce(Kayit k, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static Kayit ModelHareketOnce(Kayit k, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static void ModelHareketSonra(Kayit k, Uygulama app) => throw new NotImplementedException();
    public static Kayit SiparisOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit> kalemler) => throw new NotImplementedException();
    public static void SiparisSonra(Kayit k, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static void SiparisSilOnce(Kayit k, Uygulama app) => throw new NotImplementedException();
    public static Kayit IsEmriOnce(Kayit k, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static void IsEmriSonra(Kayit k, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static void IsEmriSilOnce(Kayit k, Uygulama app) => throw new NotImplementedException();
    public static long GerekliKalip(long adet, decimal hedefFireYuzde, long gozSayisi) => throw new NotImplementedException();
    public static Kayit EkipmanOnce(Kayit k, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static string? EkipmanRengi(Kayit k, Uygulama app) => throw new NotImplementedException();
    public static Kayit DokumOnce(Kayit k, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static void DokumSonra(Kayit k, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static void DokumSilOnce(Kayit k, Uygulama app) => throw new NotImplementedException();
    public static void DokumSilSonra(Kayit k, Uygulama app) => throw new NotImplementedException();
    public static bool KontrolGecikti(Kayit k, Uygulama app) => throw new NotImplementedException();
    public static bool FireAsimi(Uygulama app, Kayit k) => throw new NotImplementedException();
    public static double? Hedef(Kayit alasimKalem) => throw new NotImplementedException();
    public static bool AralikDisi(double deger, Kayit alasimKalem) => throw new NotImplementedException();
    public static FiyatHesabi? EndeksliKgFiyati(Uygulama app, Kayit parca) => throw new NotImplementedException();
}
