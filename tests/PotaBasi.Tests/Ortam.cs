/*
 * Gives each test its own program, built by Baslat.Hazirla with a database file inside a fresh
 * temporary folder, and removes both when disposed.
 */
using CY.Arayuz;
using CY.Veri;
using PotaBasi;

namespace PotaBasi.Tests;

/// <summary>The program as Baslat prepares it, on a temporary database.</summary>
public sealed class Ortam : IDisposable
{
    /// <summary>
    /// The GUID makes the folder unique for each instance, so tests never share a database file.
    /// </summary>
    private readonly string _klasor = Path.Combine(Path.GetTempPath(), "pb-test-" + Guid.NewGuid().ToString("N"));
    public Uygulama App { get; }

    public Ortam()
    {
        App = Baslat.Hazirla(new PotaBasiSektoru(), new[] { Path.Combine(_klasor, "pb.db") });
    }

    public void Dispose()
    {
        App.Dispose();
        // The app is disposed before the folder is deleted, and an IOException from the delete is
        // ignored.
        try { Directory.Delete(_klasor, true); } catch (IOException) { }
    }
}
