// Stand-in for LethalLib, the mod library that registers items and network prefabs with the game.
using UnityEngine;

namespace LethalLib.Modules;

public static class NetworkPrefabs
{
    public static readonly List<GameObject> prefabs = new();
    public static void RegisterNetworkPrefab(GameObject prefab) => prefabs.Add(prefab);
}

public static class Items
{
    public static readonly List<Item> items = new();
    public static void RegisterItem(Item item) => items.Add(item);
}

public static class Utilities { public static void FixMixerGroups(GameObject prefab) { } }
