// Stand-in for the CY platform's application object (namespace CY.Veri): records through the
// schema and the registry's hooks, settings, action log, users and rights, files and mail.
using System.Globalization;
using System.IO;
using System.Net.Mail;
using System.Security.Cryptography;
using CY.Arayuz;

namespace CY.Veri;

public class Uygulama : IDisposable
{
    public Veritabani Db { get; }
    public Sema Sema { get; }
    public Davranis Davranis { get; }
    public Kimlik Kimlik { get; }
    public Posta Posta { get; }
    public string VeritabaniYolu { get; }
    /// <summary>Messages given with Bildir: (tur, mesaj).</summary>
    public List<(string Tur, string Mesaj)> Bildirimler { get; } = new();
    public event Action<string, string> Bildirildi;
    private int _sessiz;

    public Uygulama(string veritabaniYolu, Sema sema, Davranis davranis)
    {
        VeritabaniYolu = veritabaniYolu;
        Sema = sema;
        Davranis = davranis ?? new Davranis();
        Db = new Veritabani(veritabaniYolu);
        Kimlik = new Kimlik(this);
        Posta = new Posta(this);
        TablolariKur();
    }

    public void Dispose() => Db.Dispose();

    private void TablolariKur()
    {
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `kullanici` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `ad_soyad` TEXT, `eposta` TEXT UNIQUE, `sifre_ozeti` TEXT, `rol` TEXT, `aktif` INTEGER DEFAULT 1)");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `islem_log` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `zaman` TEXT, `kullanici_id` INTEGER, `islem` TEXT, `tablo` TEXT, `kayit_id` INTEGER, `bilgi` TEXT)");
        foreach (var t in Sema.Tablolar.Values)
        {
            var kolonlar = new List<(string Ad, string Tur)>();
            if (t.Ust != null)
                kolonlar.Add((t.Ust + "_id", "INTEGER"));
            kolonlar.AddRange(t.Alanlar.Values.Select(a => (a.Ad, a.SqlTuru)));
            Db.Sorgu("CREATE TABLE IF NOT EXISTS `" + t.Ad + "` (`id` INTEGER PRIMARY KEY AUTOINCREMENT" + string.Concat(kolonlar.Select(k => ", `" + k.Ad + "` " + k.Tur)) + ")");
            // Columns added to the schema later are added to an existing database.
            var mevcutKolonlar = Db.Kolonlar(t.Ad);
            foreach (var k in kolonlar.Where(k => !mevcutKolonlar.Contains(k.Ad)))
                Db.Sorgu("ALTER TABLE `" + t.Ad + "` ADD COLUMN `" + k.Ad + "` " + k.Tur);
        }
    }

    public VarlikTanimi Varlik(string tablo) =>
        Sema.Tablolar.TryGetValue(tablo, out var v) ? v : throw new Hata("Tanımsız tablo: " + tablo);

    // ------------------------------------------------------------------ records
    public Kayit Bul(string tablo, long id) => id <= 0 ? null : Db.Satir("SELECT * FROM `" + tablo + "` WHERE `id` = ?", id);

    public List<Kayit> Kalemler(string tablo, long id)
    {
        var kalem = Varlik(tablo).KalemTablosu;
        return kalem == null ? new List<Kayit>() : Db.Satirlar("SELECT * FROM `" + kalem + "` WHERE `" + tablo + "_id` = ? ORDER BY `id`", id);
    }

    public List<Kayit> Listele(string tablo, Kosul k, string sira = null, int limit = 0, int atla = 0)
    {
        var p = new List<object>();
        var sql = "SELECT * FROM `" + tablo + "`" + Where(k, p);
        sira ??= Sema.Tablolar.TryGetValue(tablo, out var v) ? v.Sira : null;
        if (!string.IsNullOrWhiteSpace(sira))
            sql += " ORDER BY " + sira;
        if (limit > 0 || atla > 0)
            sql += " LIMIT " + (limit > 0 ? limit : -1) + " OFFSET " + Math.Max(0, atla);
        return Db.Satirlar(sql, p.ToArray());
    }

    public int Say(string tablo, Kosul k)
    {
        var p = new List<object>();
        return (int)Db.DegerTam("SELECT COUNT(*) FROM `" + tablo + "`" + Where(k, p), p.ToArray());
    }

    private static string Where(Kosul k, List<object> p)
    {
        if (k == null || k.Count == 0)
            return "";
        var parcalar = new List<string>();
        foreach (var (anahtar, deger) in k)
        {
            var bosluk = anahtar.IndexOf(' ');
            var alan = "`" + (bosluk < 0 ? anahtar : anahtar[..bosluk]) + "`";
            var op = bosluk < 0 ? "=" : anahtar[(bosluk + 1)..].Trim();
            if (op == "ara")
            {
                // Search: the text anywhere in the value (e.g. in a comma-separated list of choices).
                parcalar.Add("COALESCE(" + alan + ", '') LIKE ?");
                p.Add("%" + Cevir.Metin(deger) + "%");
            }
            else if (deger is System.Collections.IEnumerable liste and not string)
            {
                var ogeler = liste.Cast<object>().ToList();
                var degil = op == "not in";
                if (ogeler.Count == 0)
                    parcalar.Add(degil ? "1 = 1" : "1 = 0");
                else
                {
                    parcalar.Add((degil ? "COALESCE(" + alan + ", '') NOT IN (" : alan + " IN (") + string.Join(", ", ogeler.Select(_ => "?")) + ")");
                    p.AddRange(ogeler);
                }
            }
            else if (deger == null)
                parcalar.Add(alan + (op == "!=" ? " IS NOT NULL" : " IS NULL"));
            else
            {
                parcalar.Add(op == "!=" ? "(" + alan + " IS NULL OR " + alan + " != ?)" : alan + " " + op + " ?");
                p.Add(deger);
            }
        }
        return " WHERE " + string.Join(" AND ", parcalar);
    }

    /// <summary>
    /// Saves a record: with an id the given fields are laid over the stored record, without one it
    /// is an insert with defaults. In one transaction: formulas, KaydetOnce hooks, formulas again,
    /// checks, document number, write, lines (replaced when given, kept when null), KaydetSonra.
    /// </summary>
    public long Kaydet(string tablo, Kayit kayit, long? id = null, IEnumerable<Kayit> kalemler = null, KaydetSecenek secenek = null)
    {
        secenek ??= new KaydetSecenek();
        var tanim = Varlik(tablo);
        long sonuc = 0;
        if (secenek.Sessiz)
            _sessiz++;
        try
        {
            Db.Islem(() =>
            {
                var eski = id is > 0 ? Bul(tablo, id.Value) ?? throw new Hata(tanim.Tekil + " kaydı bulunamadı.") : null;
                var k = eski?.Kopya() ?? new Kayit();
                foreach (var a in kayit.Alanlar.Where(a => a != "id"))
                    k[a] = kayit[a];
                if (eski == null)
                {
                    Varsayilanlar(tablo, k);
                    if (tanim.Alanlar.ContainsKey("olusturan_id") && Cevir.Bos(k["olusturan_id"]))
                        k["olusturan_id"] = Kimlik.KullaniciId;
                }
                else
                    k.Id = eski.Id;
                var satirlar = kalemler?.ToList();
                if (satirlar != null)
                    foreach (var s in satirlar)
                        Varsayilanlar(tanim.KalemTablosu, s);
                // Without new lines the sums run over the stored ones, read once.
                var hesapSatirlari = satirlar ?? (eski != null ? Kalemler(tablo, eski.Id) : new List<Kayit>());
                Hesapla(tanim, k, hesapSatirlari, satirlar != null);
                if (Davranis.OnceKancalari.TryGetValue(tablo, out var onceler))
                    foreach (var f in onceler)
                        k = f(k, eski, this, satirlar) ?? k;
                Hesapla(tanim, k, hesapSatirlari, satirlar != null);
                if (secenek.Denetim)
                    Denetle(tanim, k);
                if (eski == null && tanim.BelgeNo is { } no && Cevir.Bos(k[no.Alan]))
                    k[no.Alan] = BelgeNumarasi(tablo, no.Alan, no.Onek);
                var yazilacak = new Kayit();
                foreach (var a in k.Alanlar.Where(tanim.Alanlar.ContainsKey))
                    yazilacak[a] = k[a];
                if (eski == null)
                    k.Id = Db.Ekle(tablo, yazilacak);
                else
                    Db.Guncelle(tablo, yazilacak, eski.Id);
                sonuc = k.Id;
                if (satirlar != null && tanim.KalemTablosu != null)
                {
                    var kt = Varlik(tanim.KalemTablosu);
                    Db.Sorgu("DELETE FROM `" + kt.Ad + "` WHERE `" + tablo + "_id` = ?", k.Id);
                    foreach (var s in satirlar)
                    {
                        var satir = new Kayit { [tablo + "_id"] = k.Id };
                        foreach (var a in s.Alanlar.Where(kt.Alanlar.ContainsKey))
                            satir[a] = s[a];
                        s.Id = Db.Ekle(kt.Ad, satir);
                        s[tablo + "_id"] = k.Id;
                    }
                }
                if (Davranis.SonraKancalari.TryGetValue(tablo, out var sonralar))
                    foreach (var f in sonralar)
                        f(k, eski, this, satirlar);
                if (secenek.Denetim && !secenek.Sessiz)
                    KayitEkle(eski == null ? "ekle" : "guncelle", tablo, k.Id);
            });
        }
        finally
        {
            if (secenek.Sessiz)
                _sessiz--;
        }
        return sonuc;
    }

    public void Sil(string tablo, long id)
    {
        var tanim = Varlik(tablo);
        Db.Islem(() =>
        {
            var k = Bul(tablo, id);
            if (k == null)
                return;
            if (!Kimlik.Izin(tablo, "yaz"))
                throw new Hata(tanim.Baslik + " için yazma yetkiniz yok.");
            if (Davranis.SilOnceKancalari.TryGetValue(tablo, out var onceler))
                foreach (var f in onceler)
                    f(k, this);
            if (tanim.KalemTablosu != null)
                Db.Sorgu("DELETE FROM `" + tanim.KalemTablosu + "` WHERE `" + tablo + "_id` = ?", id);
            Db.Sorgu("DELETE FROM `" + tablo + "` WHERE `id` = ?", id);
            if (Davranis.SilSonraKancalari.TryGetValue(tablo, out var sonralar))
                foreach (var f in sonralar)
                    f(k, this);
            KayitEkle("sil", tablo, id);
        });
    }

    private void Varsayilanlar(string tablo, Kayit k)
    {
        if (tablo == null || !Sema.Tablolar.TryGetValue(tablo, out var tanim))
            return;
        foreach (var a in tanim.Alanlar.Values.Where(a => a.Varsayilan != null && Cevir.Bos(k[a.Ad])))
            k[a.Ad] = a.Varsayilan;
        if (Davranis.Varsayilanlar.TryGetValue(tablo, out var l))
            foreach (var (alan, deger) in l.Where(x => Cevir.Bos(k[x.Alan])))
                k[alan] = deger(this);
    }

    /// <summary>Schema formulas: line formulas, then header sums of lines, then header formulas.</summary>
    private void Hesapla(VarlikTanimi tanim, Kayit k, List<Kayit> satirlar, bool satirlarYeni)
    {
        if (tanim.KalemTablosu != null && satirlarYeni)
            foreach (var s in satirlar)
                FormulUygula(Varlik(tanim.KalemTablosu), s);
        foreach (var a in tanim.Alanlar.Values.Where(a => a.Toplam != null))
            k[a.Ad] = satirlar.Sum(s => Cevir.Ondalik(s[a.Toplam]));
        FormulUygula(tanim, k);
    }

    private static void FormulUygula(VarlikTanimi tanim, Kayit k)
    {
        foreach (var a in tanim.Alanlar.Values.Where(a => a.Hesap != null))
            k[a.Ad] = Formul.Hesapla(a.Hesap, k) is { } d ? Math.Round(d, a.Basamak ?? 4, MidpointRounding.AwayFromZero) : null;
    }

    private void Denetle(VarlikTanimi tanim, Kayit k)
    {
        if (!Kimlik.Izin(tanim.Ad, "yaz"))
            throw new Hata(tanim.Baslik + " için yazma yetkiniz yok.");
        foreach (var a in tanim.Alanlar.Values.Where(a => a.Zorunlu && Cevir.Bos(k[a.Ad])))
            throw new Hata(a.Baslik + " alanı boş bırakılamaz.");
    }

    private string BelgeNumarasi(string tablo, string alan, string onek)
    {
        var bas = onek + "-" + Saat.Bugun.Year.ToString(CultureInfo.InvariantCulture) + "-";
        var i = Db.DegerTam("SELECT COUNT(*) FROM `" + tablo + "` WHERE `" + alan + "` LIKE ?", bas + "%");
        string no;
        do
            no = bas + (++i).ToString("0000", CultureInfo.InvariantCulture);
        while (Db.DegerTam("SELECT COUNT(*) FROM `" + tablo + "` WHERE `" + alan + "` = ?", no) > 0);
        return no;
    }

    // ------------------------------------------------------------------ display
    public string GorunumAdi(string tablo, long id)
    {
        var k = Sema.Tablolar.ContainsKey(tablo) ? Bul(tablo, id) : null;
        if (k == null)
            return "";
        var tanim = Varlik(tablo);
        var parcalar = tanim.Gorunum.Select(a => Goster(tablo, a, k[a])).Where(s => s.Length > 0).ToList();
        return parcalar.Count > 0 ? string.Join(" ", parcalar) : tanim.Tekil + " #" + id;
    }

    public string Goster(string tablo, string alan, object deger)
    {
        if (Cevir.Bos(deger))
            return "";
        if (!Sema.Tablolar.TryGetValue(tablo, out var t) || !t.Alanlar.TryGetValue(alan, out var a))
            return Cevir.Metin(deger);
        var s = Cevir.Metin(deger);
        return a.Tur switch
        {
            "secim" => a.Secenekler.TryGetValue(s, out var e) ? e : s,
            "coklu" => string.Join(", ", s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => a.Secenekler.TryGetValue(x, out var e) ? e : x)),
            "ref" => a.Hedef != null ? GorunumAdi(a.Hedef, Cevir.Tam(deger)) : s,
            "bool" => Cevir.Bool(deger) ? "Evet" : "Hayır",
            "tarih" => Tr.TarihBicim(deger),
            "zaman" => Tr.TarihSaatBicim(deger),
            "ondalik" => Tr.SayiBicim(deger, a.Basamak ?? 2),
            "tam" => Tr.SayiBicim(deger),
            _ => s,
        };
    }

    public void Bildir(string tur, string mesaj)
    {
        if (_sessiz > 0)
            return;
        Bildirimler.Add((tur, mesaj));
        Bildirildi?.Invoke(tur, mesaj);
    }

    // ------------------------------------------------------------------ settings and log
    public string Ayar(string anahtar, string varsayilan) => Db.DegerMetin("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar) ?? varsayilan;

    public void AyarYaz(string anahtar, string deger) =>
        Db.Sorgu("INSERT INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?) ON CONFLICT(`anahtar`) DO UPDATE SET `deger` = excluded.`deger`", anahtar, deger);

    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan) =>
        Tr.SayiCoz(Ayar(anahtar, "")) ?? varsayilan;

    public void KayitEkle(string islem, string tablo, long? id = null, string bilgi = null) =>
        Db.Sorgu("INSERT INTO `islem_log` (`zaman`, `kullanici_id`, `islem`, `tablo`, `kayit_id`, `bilgi`) VALUES (?, ?, ?, ?, ?, ?)",
            Tr.Simdi(), Kimlik.KullaniciId, islem, tablo, id, bilgi);

    // ------------------------------------------------------------------ users and files
    public long KullaniciOlustur(string adSoyad, string eposta, string sifre, string rol)
    {
        return Db.Ekle("kullanici", new Kayit { ["ad_soyad"] = adSoyad, ["eposta"] = eposta, ["sifre_ozeti"] = Kimlik.Ozet(sifre), ["rol"] = rol, ["aktif"] = 1 });
    }

    public string KullaniciAdi(long? id) => id is > 0 ? Db.DegerMetin("SELECT `ad_soyad` FROM `kullanici` WHERE `id` = ?", id.Value) ?? "" : "";

    public string DosyaKlasoru => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(VeritabaniYolu)) ?? ".", "dosyalar");

    public string DosyaYolu(string dosya) =>
        string.IsNullOrWhiteSpace(dosya) ? "" : Path.IsPathRooted(dosya) ? dosya : Path.Combine(DosyaKlasoru, dosya);
}

/// <summary>The signed-in user; with nobody signed in the program has full rights.</summary>
public class Kimlik
{
    private readonly Uygulama _app;
    private Kayit _kullanici;

    internal Kimlik(Uygulama app) => _app = app;

    public object Kullanici => _kullanici;
    public long? KullaniciId => _kullanici?.Id;
    public string Rol => _kullanici?.MetinVeyaNull("rol");
    public bool Yonetici => _kullanici == null || Rol == "yonetici";
    public string KullaniciAdSoyad => _kullanici?.MetinVeyaNull("ad_soyad");

    public bool GirisYap(string eposta, string sifre)
    {
        var k = _app.Db.Satir("SELECT * FROM `kullanici` WHERE `eposta` = ? AND `aktif` = 1", eposta);
        if (k == null || !Dogrula(sifre, k.Metin("sifre_ozeti")))
            return false;
        _kullanici = k;
        return true;
    }

    public void Cikis() => _kullanici = null;

    public bool RolIzinli(IEnumerable<string> roller) => Yonetici || roller.Contains(Rol);

    /// <summary>"oku" is open to every role; "yaz" follows the schema's role rights (line tables follow their header).</summary>
    public bool Izin(string tablo, string islem)
    {
        if (Yonetici || islem == "oku")
            return true;
        if (_app.Sema.Tablolar.TryGetValue(tablo, out var t) && t.Ust != null)
            tablo = t.Ust;
        return Rol != null && _app.Sema.Roller.TryGetValue(Rol, out var r) && (r.Yaz.Contains(tablo) || r.Yaz.Contains("*"));
    }

    internal static string Ozet(string sifre)
    {
        var tuz = RandomNumberGenerator.GetBytes(16);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre ?? "", tuz, 100_000, HashAlgorithmName.SHA256, 32);
        return Convert.ToBase64String(tuz) + ":" + Convert.ToBase64String(ozet);
    }

    private static bool Dogrula(string sifre, string kayitli)
    {
        var parca = kayitli.Split(':');
        if (parca.Length != 2)
            return false;
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre ?? "", Convert.FromBase64String(parca[0]), 100_000, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(ozet, Convert.FromBase64String(parca[1]));
    }
}

public record PostaEki(string Ad, byte[] Icerik, string Mime);

public class PostaSonucu
{
    public bool Ok { get; init; }
    public string Hata { get; init; } = "";
}

/// <summary>Mail through SMTP from the settings smtp_sunucu, smtp_port, smtp_kullanici, smtp_sifre, smtp_gonderen, smtp_ssl.</summary>
public class Posta
{
    private readonly Uygulama _app;
    internal Posta(Uygulama app) => _app = app;

    public bool HazirMi() => _app.Ayar("smtp_sunucu", "").Length > 0 && _app.Ayar("smtp_gonderen", "").Length > 0;

    public PostaSonucu Gonder(string kime, string konu, string html, string sablon, IEnumerable<PostaEki> ekler = null)
    {
        if (!HazirMi())
            return new PostaSonucu { Hata = "E-posta ayarları eksik (sunucu ve gönderen adresi)." };
        try
        {
            using var ileti = new MailMessage(_app.Ayar("smtp_gonderen", ""), kime, konu,
                "<html><body style=\"font-family:sans-serif\">" + html + "<hr><small>" + Tr.H(_app.Ayar("firma_adi", "")) + "</small></body></html>")
            { IsBodyHtml = true };
            foreach (var e in ekler ?? Enumerable.Empty<PostaEki>())
                ileti.Attachments.Add(new Attachment(new MemoryStream(e.Icerik), e.Ad, e.Mime));
            using var istemci = new SmtpClient(_app.Ayar("smtp_sunucu", ""), (int)Cevir.Tam(_app.Ayar("smtp_port", "587")))
            {
                EnableSsl = _app.Ayar("smtp_ssl", "1") != "0",
            };
            if (_app.Ayar("smtp_kullanici", "").Length > 0)
                istemci.Credentials = new System.Net.NetworkCredential(_app.Ayar("smtp_kullanici", ""), _app.Ayar("smtp_sifre", ""));
            istemci.Send(ileti);
            return new PostaSonucu { Ok = true };
        }
        catch (Exception e)
        {
            return new PostaSonucu { Hata = e.Message };
        }
    }
}
