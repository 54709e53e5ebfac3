/*
 * Lets the local player pull a defibrillator into hand with a key and put it away again with a
 * second press, without using an inventory slot. A request goes to the server, either directly on
 * the host or as a named message. The server reuses a defib this player already holds among the
 * spawned objects, or spawns one owned by the requester. It then equips it locally and sends every
 * other client the player index and network id so each peer equips the same object itself. Message
 * handlers are registered in StartOfRound.Start, and Harmony prefixes stop the stock drop paths
 * from dropping the held defib.
 */
using System;
using System.Collections;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace StandaloneDefibrillator;

[HarmonyPatch]
internal static class Defib
{
    /// <summary>
    /// Declared non-null with null!, so it must hold the defibrillator Item before ServerSpawn
    /// reads its spawnPrefab.
    /// </summary>
    internal static Item item = null!;
    internal static InputAction key = null!;

    /// <summary>
    /// Starts at -10 so the first press passes the 2-second cooldown: Time.time - (-10) is at least
    /// 10.
    /// </summary>
    private static float requestedAt = -10f;

    /// <summary>
    /// Looked up once by name and invoked through reflection in Unequip and EquipWhenSpawned.
    /// </summary>
    private static readonly MethodInfo switchToItemSlot =
        AccessTools.Method(typeof(PlayerControllerB), "SwitchToItemSlot");
    private static readonly MethodInfo setSpecialGrabAnimationBool =
        AccessTools.Method(typeof(PlayerControllerB), "SetSpecialGrabAnimationBool");

    /// <summary>
    /// Every peer registers these same names in RegisterHandlers, so a send only reaches code that
    /// uses the same string.
    /// </summary>
    private const string MsgRequest = "StandaloneDefib.Request";
    private const string MsgEquip = "StandaloneDefib.Equip";
    private const string MsgUnequip = "StandaloneDefib.Unequip";
    private const string MsgUnequipFx = "StandaloneDefib.UnequipFx";

    private static NetworkManager Net => NetworkManager.Singleton;
    private static bool HoldingDefib(PlayerControllerB p) => p.currentlyHeldObjectServer is DefibrillatorScript;

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Update))]
    [HarmonyPostfix]
    private static void LocalTick(PlayerControllerB __instance)
    {
        var p = __instance;
        // The postfix runs for every PlayerControllerB, but only the local player's controller
        // reacts, and only on the frame the key goes down.
        if (p != GameNetworkManager.Instance?.localPlayerController || !key.WasPressedThisFrame())
            return;
        if (Net == null || !Net.IsConnectedClient)
            return;
        if (!p.isPlayerControlled || p.isPlayerDead || p.inTerminalMenu || p.isTypingChat
            || p.quickMenuManager.isMenuOpen || p.isGrabbingObjectAnimation
            || p.inSpecialInteractAnimation || p.activatingItem)
            return;

        // A second press toggles off: the hand changes locally first, and then the server is told
        // so it can relay the change.
        if (HoldingDefib(p))
        {
            Unequip(p);
            if (Net.IsServer)
                RelayUnequip(NetworkManager.ServerClientId);
            else
                Send(MsgUnequip, NetworkManager.ServerClientId, _ => { });
            return;
        }

        // The cooldown guards only spawn requests. With a press at t=5, a press at t=6.5 is
        // ignored and one at t=7.1 goes through.
        if (p.twoHanded || p.isClimbingLadder || Time.time - requestedAt < 2f)
            return;
        requestedAt = Time.time;
        if (Net.IsServer)
            ServerSpawn(NetworkManager.ServerClientId);
        else
            Send(MsgRequest, NetworkManager.ServerClientId, _ => { });
    }

    // Handlers -- registered when the round starts

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    private static void RegisterHandlers()
    {
        var m = Net.CustomMessagingManager;
        if (Net.IsServer)
        {
            m.RegisterNamedMessageHandler(MsgRequest, (sender, _) => ServerSpawn(sender));
            m.RegisterNamedMessageHandler(MsgUnequip, (sender, _) => RelayUnequip(sender));
        }
        // MsgRequest and MsgUnequip are handled only on the server, while the two handlers below
        // run on every peer.
        m.RegisterNamedMessageHandler(MsgEquip, (_, r) =>
        {
            // The read order, int then ulong, must match the write order in ServerSpawn.
            r.ReadValueSafe(out int index);
            r.ReadValueSafe(out ulong id);
            Equip(index, id);
        });
        m.RegisterNamedMessageHandler(MsgUnequipFx, (_, r) =>
        {
            r.ReadValueSafe(out int index);
            Unequip(Player(index));
        });
    }

    private static void Send(string msg, ulong to, Action<FastBufferWriter> write)
    {
        // 16 bytes holds the largest payload, an int plus a ulong (12 bytes).
        using var w = new FastBufferWriter(16, Allocator.Temp);
        write(w);
        Net.CustomMessagingManager.SendNamedMessage(msg, to, w);
    }

    private static void SendToClients(string msg, ulong except, Action<FastBufferWriter> write)
    {
        // Skips the server, which already acted locally, and the excluded client.
        foreach (var id in Net.ConnectedClientsIds)
            if (id != NetworkManager.ServerClientId && id != except)
                Send(msg, id, write);
    }

    private static PlayerControllerB Player(int index) => StartOfRound.Instance.allPlayerScripts[index];

    private static void ServerSpawn(ulong sender)
    {
        // Senders without a player index are ignored.
        if (!StartOfRound.Instance.ClientPlayerList.TryGetValue(sender, out int index))
            return;
        var p = Player(index);
        if (p.isPlayerDead || HoldingDefib(p))
            return;

        // The player's pocketed defib comes back, so presses don't leave more spawned.
        var defib = Net.SpawnManager.SpawnedObjects.Values.Select(o => o.GetComponent<DefibrillatorScript>())
            .FirstOrDefault(d => d != null && d.playerHeldBy == p);
        if (defib == null)
        {
            defib = UnityEngine.Object.Instantiate(item.spawnPrefab, p.transform.position + Vector3.up,
                Quaternion.identity, StartOfRound.Instance.propsContainer).GetComponent<DefibrillatorScript>();
            defib.fallTime = 0f;
            // The requester owns the spawned object.
            defib.NetworkObject.SpawnWithOwnership(sender);
        }
        ulong id = defib.NetworkObjectId;

        // The server equips in its own world first, because SendToClients never sends to the
        // server.
        Equip(index, id);
        SendToClients(MsgEquip, NetworkManager.ServerClientId, w => { w.WriteValueSafe(index); w.WriteValueSafe(id); });
    }

    private static void RelayUnequip(ulong sender)
    {
        if (!StartOfRound.Instance.ClientPlayerList.TryGetValue(sender, out int index))
            return;
        // A host sender already unequipped in LocalTick. The sender is also left out of the fx
        // broadcast for the same reason.
        if (sender != NetworkManager.ServerClientId)
            Unequip(Player(index));
        SendToClients(MsgUnequipFx, sender, w => w.WriteValueSafe(index));
    }

    // Equip -- each peer resolves the network object itself and puts it in the player's hand

    private static void Equip(int index, ulong id) =>
        Player(index).StartCoroutine(EquipWhenSpawned(Player(index), id));

    private static IEnumerator EquipWhenSpawned(PlayerControllerB p, ulong id)
    {
        NetworkObject? no = null;
        // Polls for up to about 3 seconds of frame time until the id appears in the spawn table,
        // then gives up if it never does.
        for (float t = 0; t < 3f && !Net.SpawnManager.SpawnedObjects.TryGetValue(id, out no); t += Time.deltaTime)
            yield return null;
        if (no == null)
            yield break;

        var d = no.GetComponent<DefibrillatorScript>();
        // Waits until propColliders is set, then one extra frame, before touching the item.
        while (d != null && d.propColliders == null)
            yield return null;
        yield return null;

        if (d == null || p.isPlayerDead)
            yield break;

        // The local player's own view uses localItemHolder, while other peers use
        // serverItemHolder.
        d.parentObject = p == GameNetworkManager.Instance.localPlayerController
            ? p.localItemHolder : p.serverItemHolder;
        d.isHeld = true;
        d.hasHitGround = false;
        d.isInFactory = p.isInsideFactory;
        d.EnablePhysics(false);
        d.attached = true;

        // pocket whatever is in hand
        var held = p.currentlyHeldObjectServer;
        // Whatever was in hand is pocketed rather than dropped, so it stays in its slot.
        if (held != null)
        {
            held.playerHeldBy = p;
            // Only the owning peer calls SetSpecialGrabAnimationBool.
            if (p.IsOwner)
                setSpecialGrabAnimationBool.Invoke(p, [false, held]);
            held.PocketItem();
        }

        d.playerHeldBy = p;
        d.EquipItem();
        if (p.IsOwner)
            setSpecialGrabAnimationBool.Invoke(p, [true, d]);

        if (held != null)
        {
            // The two-handed switch trigger fires if either the old item or the defib uses a
            // two-handed animation.
            if (d.itemProperties.twoHandedAnimation || held.itemProperties.twoHandedAnimation)
            {
                p.playerBodyAnimator.ResetTrigger("SwitchHoldAnimationTwoHanded");
                p.playerBodyAnimator.SetTrigger("SwitchHoldAnimationTwoHanded");
            }
            p.playerBodyAnimator.ResetTrigger("SwitchHoldAnimation");
            p.playerBodyAnimator.SetTrigger("SwitchHoldAnimation");
        }

        p.twoHandedAnimation = d.itemProperties.twoHandedAnimation;
        p.twoHanded = d.itemProperties.twoHanded;
        p.playerBodyAnimator.SetBool("GrabValidated", true);
        p.playerBodyAnimator.SetBool("cancelHolding", false);
        p.isHoldingObject = true;
        // Equip never writes the defib into ItemSlots. HoldingDefib tests this field alone.
        p.currentlyHeldObjectServer = d;
    }

    // Unequip -- hand transition only, no despawn

    private static void Unequip(PlayerControllerB p)
    {
        // Calls SwitchToItemSlot on the slot already selected, passing null as its second
        // argument.
        if (HoldingDefib(p))
            switchToItemSlot.Invoke(p, [p.currentItemSlot, null]);
    }

    // Stock drop paths are blocked while the defib is held

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Discard_performed))]
    [HarmonyPrefix]
    private static bool BlockDropKey(PlayerControllerB __instance) => !HoldingDefib(__instance);

    /// <summary>
    /// Returning false skips the original method whenever a defib is in hand.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DiscardHeldObject))]
    [HarmonyPrefix]
    private static bool BlockDrop(PlayerControllerB __instance) => !HoldingDefib(__instance);

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DropAllHeldItems))]
    [HarmonyPrefix]
    private static void BeforeDropAll(PlayerControllerB __instance)
    {
        var p = __instance;
        if (!HoldingDefib(p))
            return;
        // The defib is pocketed and the current slot's item is restored as the held object, so the
        // drop-all that follows works on the slot item and not on the defib.
        p.currentlyHeldObjectServer.PocketItem();
        p.currentlyHeldObjectServer = p.ItemSlots[p.currentItemSlot];
    }
}
