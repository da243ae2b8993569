using System;
using UnityEngine;

namespace ShipTurret;

/// <summary>
/// The turret's noises, borrowed from the game: the charger's zap, a level
/// turret's wake, sleep and charge, and a flashlight's click and flicker.
/// Nothing is shipped with the mod.
/// </summary>
internal static class Sounds
{
    internal static AudioClip Zap, Wake, Sleep, Charge, Click, Flicker;

    private static bool _found;

    /// <summary>
    /// The search runs at most once per game session. If it throws partway, the clips already found
    /// are kept, and it is not retried.
    /// </summary>
    internal static void Find()
    {
        if (_found) return;
        var start = StartOfRound.Instance;
        if (start == null) return;     // not in a lobby
        // Set before searching, so a failing search isn't repeated on every call.
        _found = true;

        try
        {
            var charger = UnityEngine.Object.FindObjectOfType<ItemCharger>();
            if (charger != null && charger.zapAudio != null) Zap = charger.zapAudio.clip;

            foreach (var level in start.levels)
            {
                if (level == null || level.spawnableMapObjects == null) continue;
                foreach (var spawn in level.spawnableMapObjects)
                {
                    // true includes inactive children, as prefabs are often inactive.
                    var turret = spawn?.prefabToSpawn == null ? null
                        : spawn.prefabToSpawn.GetComponentInChildren<global::Turret>(true);
                    if (turret == null) continue;
                    Wake = turret.turretActivate;
                    Sleep = turret.turretDeactivate;
                    Charge = turret.chargingSFX;
                    break;
                }
                if (Wake != null) break;   // loaded levels don't all have one
            }

            var pro = Flashlights.Pro();
            if (pro != null)
            {
                // The first flashlight clip serves as the click.
                if (pro.flashlightClips != null && pro.flashlightClips.Length > 0)
                    Click = pro.flashlightClips[0];
                Flicker = pro.flashlightFlicker;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Ship Turret: couldn't find all the game's sounds: " + e.Message);
        }
        Plugin.Debug($"sounds: zap {Zap != null}, wake {Wake != null}, charge {Charge != null}, click {Click != null}");
    }
}
