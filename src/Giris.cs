/*
 * Program entry point: passes a new PotaBasiSektoru and the arguments to Baslat.Calistir,
 * returning its result as the exit code.
 */
using System;
using CY.Arayuz;
using CY.Veri;

namespace PotaBasi;

public static class Giris
{
    /// <summary>
    /// Main runs in a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args) => Baslat.Calistir(new PotaBasiSektoru(), args);
}
