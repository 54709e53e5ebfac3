/*
 * Sets up the mod when the game loads it. On Awake it first runs every non-public method in this
 * assembly that is marked for load-time initialization. It then binds the config entries and loads
 * an asset bundle stored next to the plugin file, along with an optional charge-up sound. It
 * attaches DefibrillatorScript to the bundled item's prefab, registers that prefab with the
 * network and as an item, builds the equip input action and applies the Harmony patches declared
 * on Defib. If the bundle cannot be loaded, Awake stops early, so the item, key and patches are
 * never set up.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using Unity.Netcode;
using GameNetcodeStuff;
using LethalLib.Modules;
using System.IO;
using System.Reflection;
using Logger = BepInEx.Logging.Logger;
using BepInEx.Logging;
using System.Linq;

namespace StandaloneDefibrillator
{
    [BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PLUGIN_GUID = "StandaloneDefibrillator";
        public const string PLUGIN_NAME = "StandaloneDefibrillator";
        public const string PLUGIN_VERSION = "4.1.0";

        /// <summary>
        /// Set at the start of Awake and null before that, so the static Log and the config entries
        /// can be reached through it.
        /// </summary>
        internal static Plugin instance;
        internal static ManualLogSource Log;

        // equip key
        internal ConfigEntry<string> Key;

        // defibrillator parameters
        internal ConfigEntry<bool> RequiresBattery;
        /// <summary>
        /// Like the other entries, this is null until Awake binds it.
        /// </summary>
        internal ConfigEntry<bool> UsesLimited;
        internal ConfigEntry<int> UseLimit;
        internal ConfigEntry<bool> RefillsOnLanding;
        internal ConfigEntry<bool> PermaDeathRule;


        public void Awake()
        {
            instance = this;
            Log = Logger;

            // Calls each marked method by hand, such as the one in __GEN. Public methods are
            // skipped because the binding flags leave out Public.
            foreach (var t in Assembly.GetExecutingAssembly().GetTypes())
            {
                foreach (
                    var m in t.GetMethods(
                        System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Static
                    )
                )
                {
                    if (m.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length > 0)
                    {
                        // The target is null and no arguments are passed, so a marked method must
                        // be static and take no parameters, or Invoke throws.
                        m.Invoke(null, null);
                    }
                }
            }

            // equip key
            Key = Config.Bind("Defibrillator", "Equip key",
                "<Keyboard>/x",
                "Press to put a defibrillator in your hand, press again to remove it. Unity Input System path, e.g. <Keyboard>/x, <Keyboard>/r, <Mouse>/middleButton");

            // defibrillator config files
            RequiresBattery = Config.Bind("Defibrillator", "Defibrillator requires battery",
                false,
                "Whether or not the Defibrillator requires battery");

            UsesLimited = Config.Bind("Defibrillator", "Defibrillator uses are limited",
                false,
                "Whether or not Defibrillators have limited uses");

            UseLimit = Config.Bind("Defibrillator", "Defibrillators use limit",
                3,
                "The number of uses each Defibrillator has (Uses have a minimum of 1, uses are used up on players successfully revived only)");

            RefillsOnLanding = Config.Bind("Defibrillator", "Defibrillator refills every moon landing",
                false,
                "Whether or not existing Defibrillators will refill their uses upon landing on a moon");

            PermaDeathRule = Config.Bind("Defibrillator", "Defibrillator follows perma-death rules",
                true,
                "Whether or not specific causes of death will prevent the defibrillator from reviving players (Ex - Corpses decapitated by CoilHeads, Corpses snipped in half by a Barber, Corpses head popped by the Ghost Girl)");

            string assetBundlePath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "usualscrapassetbundle"
            );
            AssetBundle assetBundle = AssetBundle.LoadFromFile(assetBundlePath);
            // Returning here skips the sound, the item registration, the equip key and the Harmony
            // patching.
            if (assetBundle == null)
            {
                Logger.LogError("Could not load asset bundle at " + assetBundlePath);
                return;
            }

            // The sound file is looked for in the same folder as the bundle.
            string soundPath = Path.Combine(Path.GetDirectoryName(assetBundlePath), "defibchargeup.mp3");
            if (File.Exists(soundPath))
            {
                using (var req = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(soundPath).AbsoluteUri, AudioType.MPEG))
                {
                    req.SendWebRequest();
                    // Busy-waits on the calling thread, so Awake blocks until the clip has loaded
                    // or failed.
                    while (!req.isDone) { }
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        // The clip is static and shared by every script. It stays null if the file
                        // is missing or fails to load.
                        DefibrillatorScript.ChargeUpClip = DownloadHandlerAudioClip.GetContent(req);
                    }
                    else
                    {
                        Logger.LogError("Could not load " + soundPath + ": " + req.error);
                    }
                }
            }
            else
            {
                Logger.LogWarning(soundPath + " not found, charge-up sound disabled");
            }

            Item item = assetBundle.LoadAsset<Item>("Assets/UsualScrapContent/Items/DefibrillatorAssets/US_DefibrillatorItem.asset");
            // Adding the component to the prefab means every spawned copy carries it, already
            // grabbable and linked back to its item.
            DefibrillatorScript script = item.spawnPrefab.AddComponent<DefibrillatorScript>();
            script.grabbable = true;
            script.grabbableToEnemies = true;
            script.itemProperties = item;

            NetworkPrefabs.RegisterNetworkPrefab(item.spawnPrefab);
            Utilities.FixMixerGroups(item.spawnPrefab);
            LethalLib.Modules.Items.RegisterItem(item);

            Defib.item = item;
            // Key.Value is used as a Unity Input System binding path, for example <Keyboard>/x.
            // The action is enabled straight away so that it starts reporting presses.
            Defib.key = new InputAction("StandaloneDefibEquip", InputActionType.Button, Key.Value);
            Defib.key.Enable();

            var harmony = new Harmony(PLUGIN_GUID);
            // Only the patches declared on Defib are applied, not every patch in the assembly.
            harmony.PatchAll(typeof(Defib));

            Logger.LogInfo(PLUGIN_GUID + " " + PLUGIN_VERSION + " loaded");
        }
    }
}
