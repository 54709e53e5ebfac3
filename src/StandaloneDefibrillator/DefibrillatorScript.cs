using GameNetcodeStuff;
using UnityEngine;

namespace StandaloneDefibrillator;

// The item that the key puts in hand: using it revives the nearest dead player whose body lies in reach.
public class DefibrillatorScript : GrabbableObject
{
    public static AudioClip? ChargeUpClip;

    public bool attached;
    public int usesLeft;

    private const float Reach = 3f;
    private bool landed;

    private static Plugin Cfg => Plugin.instance;
    private static int UseLimit => Math.Max(1, Cfg.UseLimit.Value);

    public override void Start()
    {
        base.Start();
        itemProperties.requiresBattery = Cfg.RequiresBattery.Value;
        usesLeft = UseLimit;
    }

    public override void Update()
    {
        // Uses refill when shipHasLanded turns true.
        if (StartOfRound.Instance.shipHasLanded && !landed && Cfg.RefillsOnLanding.Value)
            usesLeft = UseLimit;
        landed = StartOfRound.Instance.shipHasLanded;
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (playerHeldBy == null || itemProperties.requiresBattery && insertedBattery.empty || Cfg.UsesLimited.Value && usesLeft < 1)
            return;
        var at = playerHeldBy.transform.position;
        var p = StartOfRound.Instance.allPlayerScripts
            .Where(p => p.isPlayerDead && p.deadBody != null && !PermaDead(p) && Vector3.Distance(at, p.deadBody.transform.position) <= Reach)
            .OrderBy(p => Vector3.Distance(at, p.deadBody.transform.position)).FirstOrDefault();
        // No body in reach: nothing happens and no use is spent.
        if (p == null)
            return;

        if (ChargeUpClip != null)
            AudioSource.PlayClipAtPoint(ChargeUpClip, at);
        (p.isPlayerDead, p.isPlayerControlled, p.health) = (false, true, 100);
        p.transform.position = p.deadBody.transform.position;
        Destroy(p.deadBody.gameObject);
        p.deadBody = null!;
        StartOfRound.Instance.livingPlayers++;
        if (Cfg.UsesLimited.Value)
            usesLeft--;
        if (itemProperties.requiresBattery)
            (insertedBattery.charge, insertedBattery.empty) = (0f, true);
    }

    // Headless and snipped bodies stay dead under the perma-death rule.
    private static bool PermaDead(PlayerControllerB p) =>
        Cfg.PermaDeathRule.Value && (p.deadBody.detachedHead || p.causeOfDeath == CauseOfDeath.Snipping);
}
