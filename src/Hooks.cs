using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ShipTurret;

/// <summary>
/// Asks NewShip what hull it fitted, if that mod is loaded. Soft: NewShip's
/// public Instance, if present, never a private field.
/// </summary>
internal static class Hooks
{
    internal const string NewShipGuid = "zenlebex.lethalcompany.newship";

    private static Func<GameObject> _hull;

    /// <summary>
    /// Without NewShip, _hull stays null and Hull always gives null.
    /// </summary>
    internal static void Init()
    {
        if (!Chainloader.PluginInfos.TryGetValue(NewShipGuid, out var info)) return;

        var asm = info.Instance.GetType().Assembly;
        var applier = asm.GetType("NewShip.Applier");
        var getter = applier != null ? AccessTools.PropertyGetter(applier, "Instance") : null;
        if (getter != null)
        {
            // This throws if NewShip's Instance isn't static or doesn't return exactly a
            // GameObject.
            _hull = (Func<GameObject>)getter
                .CreateDelegate(typeof(Func<GameObject>));
            return;
        }
        Plugin.Log.LogWarning("Ship Turret: couldn't read NewShip's fitted hull; the turret only looks for the roof when it's built.");
    }

    internal static GameObject Hull
    {
        get
        {
            // Any exception from NewShip reads as "no hull".
            try { return _hull?.Invoke(); }
            catch (Exception) { return null; }
        }
    }
}
