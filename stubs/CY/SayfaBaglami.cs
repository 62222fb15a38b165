// Stand-in for the CY platform's page context (namespace CY.Arayuz): the parameters a page or
// report was opened with; "v" and "id" name the record it was opened from.
using CY.Veri;

namespace CY.Arayuz;

public class SayfaBaglami
{
    public SayfaBaglami(string kod, IDictionary<string, string> parametreler = null, Action<SayfaBaglami> yenile = null)
    {
        Kod = kod;
        _yenile = yenile;
        if (parametreler != null)
            foreach (var (k, v) in parametreler)
                Parametreler[k] = v;
    }

    private readonly Action<SayfaBaglami> _yenile;

    /// <summary>The page or report key.</summary>
    public string Kod { get; }
    public Dictionary<string, string> Parametreler { get; } = new(StringComparer.Ordinal);
    public string Varlik => Al("v");
    public long? Id => Cevir.SayisalMi(Al("id")) ? Cevir.Tam(Al("id")) : null;

    public string Al(string anahtar) => Parametreler.TryGetValue(anahtar, out var v) ? v : null;

    public SayfaBaglami Parametre(string anahtar, string deger)
    {
        Parametreler[anahtar] = deger;
        return this;
    }

    /// <summary>Asks the window showing this page to draw it again with the current parameters.</summary>
    public void Yenile() => _yenile?.Invoke(this);

    /// <summary>Anonymous-object parameters become string parameters.</summary>
    public static Dictionary<string, string> Parametrele(object p)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        if (p is IDictionary<string, string> sozluk)
            foreach (var (k, v) in sozluk)
                d[k] = v;
        else if (p != null)
            foreach (var o in p.GetType().GetProperties())
                d[o.Name] = o.GetValue(p) switch
                {
                    var v when Cevir.Bos(v) => null,
                    System.Collections.IEnumerable liste and not string => string.Join(",", liste.Cast<object>().Select(Cevir.Metin)),
                    var v => Cevir.Metin(v),
                };
        return d;
    }
}
