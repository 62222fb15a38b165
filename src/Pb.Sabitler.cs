/*
 * Holds the shared constants and result types of the foundry melting module. These are the alloy
 * templates with per-element limits and yields, the element code-to-symbol table, the status and
 * entry-type lists, the defect codes with their categories, and the certificate names. Sembol is
 * built from Elementler during static initialization, so it depends on the order of the field
 * declarations. The classes and records at the end only carry results, apart from the tariff
 * indexer. In each alloy template, exactly one element, the last, has kalan true with null min,
 * hedef and max, and every element code used in a template also appears in Elementler.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using CY.Veri;

namespace PotaBasi;

/// <summary>
/// Pota başı — dökümhane ergitme modülünün sabitleri ve sonuç tipleri.
/// </summary>
public static partial class Pb
{
    /// <summary>
    /// Alaşım şablonları:   element, min, hedef, max, verim, kalan
    /// </summary>
    public static readonly Dictionary<string, (string element, double? min, double? hedef, double? max, double verim, bool kalan)[]> AlasimSablonlari
        = new(StringComparer.Ordinal)
        {
            ["gri_250"] = new[] {
                ("c", (double?)3.1, (double?)3.3, (double?)3.5, 92.0, false), ("si", (double?)1.7, (double?)1.95, (double?)2.2, 95.0, false),
                ("mn", (double?)0.5, (double?)0.65, (double?)0.8, 90.0, false), ("p", null, (double?)0.05, (double?)0.1, 100.0, false),
                ("s", null, (double?)0.08, (double?)0.12, 100.0, false), ("cr", null, (double?)0.1, (double?)0.25, 95.0, false),
                ("cu", null, (double?)0.3, (double?)0.6, 100.0, false), ("fe", null, null, null, 100.0, true)},
            ["sfero_400"] = new[] {
                ("c", (double?)3.5, (double?)3.65, (double?)3.8, 92.0, false), ("si", (double?)2.3, (double?)2.55, (double?)2.8, 95.0, false),
                ("mn", null, (double?)0.25, (double?)0.35, 90.0, false), ("p", null, (double?)0.03, (double?)0.05, 100.0, false),
                ("s", null, (double?)0.012, (double?)0.02, 100.0, false), ("mg", (double?)0.03, (double?)0.045, (double?)0.06, 45.0, false),
                ("cu", null, (double?)0.1, (double?)0.3, 100.0, false), ("fe", null, null, null, 100.0, true)},
            ["celik_gsc25"] = new[] {
                ("c", (double?)0.18, (double?)0.21, (double?)0.23, 90.0, false), ("si", (double?)0.3, (double?)0.45, (double?)0.6, 90.0, false),
                ("mn", (double?)0.5, (double?)0.7, (double?)0.8, 85.0, false), ("p", null, (double?)0.02, (double?)0.03, 100.0, false),
                ("s", null, (double?)0.015, (double?)0.025, 100.0, false), ("cr", null, (double?)0.1, (double?)0.3, 95.0, false),
                ("ni", null, (double?)0.1, (double?)0.4, 100.0, false), ("mo", null, (double?)0.03, (double?)0.12, 100.0, false),
                ("fe", null, null, null, 100.0, true)},
            ["alsi7mg"] = new[] {
                ("si", (double?)6.5, (double?)7.0, (double?)7.5, 98.0, false), ("mg", (double?)0.25, (double?)0.35, (double?)0.45, 80.0, false),
                ("fe", null, (double?)0.12, (double?)0.19, 100.0, false), ("cu", null, (double?)0.02, (double?)0.05, 100.0, false),
                ("mn", null, (double?)0.03, (double?)0.1, 100.0, false), ("zn", null, (double?)0.03, (double?)0.07, 100.0, false),
                ("ti", (double?)0.08, (double?)0.15, (double?)0.25, 90.0, false), ("al", null, null, null, 100.0, true)},
            ["cuzn39pb3"] = new[] {
                ("cu", (double?)57.0, (double?)58.0, (double?)59.0, 99.0, false), ("pb", (double?)2.5, (double?)3.0, (double?)3.5, 97.0, false),
                ("fe", null, (double?)0.3, (double?)0.5, 100.0, false), ("sn", null, (double?)0.15, (double?)0.3, 100.0, false),
                ("ni", null, (double?)0.1, (double?)0.3, 100.0, false), ("al", null, (double?)0.02, (double?)0.05, 100.0, false),
                ("zn", null, null, null, 95.0, true)},
            ["cusn10"] = new[] {
                ("sn", (double?)9.0, (double?)10.0, (double?)11.0, 98.0, false), ("zn", null, (double?)0.2, (double?)0.5, 90.0, false),
                ("pb", null, (double?)0.5, (double?)1.0, 100.0, false), ("ni", null, (double?)0.5, (double?)2.0, 100.0, false),
                ("p", null, (double?)0.1, (double?)0.2, 90.0, false), ("fe", null, (double?)0.1, (double?)0.2, 100.0, false),
                ("cu", null, null, null, 100.0, true)},
        };

    /// <summary>
    /// Passing this instead of the current culture keeps the decimal separator as a dot, so 3.3
    /// formats as "3.3" rather than the "3,3" produced under a Turkish culture.
    /// </summary>
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Sembol is built from this array by a field initializer further down. Initializers in one
    /// file run in textual order, so moving this array below Sembol would leave it null at that
    /// point and fail type initialization. Each kk must stay unique, because a repeated code makes
    /// ToDictionary throw.
    /// </summary>
    public static readonly (string kk, string sembol)[] Elementler = new[]
    {
        ("c", "C"), ("si", "Si"), ("mn", "Mn"), ("p", "P"), ("s", "S"),
        ("cr", "Cr"), ("ni", "Ni"), ("mo", "Mo"), ("cu", "Cu"), ("mg", "Mg"),
        ("al", "Al"), ("zn", "Zn"), ("pb", "Pb"), ("sn", "Sn"), ("fe", "Fe"), ("ti", "Ti"),
    };

    /// <summary>
    /// kk (kimyasal kod) → sembol.
    /// </summary>
    public static readonly Dictionary<string, string> Sembol = Elementler.ToDictionary(e => e.kk, e => e.sembol, StringComparer.Ordinal);

    /// <summary>
    /// "Açık parti" = ergimede olanlar.
    /// </summary>
    public static readonly string[] AcikParti = { "planlandi", "ergitiliyor", "dokumde" };

    /// <summary>
    /// "Açık sipariş" = henüz üretim/sevk tamam değil.
    /// </summary>
    public static readonly string[] AcikSiparis = { "acik", "uretimde", "kismi_sevk" };

    /// <summary>
    /// This is a plain array, so a Contains check is linear and case-sensitive under default string
    /// equality.
    /// </summary>
    public static readonly string[] GirisTurleri = { "giris_devir", "giris_alim", "giris_fason", "giris_donus", "giris_atik", "sayim_artis" };

    /// <summary>
    /// kod tam kimlik (`x99` = Diğer).
    /// </summary>
    public static readonly Dictionary<string, string> HataKodlari = new(StringComparer.Ordinal)
    {
        ["k01"] = "K01 Kum kalıntısı", ["k02"] = "K02 Kalıp kayması", ["k03"] = "K03 Kalıp göçmesi",
        ["m01"] = "M01 Maça kayması", ["m02"] = "M02 Maça kırığı", ["m03"] = "M03 Maça gazı",
        ["e01"] = "E01 Gaz boşluğu", ["e02"] = "E02 Cüruf kalıntısı", ["e03"] = "E03 Analiz dışı",
        ["d01"] = "D01 Soğuk birleşme", ["d02"] = "D02 Eksik dolum", ["d03"] = "D03 Çekinti",
        ["d04"] = "D04 Sıcak yırtılma",
        ["t01"] = "T01 Temizleme hasarı", ["t02"] = "T02 Ölçü dışı",
        ["i01"] = "I01 İşlemede çıkan", ["x99"] = "X99 Diğer",
    };

    /// <summary>
    /// Ana kategori — hata kodunun ilk harfi.
    /// </summary>
    public static readonly Dictionary<string, string> HataKategorileri = new(StringComparer.Ordinal)
    {
        ["k"] = "Kalıp", ["m"] = "Maça", ["e"] = "Metal / ergitme", ["d"] = "Döküm",
        ["t"] = "Temizleme / ölçü", ["i"] = "İşleme", ["x"] = "Diğer",
    };

    /// <summary>
    /// Sertifika seçeneği → ad.
    /// </summary>
    public static readonly Dictionary<string, string> SertifikaAdlari = new(StringComparer.Ordinal)
    {
        ["yok"] = "İstenmiyor", ["en10204_2_2"] = "EN 10204 2.2", ["en10204_3_1"] = "EN 10204 3.1",
    };

    /// <summary>
    /// Holds one value per tariff period plus a total cost and a duration in minutes; the string
    /// indexer reads and writes the three period values.
    /// </summary>
    public sealed class TarifeDagilimi
    {
        /// <summary>
        /// Value for the "gunduz" tariff period.
        /// </summary>
        public double Gunduz { get; set; }
        /// <summary>
        /// Value for the "puant" tariff period.
        /// </summary>
        public double Puant { get; set; }
        /// <summary>
        /// Value for the "gece" tariff period, and for any unrecognised period name given to the
        /// indexer.
        /// </summary>
        public double Gece { get; set; }
        public double Maliyet { get; set; }
        public int Dakika { get; set; }
        /// <summary>
        /// Only the exact strings "gunduz" and "puant" select those periods, and any other key
        /// falls through to Gece. For example, d["Gunduz"] = 4 or d["aksam"] = 4 both write Gece,
        /// and a later d["x"] returns that same 4.
        /// </summary>
        public double this[string dilim] { get => dilim == "gunduz" ? Gunduz : dilim == "puant" ? Puant : Gece; set { if (dilim == "gunduz") Gunduz = value; else if (dilim == "puant") Puant = value; else Gece = value; } }
    }

    /// <summary>
    /// Collects the outcome of a chemical analysis check.
    /// </summary>
    public sealed class AnalizDegerlendirmesi
    {
        /// <summary>
        /// Stays null until a caller assigns it.
        /// </summary>
        public string Sonuc { get; set; }
        /// <summary>
        /// Get-only and created empty, so callers append to the list but cannot replace it.
        /// </summary>
        public List<string> Sapan { get; } = new();
        /// <summary>
        /// Like Sapan, this list can only be appended to.
        /// </summary>
        public List<string> Uyari { get; } = new();
        /// <summary>
        /// Declared as decimal while analysis values elsewhere in this file are double, so mixing
        /// the two needs an explicit conversion.
        /// </summary>
        public decimal? Ce { get; set; }
    }

    /// <summary>
    /// Record equality compares Analiz by reference, so two results with identical but separate
    /// dictionaries are not equal.
    /// </summary>
    public sealed record TahminiAnalizSonucu(
        double SarjKg,
        double SiviKg,
        Dictionary<string, double> Analiz,
        double Maliyet);

    /// <summary>
    /// Kg is double while BirimMaliyet is decimal, so computing a line cost needs a conversion
    /// between the two.
    /// </summary>
    public sealed record DuzeltmeOnerisi(
        long MalzemeId,
        string Ad,
        double Kg,
        string Tur,
        decimal BirimMaliyet,
        string Aciklama);

    /// <summary>
    /// The properties start empty or zero until a caller fills them.
    /// </summary>
    public sealed class DuzeltmeSonucu
    {
        public double SiviKg { get; set; }
        /// <summary>
        /// The default uses the ordinal comparer, so "c" and "C" are different keys. Assigning a
        /// new dictionary through the setter replaces that comparer with whatever the new instance
        /// uses.
        /// </summary>
        public Dictionary<string, double> Analiz { get; set; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Get-only, unlike Uyarilar, so suggestions can only be added in place.
        /// </summary>
        public List<DuzeltmeOnerisi> Oneriler { get; } = new();
        /// <summary>
        /// Settable, so it can be replaced by a caller's list as well as appended to.
        /// </summary>
        public List<string> Uyarilar { get; set; } = new();
        public int Iterasyon { get; set; }
        public bool Uygun { get; set; }
    }

    public sealed partial record SarjSonucu(
        double ToplamOran,
        double OrtalamaVerim,
        double SarjKg,
        Dictionary<long, double> Kalemler,
        TahminiAnalizSonucu Tahmin);
}
