/*
 * Adds a Ship Turret tab to the Mod Menu whose buttons and toggle call into Store, Host and Turret
 * and show the string each returns. Each row's disabledWhy lambda gives a reason while that row
 * shouldn't be used, or null once it can. Settings rows bind the plugin's config entries and are
 * registered in a separate step after the buttons, so that step failing leaves the buttons in
 * place.
 */
using System;
using System.Runtime.CompilerServices;
using ModMenu;

namespace ShipTurret;

/// <summary>
/// Registers the turret's tab in the Mod Menu if that mod is installed: its
/// buttons, the spotlight toggle and the settings.
/// </summary>
internal static class MenuHooks
{
    internal const string ModMenuGuid = "zenlebex.lethalcompany.modmenu";
    private const string Tab = "Ship Turret";

    /// <summary>
    /// NoInlining keeps every MenuApi reference inside this method, so the JIT only resolves the
    /// Mod Menu assembly when Register itself is compiled, not when a caller is.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register()
    {
        // Store.Index below zero stands for no lobby joined; an unlocked turret needs no second
        // unlock.
        MenuApi.Button(Tab, "Unlock the turret (free)", Store.HostUnlockFree, host: true, guests: true,
            disabledWhy: () => Store.Index < 0 ? "join a lobby first" : Store.Unlocked ? "already on the roof" : null);
        // FireAtNearest calls Fire(true), so the recharge wait is skipped but the shot still adds
        // heat and can overheat the turret.
        MenuApi.Button(Tab, "Fire at the nearest outdoor monster", Host.FireAtNearest, host: true, guests: true,
            who: "turns the turret and fires, recharge or not",
            disabledWhy: () => !Turret.Built ? "unlock the turret first"
                : StartOfRound.Instance is { inShipPhase: true } ? "land first" : null);
        MenuApi.Button(Tab, "Cool and recharge now", Host.CoolNow, host: true, guests: true,
            disabledWhy: () => !Turret.Built ? "unlock the turret first" : null);
        // SetLight marks the state dirty only on a real change, so setting the current value sends
        // nothing.
        MenuApi.Toggle(Tab, "Spotlight", () => Host.State.Light,
            on => { Host.SetLight(on); return "spotlight " + (on ? "on" : "off"); },
            host: true, guests: false, disabledWhy: () => Turret.Built ? null : "unlock the turret first");
        // Remove then Check rebuilds the turret on this machine; Built afterwards tells whether a
        // roof spot was found again.
        MenuApi.Button(Tab, "Find the roof spot again", () =>
        {
            if (!Turret.Built) return "the turret isn't built";
            Turret.Remove();
            Turret.Check();
            return Turret.Built ? "turret moved" : "couldn't rebuild it";
        }, host: false, guests: false, disabledWhy: () => Store.Unlocked ? null : "unlock the turret first",
            who: "this player's turret only");

        // If the settings API can't be resolved, the exception lands here and is logged as info,
        // leaving the buttons above registered.
        try { RegisterSettings(); }
        catch (Exception e) { Plugin.Log.LogInfo("Ship Turret: settings rows need Mod Menu 0.3.6 or later (" + e.GetType().Name + ")"); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RegisterSettings()
    {
        MenuApi.Setting(Tab, Plugin.Price, "Price", hostOnly: true,
            why: "the store price, sent to every player");
        MenuApi.Setting(Tab, Plugin.Blinds, "Spotlight dazzles", hostOnly: true);
        MenuApi.Setting(Tab, Plugin.MouseSpeed, "Mouse sensitivity");
        MenuApi.Setting(Tab, Plugin.KeySpeed, "Key turn speed");
        MenuApi.Setting(Tab, Plugin.InvertLook, "Invert look");
        MenuApi.Setting(Tab, Plugin.Volume, "Volume", why: "0 to 1");
        MenuApi.Setting(Tab, Plugin.VerboseLog, "Verbose log", why: "testing: roof probe, shots and dazzles");
        // Kept out of the flat list, which is for the few things a crew changes often.
        MenuApi.Tuning(() =>
        {
            MenuApi.Setting(Tab, Plugin.ArcRange, "Arc range (m)", hostOnly: true);
            MenuApi.Setting(Tab, Plugin.ArcStun, "Arc stun", hostOnly: true);
            MenuApi.Setting(Tab, Plugin.ArcHeat, "Heat per shot", hostOnly: true);
            MenuApi.Setting(Tab, Plugin.ArcRecharge, "Arc recharge (s)", hostOnly: true);
            MenuApi.Setting(Tab, Plugin.ArcSplash, "Arc splash radius (m)", hostOnly: true);
            MenuApi.Setting(Tab, Plugin.Cooling, "Cooling per second", hostOnly: true);
            MenuApi.Setting(Tab, Plugin.LightRange, "Spotlight range (m)", hostOnly: true);
            MenuApi.Setting(Tab, Plugin.BlindAfter, "Dazzle after (s)", hostOnly: true);
            MenuApi.Setting(Tab, Plugin.BlindStun, "Dazzle stun", hostOnly: true);
            MenuApi.Setting(Tab, Plugin.BlindCooldown, "Dazzle cooldown (s)", hostOnly: true);
        });
    }
}
