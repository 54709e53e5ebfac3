/*
 * Checks the defibrillator plug-in end to end through Host commands: loading and missing files,
 * equipping on host and client, the messages each side sends, reviving, and the configured limits.
 * Each test writes the config file and builds a new Host. It then reads either the last command's
 * report or only the messages that command sent, while the captured console holds log lines and
 * played sounds. Expected payloads are the hex of the bytes sent: an int player index, then a
 * ulong object id.
 */
using LethalLib.Modules;
using StandaloneDefibrillator.Example;
using UnityEngine;
using Xunit;

// The tests share one game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StandaloneDefibrillator.Tests;

public class DefibTests
{
    // A new game with these settings, past the last one's cooldown.
    private static Host Start(string settings = "", bool client = false)
    {
        // Written before the Host because the plug-in's base constructor reads the config file as
        // AddComponent creates the plug-in.
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/StandaloneDefibrillator.cfg", settings);
        // Time.time is static and never reset, so this jump carries the new game past any cooldown
        // still running from the previous test.
        Time.time += 10;
        return new Host(client);
    }

    // The last command's report, or the messages it sent.
    private static string Play(Host host, params string[] lines) => lines.Aggregate("", (_, line) => host.Run(line));
    /// <summary>
    /// Keeps only the last command's messages and cuts the StandaloneDefib. prefix from each name,
    /// so lines read like Equip to 1: followed by the hex.
    /// </summary>
    private static string Sent(Host host, params string[] lines) =>
        string.Join("\n", Play(host, lines).Split('\n').Where(l => l.StartsWith("sent")).Select(l => l.Replace("sent StandaloneDefib.", "")));

    private readonly StringWriter log = new();
    /// <summary>
    /// xUnit makes a new instance for each test, so the log holds only this test's console output.
    /// </summary>
    public DefibTests() => Console.SetOut(log);

    [Fact]
    public void LoadingThePluginRegistersTheItemAndBindsTheKey()
    {
        var host = Start("Equip key = <Keyboard>/r");
        Assert.Contains("[Info   : StandaloneDefibrillator] StandaloneDefibrillator 4.1.0 loaded", log.ToString());
        var script = NetworkPrefabs.prefabs.Last().GetComponent<DefibrillatorScript>();
        Assert.True(script.grabbable && script.grabbableToEnemies && script.itemProperties == Items.items.Last());
        Assert.Equal("defibchargeup.mp3", DefibrillatorScript.ChargeUpClip?.name);
        Assert.Contains("in hand defibrillator", Play(host, "<Keyboard>/r"));
    }

    [Fact]
    public void WithoutTheBundleNothingIsRegisteredAndWithoutTheSoundOnlyTheSoundIsLost()
    {
        // The first Start, with the sound missing, must still register one item; the second,
        // without the bundle, must register none.
        int registered = Items.items.Count + 1;
        // Cleared so that a clip loaded by an earlier test can't stand in for the missing sound.
        DefibrillatorScript.ChargeUpClip = null;
        File.Move("defibchargeup.mp3", "sound.off");
        Start();
        File.Move("usualscrapassetbundle", "bundle.off");
        Start();
        // The files go back before any assertion, so a failure doesn't leave later tests without
        // them.
        File.Move("sound.off", "defibchargeup.mp3");
        File.Move("bundle.off", "usualscrapassetbundle");
        Assert.Contains("defibchargeup.mp3 not found, charge-up sound disabled", log.ToString());
        Assert.Contains("[Error  : StandaloneDefibrillator] Could not load asset bundle", log.ToString());
        Assert.True(DefibrillatorScript.ChargeUpClip == null && Items.items.Count == registered && NetworkPrefabs.prefabs.Count == registered);
    }

    [Fact]
    public void OnTheHostTheKeyEquipsForEveryoneAndThenPutsItAway()
    {
        var host = Start();
        var p = host.Round.allPlayerScripts[0];
        var flashlight = p.currentlyHeldObjectServer;
        // Player index 0 and object id 4, the first id after the players' 1 to 3, sent to both
        // clients but not to the host itself.
        Assert.Equal("Equip to 1: 000000000400000000000000\nEquip to 2: 000000000400000000000000", Sent(host, "x"));
        Assert.True(p.currentlyHeldObjectServer is DefibrillatorScript { NetworkObject.OwnerClientId: 0 } && flashlight.isPocketed);
        Assert.Equal("UnequipFx to 1: 00000000\nUnequipFx to 2: 00000000", Sent(host, "x"));
        Assert.Same(flashlight, p.currentlyHeldObjectServer);
        Assert.StartsWith("Equip to 1: 0000000004", Sent(host, "wait 1", "x")); // the same one again
        Assert.Equal("", Sent(host, "die 0", "x")); // a dead player's press
    }

    [Fact]
    public void TheHostSpawnsForAClientsRequestAndRelaysItsUnequip()
    {
        var host = Start();
        var p = host.Round.allPlayerScripts[1];
        Assert.Equal("", Sent(host, "recv 7 StandaloneDefib.Request"));
        // Client 1's request equips player 1 with object 4, and every client is told, the
        // requester included.
        Assert.Equal("Equip to 1: 010000000400000000000000\nEquip to 2: 010000000400000000000000", Sent(host, "recv 1 StandaloneDefib.Request"));
        Assert.True(p.currentlyHeldObjectServer is DefibrillatorScript { NetworkObject.OwnerClientId: 1 });
        // An unequip from client 1 is relayed only to client 2, neither back to the sender nor to
        // the host.
        Assert.Equal("UnequipFx to 2: 01000000", Sent(host, "recv 1 StandaloneDefib.Unequip"));
        Assert.False(p.currentlyHeldObjectServer is DefibrillatorScript);
    }

    [Fact]
    public void AClientAsksTheHostAndEquipsWhatTheHostSpawns()
    {
        var host = Start(client: true);
        Assert.Equal("Request to 0: ", Sent(host, "x"));
        Assert.Equal("", Sent(host, "x")); // within the 2-second cooldown
        // The Equip for player 1 and id 4 arrives before the object exists; the defibrillator is
        // equipped once spawn 4 1 registers it.
        Assert.Contains("player 1: alive, in hand defibrillator", Play(host, "recv 0 StandaloneDefib.Equip 1 4", "spawn 4 1"));
        Assert.Equal("Unequip to 0: ", Sent(host, "x"));
        // Player 2's object did not spawn within 3 seconds, so it was given up.
        Assert.Contains("player 1: alive, in hand flashlight, slot 0 flashlight\nplayer 2: alive, in hand flashlight",
            Play(host, "recv 0 StandaloneDefib.Equip 2 9", "wait 1", "spawn 9 2"));
        Assert.Contains("player 2: alive, in hand defibrillator", Play(host, "recv 0 StandaloneDefib.Equip 2 5", "spawn 5 2"));
        Assert.Contains("player 2: alive, in hand flashlight", Play(host, "recv 0 StandaloneDefib.UnequipFx 2"));
    }

    [Fact]
    public void TheDefibrillatorCannotBeDroppedAndStaysPocketedWhenItsHolderDies()
    {
        var host = Start();
        var p = host.Round.allPlayerScripts[0];
        var flashlight = p.currentlyHeldObjectServer;
        Play(host, "x", "drop");
        p.DiscardHeldObject();
        var defib = Assert.IsType<DefibrillatorScript>(p.currentlyHeldObjectServer);
        Play(host, "die 0");
        // The stub's DropAllHeldItems empties every slot and releases each item, yet the
        // defibrillator stays pocketed and held by its dead owner.
        Assert.True(p.ItemSlots[0] == null && !flashlight.isHeld && defib.isPocketed && defib.playerHeldBy == p);
    }

    [Fact]
    public void UsingItRevivesTheNearestBodyInReach()
    {
        var host = Start();
        var p = host.Round.allPlayerScripts[1];
        // Player 2, 8 m from player 0, is out of reach, so the first use leaves that body dead.
        Assert.Contains("player 2: dead", Play(host, "x", "die 2", "use", "die 1"));
        var body = p.deadBody;
        Play(host, "use");
        Assert.Contains("[sound] defibchargeup.mp3", log.ToString());
        Assert.True(!p.isPlayerDead && p.isPlayerControlled && p.health == 100 && p.transform.position.x == 2);
        // livingPlayers goes from 3 to 2 and 1 with the deaths, then back to 2 with the revive.
        Assert.True(!Scene.objects.Contains(body.gameObject) && host.Round.livingPlayers == 2);
    }

    [Fact]
    public void ThePermaDeathRuleKeepsHeadlessAndSnippedBodiesDead()
    {
        foreach (var rule in new[] { true, false })
            foreach (var how in new[] { "head", "snip" })
                Assert.Contains("player 1: " + (rule ? "dead" : "alive"),
                    Play(Start("Defibrillator follows perma-death rules = " + rule), "x", "die 1 " + how, "use"));
    }

    [Fact]
    public void UsesRunOutAtTheLimitAndRefillOnLandingAndARequiredBatteryIsEmptied()
    {
        var host = Start("Defibrillator uses are limited = true\nDefibrillators use limit = 0\nDefibrillator refills every moon landing = true");
        // No body in reach spends no use, and the limit is at least 1.
        Assert.Contains("1 uses left", Play(host, "x", "use"));
        Assert.Contains("player 1: alive", Play(host, "die 1", "use"));
        Assert.Contains("player 1: dead", Play(host, "die 1", "use"));
        // Refilled once, on landing.
        Assert.Contains("0 uses left\nplayer 1: alive", Play(host, "land", "use"));

        // With only the battery rule set, the first revive works and empties the battery, so the
        // second fails.
        host = Start("Defibrillator requires battery = true");
        Assert.Contains("player 1: alive", Play(host, "x", "die 1", "use"));
        Assert.Contains("player 1: dead", Play(host, "die 1", "use"));
    }
}
