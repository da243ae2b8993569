using UnityEngine;

namespace ShipTurret;

/// <summary>
/// Finds a flashlight among the game's items: one whose name says "pro" if
/// there is one, else the first other flashlight with a bulb.
/// </summary>
internal static class Flashlights
{
    /// <summary>The Pro Flashlight if the game knows one, else another one.</summary>
    internal static FlashlightItem Pro()
    {
        var start = StartOfRound.Instance;
        if (start == null || start.allItemsList == null) return null;
        FlashlightItem fallback = null;
        foreach (var item in start.allItemsList.itemsList)
        {
            var f = item != null && item.spawnPrefab != null
                ? item.spawnPrefab.GetComponent<FlashlightItem>() : null;
            // Flashlights without a bulb are skipped, even as the fallback.
            if (f == null || f.flashlightBulb == null) continue;
            // Any item name containing "pro", in any case, matches. The first in list order wins.
            if (item.itemName != null && item.itemName.ToLowerInvariant().Contains("pro")) return f;
            // Only the first qualifying non-"pro" flashlight is kept.
            fallback ??= f;
        }
        return fallback;
    }
}
