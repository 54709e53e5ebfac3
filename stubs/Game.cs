// Stand-in for the game's own types: players, items, the round and the local player.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerControlled = true, isPlayerDead, inTerminalMenu, isTypingChat, isGrabbingObjectAnimation,
            inSpecialInteractAnimation, activatingItem, twoHanded, twoHandedAnimation, isClimbingLadder, isInsideFactory, isHoldingObject;
        public int health = 100, currentItemSlot;
        public CauseOfDeath causeOfDeath;
        public DeadBodyInfo deadBody;
        public QuickMenuManager quickMenuManager = new();
        public Animator playerBodyAnimator = new();
        public Transform localItemHolder = new(), serverItemHolder = new();
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];

        /// <summary>
        /// Does nothing, where the game's Update runs the player's movement, input and animation
        /// every frame.
        /// </summary>
        public void Update() { }

        private void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            currentlyHeldObjectServer?.PocketItem();
            currentlyHeldObjectServer = ItemSlots[currentItemSlot = slot];
            currentlyHeldObjectServer?.EquipItem();
            isHoldingObject = currentlyHeldObjectServer != null;
        }

        private void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject item) { }

        /// <summary>
        /// Takes no input context and always discards what is held, where the game's handler gets
        /// the input system's callback context and checks it and the player's state first.
        /// </summary>
        public void Discard_performed() => DiscardHeldObject();

        public void DiscardHeldObject()
        {
            if (ItemSlots[currentItemSlot] == currentlyHeldObjectServer)
                ItemSlots[currentItemSlot] = null;
            LetGo(currentlyHeldObjectServer);
        }

        public void DropAllHeldItems()
        {
            foreach (var item in ItemSlots.Append(currentlyHeldObjectServer))
                LetGo(item);
            ItemSlots = new GrabbableObject[4];
        }

        private void LetGo(GrabbableObject item)
        {
            if (item != null)
                (item.isHeld, item.isPocketed, item.playerHeldBy) = (false, false, null);
            (currentlyHeldObjectServer, isHoldingObject) = (null, false);
        }
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public bool grabbable, grabbableToEnemies, isHeld, isPocketed, hasHitGround, isInFactory;
    public Item itemProperties;
    public float fallTime;
    public Collider[] propColliders;
    public Transform parentObject;
    public PlayerControllerB playerHeldBy;
    public Battery insertedBattery;

    // propColliders stay null until Start, as in the game.
    public virtual void Start() => (propColliders, insertedBattery) = (new Collider[0], new Battery());
    public virtual void Update() { }
    /// <summary>
    /// Does nothing, where the game's version turns the item's colliders on or off.
    /// </summary>
    public void EnablePhysics(bool enable) { }
    public virtual void EquipItem() => isPocketed = false;
    public virtual void PocketItem() => isPocketed = true;
    public void UseItemOnClient(bool buttonDown = true) => ItemActivate(true, buttonDown);
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
}

public class Battery { public bool empty; public float charge = 1f; }

public class Item : UnityEngine.Object
{
    public GameObject spawnPrefab = new(true);
    public bool twoHanded, twoHandedAnimation, requiresBattery;
    public Item() => spawnPrefab.AddComponent<NetworkObject>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts;
    public Dictionary<ulong, int> ClientPlayerList = new();
    public Transform propsContainer = new();
    public int livingPlayers;
    public bool shipHasLanded;
    private void Start() { }
}

public class GameNetworkManager : MonoBehaviour { public static GameNetworkManager Instance; public PlayerControllerB localPlayerController; }
public class QuickMenuManager { public bool isMenuOpen; }
public class DeadBodyInfo : MonoBehaviour { public bool detachedHead; }
public enum CauseOfDeath { Unknown, Snipping }
