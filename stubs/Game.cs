/*
 * Stand-in for the game's own classes (global namespace), which can't be had here: plain data with
 * only the members that src/ and the example use. RoundManager draws with AnomalyRandom as the
 * game does; its nav mesh, its own scrap spawn and its sync to the clients are plain stand-ins
 * that print what they get.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class ItemGroup : ScriptableObject
{
}

public class Item : ScriptableObject
{
    public string itemName;
    public int minValue;
    public int maxValue;
    public bool twoHanded;
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
    public float verticalOffset;
    public GameObject spawnPrefab;
    public Vector3 restingRotation;
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public bool spawnEnemiesAndScrap = true;
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public int minScrap;
    public int maxScrap;
}

public class RandomScrapSpawn : MonoBehaviour
{
    public ItemGroup spawnableItems;
    public bool spawnUsed;
    public bool spawnedItemsCopyPosition;
    public Transform spawnWithParent;
    public float itemSpawnRange;
}

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public float fallTime;
    public int scrapValue;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public SelectableLevel[] levels;
    public bool isChallengeFile;

    private void Awake() => Instance = this;

    // The ship starting; the plug-in adds its work after it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }
    public SelectableLevel currentLevel;
    public System.Random AnomalyRandom;
    public float scrapValueMultiplier = 1f;
    public float scrapAmountMultiplier = 1f;
    public int currentDungeonType;
    public int increasedScrapSpawnRateIndex = -1;
    public NavMeshHit navHit;

    private void Awake() => Instance = this;

    public int GetRandomWeightedIndex(int[] weights)
    {
        int draw = AnomalyRandom.Next(0, weights.Sum(w => Math.Max(0, w)));
        for (int i = 0; i < weights.Length; i++)
        {
            draw -= Math.Max(0, weights[i]);
            if (draw < 0)
            {
                return i;
            }
        }
        return AnomalyRandom.Next(0, weights.Length); // all weights 0
    }

    // No nav mesh here: a point on the floor within range of the position.
    public Vector3 GetRandomNavMeshPositionInBoxPredictable(Vector3 pos, float range, NavMeshHit navHit, System.Random random)
    {
        return pos + new Vector3((float)(random.NextDouble() * 2 - 1) * range, 0f, (float)(random.NextDouble() * 2 - 1) * range);
    }

    // Hands the scrap values to the clients; here it prints what they would receive.
    public IEnumerator waitForScrapToSpawnToSync(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length; i++)
        {
            spawnedScrap[i].TryGet(out NetworkObject scrap);
            GrabbableObject item = scrap.GetComponent<GrabbableObject>();
            Console.WriteLine($"sync: {item.itemProperties.itemName} = {allScrapValue[i]} at {item.transform.position}");
        }
        Console.WriteLine($"sync: {spawnedScrap.Length} items, total {allScrapValue.Sum()}");
        yield break;
    }

    // The game's own scrap spawn, which the plug-in replaces.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        Console.WriteLine("The game's own scrap spawn ran.");
    }
}
