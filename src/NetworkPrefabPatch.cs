/*
 * After NetworkManager's SetSingleton runs, a Harmony postfix builds a hidden GameObject that
 * persists across scene loads and gives it a NetworkObject. It sets the object's private
 * GlobalObjectIdHash by reflection to a hash of a fixed string, then registers it with the
 * singleton's prefab handler. Every peer hashes the same constant, so all of them get the same id.
 */
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

[HarmonyPatch(typeof(NetworkManager))]
static class NetworkPrefabPatch
{
    //The actual patch, which adds the new NetworkPrefab to the Network Manager.
    [HarmonyPostfix, HarmonyPatch("SetSingleton")]
    static void RegisterPrefab()
    {
        GameObject networkPrefab = new GameObject("VelneVex.TeltaRen Prefab");

        networkPrefab.hideFlags |= HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(networkPrefab);
        
        NetworkObject networkObject = networkPrefab.AddComponent<NetworkObject>();
        
        var globalObjectIdHashField =
            typeof(NetworkObject).GetField("GlobalObjectIdHash", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        globalObjectIdHashField.SetValue(networkObject, NetworkHash("VelneVex.TeltaRen"));

        NetworkManager.Singleton.PrefabHandler.AddNetworkPrefab(networkPrefab);
    }
    
    //Generic string hash function.
    internal static uint NetworkHash(string value)
    {
        // Multiplication binds tighter than XOR, so each step is (current * 31) ^ c, starting from
        // 17. For example, "ab" gives 527 ^ 97 = 622, then 19282 ^ 98 = 19248. Null returns 0 and
        // an empty string returns 17.
        return value != null ? value.Aggregate(17U, (current, c) => current * 31U ^ c) : 0U;
    }
}
