// Stand-in for the CY platform's database access (namespace CY.Veri) over one SQLite file:
// SQL runs as written (backticks, '?' placeholders bound in order), transactions nest.
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

public class Veritabani : IDisposable
{
    private readonly SqliteConnection _bag;
    private int _derinlik;

    public Veritabani(string yol)
    {
        _bag = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = yol, Pooling = false }.ToString());
        _bag.Open();
    }

    public void Dispose() => _bag.Dispose();

    /// <summary>Turns each '?' outside quoted literals and identifiers into @p0, @p1, …</summary>
    internal static string Hazirla(string sql)
    {
        var sb = new StringBuilder(sql.Length + 16);
        char? tirnak = null;
        var n = 0;
        foreach (var c in sql)
        {
            if (tirnak != null)
            {
                if (c == tirnak)
                    tirnak = null;
                sb.Append(c);
            }
            else if (c is '\'' or '"' or '`')
            {
                tirnak = c;
                sb.Append(c);
            }
            else if (c == '?')
                sb.Append("@p").Append(n++);
            else
                sb.Append(c);
        }
        return sb.ToString();
    }

    internal static object Baglanacak(object v) => v switch
    {
        null => DBNull.Value,
        bool b => b ? 1L : 0L,
        decimal d => (double)d,
        float f => (double)f,
        int i => (long)i,
        DateTime t => Cevir.Metin(t),
        Enum e => e.ToString(),
        _ => v,
    };

    private SqliteCommand Komut(string sql, object[] p)
    {
        var k = _bag.CreateCommand();
        k.CommandText = Hazirla(sql);
        for (var i = 0; i < (p?.Length ?? 0); i++)
            k.Parameters.AddWithValue("@p" + i, Baglanacak(p[i]));
        return k;
    }

    internal static object Okunan(object v) => v switch
    {
        DBNull => null,
        double d => double.IsFinite(d) && Math.Abs(d) < 7.9e27 ? (decimal)d : d,
        _ => v,
    };

    public object Deger(string sql, params object[] p)
    {
        using var k = Komut(sql, p);
        return Okunan(k.ExecuteScalar());
    }

    public long DegerTam(string sql, params object[] p) => Cevir.Tam(Deger(sql, p));
    public decimal DegerOndalik(string sql, params object[] p) => Cevir.Ondalik(Deger(sql, p));
    public string DegerMetin(string sql, params object[] p) => Deger(sql, p) is { } v && !Cevir.Bos(v) ? Cevir.Metin(v) : null;

    public List<Kayit> Satirlar(string sql, params object[] p)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        var liste = new List<Kayit>();
        while (r.Read())
        {
            var kayit = new Kayit();
            for (var i = 0; i < r.FieldCount; i++)
                kayit[r.GetName(i)] = Okunan(r.GetValue(i));
            liste.Add(kayit);
        }
        return liste;
    }

    public Kayit Satir(string sql, params object[] p) => Satirlar(sql, p).FirstOrDefault();

    public IEnumerable<object> Kolon(string sql, params object[] p)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        var liste = new List<object>();
        while (r.Read())
            liste.Add(Okunan(r.GetValue(0)));
        return liste;
    }

    public List<long> KolonTam(string sql, params object[] p) => Kolon(sql, p).Select(Cevir.Tam).ToList();

    public int Sorgu(string sql, params object[] p)
    {
        using var k = Komut(sql, p);
        return k.ExecuteNonQuery();
    }

    /// <summary>Writes the given fields of one row directly, without hooks.</summary>
    public void Guncelle(string tablo, Kayit degerler, long id)
    {
        var alanlar = degerler.Alanlar.Where(a => a != "id").ToList();
        if (alanlar.Count == 0)
            return;
        Sorgu("UPDATE `" + tablo + "` SET " + string.Join(", ", alanlar.Select(a => "`" + a + "` = ?")) + " WHERE `id` = ?",
            alanlar.Select(a => degerler[a]).Append(id).ToArray());
    }

    public long Ekle(string tablo, Kayit degerler)
    {
        var alanlar = degerler.Alanlar.Where(a => a != "id").ToList();
        Sorgu(alanlar.Count == 0
                ? "INSERT INTO `" + tablo + "` DEFAULT VALUES"
                : "INSERT INTO `" + tablo + "` (" + string.Join(", ", alanlar.Select(a => "`" + a + "`")) + ") VALUES (" + string.Join(", ", alanlar.Select(_ => "?")) + ")",
            alanlar.Select(a => degerler[a]).ToArray());
        return DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>Runs the action as one transaction; nested calls become savepoints. Any exception rolls back.</summary>
    public void Islem(Action islem)
    {
        var ad = "s" + (++_derinlik);
        Sorgu("SAVEPOINT " + ad);
        try
        {
            islem();
            Sorgu("RELEASE " + ad);
        }
        catch
        {
            Sorgu("ROLLBACK TO " + ad);
            Sorgu("RELEASE " + ad);
            throw;
        }
        finally
        {
            _derinlik--;
        }
    }

    /// <summary>The month (yyyy-MM) of a date or datetime column.</summary>
    public string AyIfadesi(string kolon) => "substr(" + kolon + ", 1, 7)";

    internal List<string> Kolonlar(string tablo) =>
        Satirlar("PRAGMA table_info(`" + tablo + "`)").Select(k => k.Metin("name")).ToList();
}
