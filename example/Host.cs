/*
 * Plays one side of a game from text commands. The constructor resets the static scene, creates
 * the network manager, loads the plug-in, builds a round of three players who each hold a
 * flashlight, and runs the first frame. Run turns a command into a key press, a player action, an
 * incoming message or a spawn. It then advances at least a second of frames and reports the
 * messages queued in the outbox and each player's state. All of this sits in static singletons, so
 * only the newest Host is live.
 */
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace StandaloneDefibrillator.Example;

// Does the mod loader's part and the game's. The host is client 0 and plays player 0; a client, client 1 and player 1.
public class Host
{
    /// <summary>
    /// Returned in place of a report when a command is unknown, empty or fails to parse, and then
    /// no frame runs.
    /// </summary>
    public const string Commands = "Commands: x, <Keyboard>/r, wait N, drop, use, die N [head|snip], land, leave, recv SENDER NAME [INDEX] [ID], spawn ID OWNER\n";

    public readonly StartOfRound Round;
    private readonly PlayerControllerB local;
    /// <summary>
    /// Looked up on each use because every Host makes a new NetworkManager; a cached one would read
    /// an older game's outbox.
    /// </summary>
    private static CustomMessagingManager Messages => NetworkManager.Singleton.CustomMessagingManager;

    public Host(bool client)
    {
        Scene.objects.Clear();
        Scene.routines.Clear();
        // Four frames to the second, so the default second is four frames and wait 1 runs eight.
        Time.deltaTime = 0.25f;
        // A fresh game has no patches yet.
        new Harmony(Plugin.PLUGIN_GUID).UnpatchAll(Plugin.PLUGIN_GUID);
        // Made before the plug-in, whose Awake the stub's AddComponent runs at once, so
        // NetworkManager.Singleton is already this one when Awake runs.
        new NetworkManager { IsServer = !client, LocalClientId = client ? 1UL : 0UL, ConnectedClientsIds = { 0, 1, 2 } };
        new GameObject().AddComponent<Plugin>();

        Round = StartOfRound.Instance = new GameObject().AddComponent<StartOfRound>();
        Round.allPlayerScripts = new PlayerControllerB[Round.livingPlayers = 3];
        for (int i = 0; i < 3; i++)
        {
            // Players 0 and 1 stand 2 m apart, player 2 further off.
            var body = new GameObject { name = "player " + i };
            body.transform.position = new Vector3(i * i * 2, 0, 0);
            // The new registry starts empty, so the players take ids 1 to 3 and the first object
            // spawned later gets 4.
            body.AddComponent<NetworkObject>().SpawnWithOwnership((ulong)i);
            // Client i controls player i, both in ClientPlayerList and at index i of
            // allPlayerScripts.
            var p = Round.allPlayerScripts[Round.ClientPlayerList[(ulong)i] = i] = body.AddComponent<PlayerControllerB>();
            var item = new GameObject { name = "flashlight" }.AddComponent<GrabbableObject>();
            (item.itemProperties, item.isHeld, item.playerHeldBy, p.isHoldingObject) = (new Item(), true, p, true);
            p.ItemSlots[0] = p.currentlyHeldObjectServer = item;
        }
        local = Round.allPlayerScripts[client ? 1 : 0];
        (GameNetworkManager.Instance = new GameObject().AddComponent<GameNetworkManager>()).localPlayerController = local;
        // The first frame, where StartOfRound's Start runs.
        Scene.Frame();
    }

    // A command and a second of frames; tells the messages sent and each player's state.
    public string Run(string line)
    {
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        float seconds = 1f;
        try
        {
            switch (a.FirstOrDefault())
            {
                case "wait": seconds += float.Parse(a[1]); break;
                case "drop": local.Discard_performed(); break;
                case "use": local.currentlyHeldObjectServer?.UseItemOnClient(); break;
                case "die": Die(Round.allPlayerScripts[int.Parse(a[1])], a.ElementAtOrDefault(2)); break;
                case "land" or "leave": Round.shipHasLanded = a[0] == "land"; break;
                case "recv":
                    // An int, then a ulong, in memory byte order: recv 0 StandaloneDefib.Equip 1 4
                    // hands over 010000000400000000000000, the same layout as the host's own
                    // Equip.
                    var w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp);
                    if (a.Length > 3)
                        w.WriteValueSafe(int.Parse(a[3]));
                    if (a.Length > 4)
                        w.WriteValueSafe(ulong.Parse(a[4]));
                    Messages.Receive(a[2], ulong.Parse(a[1]), w.ToArray());
                    break;
                case "spawn":
                    // Netcode's part: the prefab, under the server's id.
                    var no = UnityEngine.Object.Instantiate(NetworkPrefabs.prefabs.Last(), default, default, Round.propsContainer).GetComponent<NetworkObject>();
                    (no.NetworkObjectId, no.OwnerClientId) = (ulong.Parse(a[1]), ulong.Parse(a[2]));
                    NetworkManager.Singleton.SpawnManager.SpawnedObjects[no.NetworkObjectId] = no;
                    break;
                // Only a line of exactly one character gets the keyboard prefix, so x presses
                // <Keyboard>/x; a line starting with < is used whole as the control path.
                case [_] or ['<', ..]: InputAction.pressed = line.Length == 1 ? "<Keyboard>/" + line : line; break;
                default: return Commands;
            }
        }
        catch (SystemException)
        {
            return Commands;
        }
        // The press is cleared after the first frame, so it acts as one press rather than a held
        // key.
        for (float t = 0; t < seconds; t += Time.deltaTime, InputAction.pressed = null)
            Scene.Frame();

        var report = new StringBuilder();
        // The outbox is emptied after reporting, so each report lists only this command's
        // messages.
        Messages.outbox.ForEach(m => report.AppendLine($"sent {m.name} to {m.to}: {Convert.ToHexString(m.payload)}"));
        Messages.outbox.Clear();
        foreach (var p in Round.allPlayerScripts)
            report.AppendLine($"{p.gameObject.name}: {(p.isPlayerDead ? "dead" : "alive")}, in hand {Name(p.currentlyHeldObjectServer)}, "
                + $"slot 0 {Name(p.ItemSlots[0])}" + (p.currentlyHeldObjectServer is DefibrillatorScript d ? $", {d.usesLeft} uses left" : ""));
        return report.ToString();
    }

    private static string Name(GrabbableObject? o) => o is DefibrillatorScript ? "defibrillator" : o?.gameObject.name ?? "nothing";

    // As the game kills: the body lies where the player stood, and held items fall.
    private void Die(PlayerControllerB p, string? how)
    {
        (p.isPlayerDead, p.isPlayerControlled, p.health, Round.livingPlayers) = (true, false, 0, Round.livingPlayers - 1);
        // Only snip gives Snipping; head leaves the cause Unknown and just detaches the head.
        p.causeOfDeath = how == "snip" ? CauseOfDeath.Snipping : CauseOfDeath.Unknown;
        p.deadBody = new GameObject { name = "body" }.AddComponent<DeadBodyInfo>();
        (p.deadBody.transform.position, p.deadBody.detachedHead) = (p.transform.position, how == "head");
        p.DropAllHeldItems();
    }
}
