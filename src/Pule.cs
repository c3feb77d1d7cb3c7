/*
 * Gives moons a configurable min/max credit pool. Przygotuj walks a list of levels and calls Dla
 * for those that spawn scrap. On first sight of a moon, Dla binds two config entries, seeding them
 * from Gra when the planet name matches. Otherwise it seeds them from ZDanych, which multiplies
 * the moon's item counts by the rarity-weighted item value from SredniaSztuka. The entries are
 * cached in _wpisy, so later calls only read and sanitise the current values.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace MoonScrap_Rework
{
    /// <summary>
    /// Pule wartości złomu (w kredytach) dla księżyców.
    /// Do konfiguracji trafia blok min/max dla księżyca.
    /// </summary>
    internal static class Pule
    {
        private static readonly Dictionary<string, (int Min, int Max)> Gra = new Dictionary<string, (int, int)>
        {
            // Domyślne pule księżyców gry (średnie vanilla v81), kluczami są nazwy księżyców.
            ["41 Experimentation"] = (252, 347),
            ["220 Assurance"] = (509, 587),
            ["56 Vow"] = (487, 568),
            ["61 March"] = (509, 626),
            ["20 Adamance"] = (566, 647),
            ["85 Rend"] = (1005, 1396),
            ["7 Dine"] = (2467, 3072),
            ["21 Offense"] = (537, 691),
            ["8 Titan"] = (1399, 1549),
            ["68 Artifice"] = (1520, 1753),
            ["44 Liquidation"] = (1422, 2235),
            ["5 Embrion"] = (568, 649),
        };

        // wpisy konfiguracji (pula robocza), utworzone raz przy pierwszym dotknięciu księżyca
        private static readonly Dictionary<string, (ConfigEntry<int> Min, ConfigEntry<int> Max)> _wpisy = new Dictionary<string, (ConfigEntry<int>, ConfigEntry<int>)>();

        public static void Przygotuj(IEnumerable<SelectableLevel> ksiezyce, float mnoznikWartosci)
        {
            foreach (SelectableLevel k in ksiezyce)
            {
                if (k != null && k.spawnEnemiesAndScrap && k.spawnableScrap.Count > 0)
                {
                    Dla(k, mnoznikWartosci);
                }
            }
        }

        /// <summary> Pula danego księżyca (posortowana: Min &lt;= Max), zrobienie wpisu konfiguracyjnego przy pierwszym dotknięciu. </summary>
        public static (int, int) Dla(SelectableLevel k, float mnoznikWartosci)
        {
            string klucz = Klucz(k.PlanetName);
            // The first call for a key fixes the defaults, and Bind keeps any value already saved
            // in the config file, so the defaults only matter for a new entry.
            if (!_wpisy.TryGetValue(klucz, out var e))
            {
                // Gra is looked up by the raw planet name, while the config keys use the sanitised
                // name.
                bool gra = Gra.TryGetValue(k.PlanetName, out var gotowa);
                var (min, max) = gra ? gotowa : ZDanych(k, mnoznikWartosci);
                e = (Plugin.Konfig.Bind("Pool", klucz + " - min", min,
                        $"Smallest scrap value pool on this moon (credits). {(gra ? "Default: vanilla v81 scrap averages." : "Modded moon - default calculated from its scrap count and scrap list on the first start.")}"),
                     Plugin.Konfig.Bind("Pool", klucz + " - max", max,
                        $"Largest scrap value pool on this moon (credits). {(gra ? "Default: vanilla v81 scrap averages." : "Modded moon - default calculated from its scrap count and scrap list on the first start.")}"));
                if (!gra)
                {
                    Plugin.Log.LogInfo($"Księżyc spoza gry: {k.PlanetName} — pula {min}–{max} kr ({k.minScrap}–{k.maxScrap - 1} szt. ze średnią z jego złomu).");
                }
                _wpisy[klucz] = e;
            }
            // A negative min becomes 0 and a max below min is raised to it; for example, min 500
            // and max 300 give (500, 500).
            int minP = Mathf.Max(0, e.Min.Value);
            int maxP = Mathf.Max(minP, e.Max.Value);
            return (minP, maxP);
        }

        // domyślna pula z danych księżyca: liczba sztuk razy średnia wartość sztuki
        private static (int, int) ZDanych(SelectableLevel k, float mnoznikWartosci)
        {
            float sr = SredniaSztuka(k, mnoznikWartosci);
            // The upper count is maxScrap - 1 but never below minScrap; for example, minScrap 8,
            // maxScrap 12 and an average of 40 give (320, 440).
            return (Mathf.RoundToInt(k.minScrap * sr), Mathf.RoundToInt(Mathf.Max(k.minScrap, k.maxScrap - 1) * sr));
        }

        // średnia wartość sztuki złomu na danym księżycu, ważona rzadkością przedmiotów
        public static float SredniaSztuka(SelectableLevel k, float mnoznikWartosci)
        {
            float sumaW = 0f, sumaWW = 0f;
            foreach (SpawnableItemWithRarity i in k.spawnableScrap)
            {
                if (i?.spawnableItem == null || i.rarity <= 0)
                {
                    continue;
                }
                sumaW += i.rarity;
                // Item values are drawn from minValue to maxValue - 1, so each mean is (min + max
                // - 1) / 2. For example, rarity 30 with 20..41 (mean 30) and rarity 10 with 60..81
                // (mean 70) at multiplier 1 average (900 + 700) / 40 = 40.
                sumaWW += i.rarity * (i.spawnableItem.minValue + i.spawnableItem.maxValue - 1) / 2f * mnoznikWartosci;
            }
            // With no usable item the average is 0, which gives a modded moon a (0, 0) default
            // pool.
            return sumaW > 0f ? sumaWW / sumaW : 0f;
        }

        // bezpieczny klucz do configu (bez znaków specjalnych)
        private static string Klucz(string s)
        {
            // Each listed character becomes an underscore before trimming, so the planet name can
            // serve as a config key.
            foreach (char c in "=\n\t\\\"'[]")
            {
                s = s.Replace(c, '_');
            }
            return s.Trim();
        }
    }
}
