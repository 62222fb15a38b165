using CY.Arayuz;
using CY.Veri;

namespace PotaBasi;

/// <summary>
/// Sektörün öz denetimleri: kodun kendi yorumlarındaki örnek hesaplar gerçek Pb metotlarından
/// geçirilir; ana pencere listeler ve çalıştırır.
/// </summary>
public static class PbTestler
{
    public static void Kaydet(Davranis d)
    {
        // 100 kWh, 30 dk gündüz + 90 dk puant: 25 kWh gündüz, 75 kWh puant.
        d.Test("Tarife dilimi dağılımı (25 / 75 kWh)", app =>
        {
            var puant = (int)app.SektorAyarOndalik("saat_puant", 17m);
            var bas = Saat.Bugun.AddHours(puant).AddMinutes(-30);
            var t = Pb.TarifeDagit(app, bas.ToString("yyyy-MM-dd HH:mm:ss", Pb.Inv), bas.AddMinutes(120).ToString("yyyy-MM-dd HH:mm:ss", Pb.Inv), 100);
            return Math.Abs(t.Gunduz + t.Gece - 25) < 1e-6 && Math.Abs(t.Puant - 75) < 1e-6 && t.Dakika == 120;
        });
        // Ara toplam 1000, %20 KDV, %70 tevkifat: ödenecek 1060; gider pusulası %2 stopaj: 980.
        d.Test("Hurda alımı tevkifat (1060) ve gider pusulası (980)", app =>
            Pb.HurdaVergi("tevkifatli", 1000m, 20m, 70m, 2m).OdenecekTutar == 1060m
            && Pb.HurdaVergi("gider_pusulasi", 1000m, 20m, 70m, 2m).OdenecekTutar == 980m);
        // %92 verimli 500 kg şarj: 460 kg sıvı metal.
        d.Test("Tahmini sıvı metal (500 kg × %92 = 460 kg)", app => GeriAlarak(app, () =>
        {
            var m = app.Db.Ekle("malzeme", new Kayit { ["kod"] = "OZDENETIM", ["ad"] = "Öz denetim", ["metal_verimi_yuzde"] = 92m });
            return Pb.TahminiSivi(app, new[] { new Kayit { ["malzeme_id"] = m, ["gercek_kg"] = 500m } }) == 460m;
        }));
        // C 3,4 · Si 2,1 · P 0,06: CE = 4,12.
        d.Test("Karbon eşdeğeri (CE 4,12)", app => GeriAlarak(app, () =>
        {
            var a = app.Db.Ekle("alasim", new Kayit { ["kod"] = "OZDENETIM", ["metal_grubu"] = "gri" });
            return Pb.AnalizDegerlendir(app, new Kayit { ["alasim_id"] = a, ["c"] = 3.4m, ["si"] = 2.1m, ["p"] = 0.06m }).Ce == 4.12m;
        }));
    }

    /// <summary>Denetimin yazdığı geçici kayıtlar işlem geri alınarak silinir.</summary>
    private static bool GeriAlarak(Uygulama app, Func<bool> denetim)
    {
        var sonuc = false;
        try
        {
            app.Db.Islem(() =>
            {
                sonuc = denetim();
                throw new OperationCanceledException();
            });
        }
        catch (OperationCanceledException)
        {
        }
        return sonuc;
    }
}
