/*
 * Replaces RoundManager.SpawnScrapInLevel with a value-driven spawn and pre-creates the pool
 * config entries when the ship starts. Spawnuj draws a target from the moon's pool, adds credits
 * for extra item counts and may switch to a round of one item type. It then spawns weighted random
 * items on map scrap nodes until their total value reaches the target. The spawned objects and
 * their values go to the game's sync coroutine, and if anything throws before the first item is
 * spawned, the prefix lets the original method run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace MoonScrap_Rework.Latki
{
    // Zastępuje spawn złomu gry spawnem aż do wypełnienia puli wartości
    [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
    internal static class SpawnZlomu
    {
        private static bool Prefix(RoundManager __instance)
        {
            try
            {
                Spawnuj(__instance);
                return false; // przejęte, oryginał zostaje pominięty
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Spawn według puli nie zadziałał, używam spawnu gry: {e}");
                return true; // awaria modu: spawn gry
            }
        }

        private static void Spawnuj(RoundManager rm)
        {
            SelectableLevel k = rm.currentLevel;
            System.Random rnd = rm.AnomalyRandom; // ten sam generator co w grze (synchronizacja graczy)
            Pule.Przygotuj(StartOfRound.Instance.levels, rm.scrapValueMultiplier); // wszystkie księżyce w grze

            // pula celu
            (int puleMin, int puleMax) = Pule.Dla(k, rm.scrapValueMultiplier);
            // Next excludes its upper bound, hence the +1 so that puleMax itself can be drawn.
            float cel = rnd.Next(puleMin, puleMax + 1) * rm.scrapAmountMultiplier;

            // Clamped to at least 1 so the credit conversion and the divisor in limitSzt stay
            // non-zero.
            float srednia = Mathf.Max(1f, Pule.SredniaSztuka(k, rm.scrapValueMultiplier));

            // dodatek gry ponad pulę: 6 sztuk dla typu lochu 4, w pliku wyzwania 10..29 sztuk,
            // przeliczony na kredyty średnią wartością sztuki
            int dodatekSzt = 0;
            if (rm.currentDungeonType == 4)
            {
                dodatekSzt += 6;
            }
            if (StartOfRound.Instance.isChallengeFile)
            {
                dodatekSzt += rnd.Next(10, 30);
            }
            // For example, 6 extra items at an average of 40 add 240 credits.
            float dodatek = dodatekSzt * srednia;
            cel += dodatek;

            // rzadka runda jednego przedmiotu (2 losowania jak w grze)
            int jedynyTyp = -1;
            // Draws 0..20 out of 500 start this round, a 21 in 500 chance.
            if (rnd.Next(0, 500) <= 20)
            {
                jedynyTyp = rnd.Next(0, k.spawnableScrap.Count);
                bool nadaje = false;
                // Up to two picked indices are checked for rarity of at least 5 and a one-handed
                // item. A new index is drawn after each failed check, so the index kept after two
                // failures is unchecked.
                for (int probka = 0; probka < 2; probka++)
                {
                    SpawnableItemWithRarity w = k.spawnableScrap[jedynyTyp];
                    if (w.rarity >= 5 && !w.spawnableItem.twoHanded)
                    {
                        nadaje = true;
                        break;
                    }
                    jedynyTyp = rnd.Next(0, k.spawnableScrap.Count);
                }
                // If no pick qualified, 60 of 100 outcomes cancel the round; otherwise the last
                // draw is kept.
                if (!nadaje && rnd.Next(0, 100) < 60)
                {
                    jedynyTyp = -1;
                }
            }

            int[] wagi = new int[k.spawnableScrap.Count];
            for (int i = 0; i < wagi.Length; i++)
            {
                // The index named by increasedScrapSpawnRateIndex gets weight 100 in place of its
                // rarity.
                wagi[i] = i == rm.increasedScrapSpawnRateIndex ? 100 : k.spawnableScrap[i].rarity;
            }

            // bezpiecznik liczby sztuk
            int limitSzt = Mathf.Max(Mathf.CeilToInt(cel / srednia * 3f), Mathf.Max(k.maxScrap, 1) * 3);

            // gniazda złomu na mapie
            RandomScrapSpawn[] gniazda = UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>();
            List<RandomScrapSpawn> uzyteMiejsca = new List<RandomScrapSpawn>();
            RandomScrapSpawn ostatnie = null;

            List<NetworkObjectReference> obiekty = new List<NetworkObjectReference>();
            List<int> wartosci = new List<int>();
            int suma = 0;
            int proby = 0;
            // Stops once the sum reaches the target, so the last item can overshoot it; skipped
            // attempts still count in proby.
            try
            {
                while (suma < cel && obiekty.Count < limitSzt && proby < limitSzt * 4)
                {
                    proby++;
                    int typ = jedynyTyp != -1 ? jedynyTyp : rm.GetRandomWeightedIndex(wagi);
                    Item zlom = k.spawnableScrap[typ].spawnableItem;
                    if (zlom == null)
                    {
                        continue;
                    }

                    // miejsca dopuszczone do przedmiotu (bez typów miejsc lub w rundzie jednego przedmiotu: wszystkie gniazda)
                    List<RandomScrapSpawn> miejsca = zlom.spawnPositionTypes != null && zlom.spawnPositionTypes.Count > 0 && jedynyTyp == -1
                        ? gniazda.Where(p => zlom.spawnPositionTypes.Contains(p.spawnableItems) && !p.spawnUsed).ToList()
                        : gniazda.ToList();
                    if (miejsca.Count == 0)
                    {
                        continue;
                    }

                    // bez powtarzania już użytych miejsc
                    if (uzyteMiejsca.Count > 0 && ostatnie != null && miejsca.Contains(ostatnie))
                    {
                        miejsca.RemoveAll(uzyteMiejsca.Contains);
                        if (miejsca.Count == 0)
                        {
                            uzyteMiejsca.Clear(); continue;
                        }
                    }

                    RandomScrapSpawn miejsce = miejsca[rnd.Next(0, miejsca.Count)];
                    ostatnie = miejsce;
                    uzyteMiejsca.Add(miejsce);

                    // pozycja sztuki
                    Vector3 pozycja;
                    if (miejsce.spawnedItemsCopyPosition) // gniazdo z kopiowaną pozycją
                    {
                        // Marking the node used keeps it out of the filtered candidate lists on later
                        // attempts.
                        miejsce.spawnUsed = true;
                        pozycja = miejsce.spawnWithParent != null ? miejsce.spawnWithParent.transform.position : miejsce.transform.position;
                    }
                    else
                    {
                        // Takes a nav-mesh point within the node's range using rnd, then lifts it by
                        // the item's vertical offset.
                        pozycja = rm.GetRandomNavMeshPositionInBoxPredictable(miejsce.transform.position, miejsce.itemSpawnRange, rm.navHit, rnd) + Vector3.up * zlom.verticalOffset;
                    }

                    // od teraz spawnowanie sztuki
                    GameObject spawn = UnityEngine.Object.Instantiate(zlom.spawnPrefab, pozycja, Quaternion.identity, null);
                    GrabbableObject przedmiot = spawn.GetComponent<GrabbableObject>();
                    przedmiot.transform.rotation = Quaternion.Euler(przedmiot.itemProperties.restingRotation);
                    przedmiot.fallTime = 0f;
                    // Next excludes maxValue and the cast truncates; for example, a range of 20..41
                    // drawing 30 at multiplier 0.4 gives 12.
                    int wartosc = (int)(rnd.Next(zlom.minValue, zlom.maxValue) * rm.scrapValueMultiplier);
                    if (jedynyTyp != -1)
                    {
                        wartosc = Mathf.Clamp(wartosc, 50, 170);
                    }
                    przedmiot.scrapValue = wartosc;
                    NetworkObject net = spawn.GetComponent<NetworkObject>();
                    net.Spawn(destroyWithScene: false);
                    obiekty.Add(net);
                    wartosci.Add(wartosc);
                    suma += wartosc;
                }
            }
            catch (Exception e) when (obiekty.Count > 0)
            {
                // Scrap already spawned stays and goes to the sync below, so the game's spawn must
                // not run as well; only a failure before the first item falls back to it.
                Plugin.Log.LogError($"Spawn według puli przerwany po {obiekty.Count} szt.: {e}");
            }

            // Reaching the limit takes priority in the log suffix; a shortfall from any other
            // cause, including the attempt cap, gets the spawn-spot note.
            string ukrocenie = obiekty.Count >= limitSzt
                ? $" (limit {limitSzt} szt.)"
                : suma < cel ? " (zabrakło miejsc spawnu)" : "";
            Plugin.Log.LogInfo($"{k.PlanetName}: pula {cel:0} kr (zakres {puleMin}–{puleMax}{(dodatek > 0f ? $", +{dodatek:0} za {dodatekSzt} szt. dodatku gry" : "")}), złom: {obiekty.Count} szt. za {suma} kr" +
                (jedynyTyp != -1 ? $", runda jednego przedmiotu ({k.spawnableScrap[jedynyTyp].spawnableItem.itemName})" : "") + ukrocenie + ".");

            // synchronizacja wartości złomu z klientami
            rm.StartCoroutine(rm.waitForScrapToSpawnToSync(obiekty.ToArray(), wartosci.ToArray()));
        }
    }

    // przygotowanie wpisów konfiguracji pul przy starcie statku
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class StartStatku
    {
        private static void Postfix(StartOfRound __instance)
        {
            RoundManager rm = RoundManager.Instance; // może być null
            // RoundManager.Instance may not exist yet, so 0.4 is used instead; because entries are
            // bound once, this multiplier fixes the modded-moon defaults.
            Pule.Przygotuj(__instance.levels, rm != null ? rm.scrapValueMultiplier : 0.4f);
        }
    }
}
