/*
 * Awake is the only setup path: it first binds seventeen settings into static entries, then makes
 * the setup calls in a fixed order and ends by creating a runner object. Price and LightRange
 * apply a change as soon as it happens, through their SettingChanged handlers, and also set
 * Host.Dirty. The other entries are just held for reading.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ShipTurret;

/// <summary>
/// The plug-in the loader starts: binds the settings, reads the art, and puts the
/// upgrade, the terminal patch, the Dawn fix and the menu tab in place.
/// </summary>
[BepInPlugin(Guid, "Ship Turret", "1.0.0")]
[BepInDependency("evaisa.lethallib")]
[BepInDependency(MenuHooks.ModMenuGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(Hooks.NewShipGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony id, so every patch made here is grouped under the plug-in's GUID.
    /// </summary>
    internal const string Guid = "zenlebex.lethalcompany.shipturret";

    internal static ManualLogSource Log;
    /// <summary>
    /// These entries are static and stay null until Awake binds them, so calling Debug, or reading
    /// any entry, before the loader starts the plug-in would throw.
    /// </summary>
    internal static ConfigEntry<int> Price;
    internal static ConfigEntry<bool> Blinds, InvertLook, VerboseLog;
    internal static ConfigEntry<float> MouseSpeed, KeySpeed, Volume, ArcRange, ArcStun, ArcHeat, ArcRecharge,
        ArcSplash, Cooling, LightRange, BlindAfter, BlindStun, BlindCooldown;

    private void Awake()
    {
        Log = Logger;
        Price = Config.Bind("General", "Price", 300, "The upgrade's price in the store.");
        Volume = Config.Bind("General", "Volume", 1f, "The turret's sounds, 0 to 1.");
        VerboseLog = Config.Bind("General", "VerboseLog", false, "Logs the roof probe, the shots and the dazzles.");
        MouseSpeed = Config.Bind("Controls", "MouseSpeed", 0.1f, "Degrees turned per unit of mouse movement.");
        KeySpeed = Config.Bind("Controls", "KeySpeed", 60f, "Degrees per second turned with W, A, S and D.");
        InvertLook = Config.Bind("Controls", "InvertLook", false, "Mouse up looks down.");
        ArcRange = Config.Bind("Arc", "ArcRange", 40f, "How far the arc reaches, in metres.");
        ArcStun = Config.Bind("Arc", "ArcStun", 3f, "How long the arc stuns.");
        ArcHeat = Config.Bind("Arc", "ArcHeat", 35f, "Heat per shot; at 100 the turret overheats.");
        ArcRecharge = Config.Bind("Arc", "ArcRecharge", 4f, "Seconds between shots.");
        ArcSplash = Config.Bind("Arc", "ArcSplash", 2.5f, "Radius stunned around where the arc ends, in metres.");
        Cooling = Config.Bind("Arc", "Cooling", 10f, "Heat lost per second.");
        LightRange = Config.Bind("Spotlight", "LightRange", 45f, "The beam's reach, in metres.");
        Blinds = Config.Bind("Spotlight", "Blinds", true, "The spotlight dazzles monsters held in it.");
        BlindAfter = Config.Bind("Spotlight", "BlindAfter", 1f, "Seconds in the beam before a monster is dazzled.");
        BlindStun = Config.Bind("Spotlight", "BlindStun", 1.5f, "How long a dazzle stuns.");
        BlindCooldown = Config.Bind("Spotlight", "BlindCooldown", 6f, "Seconds before the same monster can be dazzled again.");
        // The host's next state carries the new price and range to every player.
        Price.SettingChanged += (_, _) => { Store.ApplyPrice(Price.Value); Host.Dirty = true; };
        LightRange.SettingChanged += (_, _) => { Turret.ApplyBeam(); Host.Dirty = true; };

        Art.Load();
        Hooks.Init();
        Store.Register();
        var harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);
        // TryPatch is given the same Harmony instance, so its patches are grouped under the same
        // id.
        DawnSaveFix.TryPatch(harmony);
        // A soft dependency lets the plug-in load without the menu mod, so Register is called only
        // when that mod's GUID is among the loaded plug-ins.
        if (Chainloader.PluginInfos.ContainsKey(MenuHooks.ModMenuGuid)) MenuHooks.Register();

        // The runner is marked to survive scene loads, so Runner keeps running after the scene the
        // plug-in started in has been replaced.
        var runner = new GameObject("ShipTurret.Runner");
        DontDestroyOnLoad(runner);
        runner.AddComponent<Runner>();
        Log.LogInfo("Ship Turret: loaded.");
    }

    /// <summary>Logs only with VerboseLog on.</summary>
    internal static void Debug(string message)
    {
        // Callers build the message even when logging is off; only the write depends on
        // VerboseLog.
        if (VerboseLog.Value) Log.LogInfo("Ship Turret: " + message);
    }
}
