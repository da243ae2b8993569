using System;
using System.Linq;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;

namespace ShipTurret;

/// <summary>
/// The upgrade as a purchasable in the ship: a store listing through LethalLib,
/// an info page, and terminal pages so it can be bought or operated at the keyboard.
/// </summary>
internal static class Store
{
    internal const string Name = "Ship turret";

    private static UnlockableItem _unlockable;
    private static TerminalNode _info, _operate, _buy, _confirm;

    // -----------------------------------------------------------------
    // LethalLib
    // -----------------------------------------------------------------

    public static void Register()
    {
        _unlockable = new UnlockableItem
        {
            unlockableName    = Name,
            unlockableType    = 1,
            prefabObject      = null,
            spawnPrefab       = false,
            IsPlaceable       = false,
            alwaysInStock     = true,
            canBeStored       = false,
            maxNumber         = 1,
            alreadyUnlocked   = false,
            hasBeenUnlockedByPlayer = false
        };

        _info = ScriptableObject.CreateInstance<TerminalNode>();
        _info.name             = "ShipTurretInfo";
        _info.clearPreviousText = true;
        _info.displayText      =
            "SHIP TURRET\n\n" +
            "A pan/tilt spotlight with an arc stunner, bolted to the ship's roof.\n\n" +
            "Type TURRET at this terminal to take the controls and look through its camera. " +
            "Hold a monster in the spotlight to dazzle it, or fire the arc to stun it where it " +
            "stands. The arc recharges slowly and the turret overheats if it's fired too often.\n\n" +
            "It only works on monsters outside.\n\n";

        _operate = ScriptableObject.CreateInstance<TerminalNode>();
        _operate.name             = "ShipTurretOperate";
        _operate.clearPreviousText = true;
        _operate.displayText      = "Linking to the ship turret...\n\n";

        Unlockables.RegisterUnlockable(_unlockable,
            StoreType.ShipUpgrade,
            null,
            null,
            _info, Plugin.Price.Value);
    }

    /// <summary>
    /// The unlockable's slot in StartOfRound.unlockablesList, or -1 when the
    /// list isn't there yet or doesn't hold the item.
    /// </summary>
    public static int Index
    {
        get
        {
            var sor = StartOfRound.Instance;
            if (sor == null || sor.unlockablesList == null) return -1;
            return sor.unlockablesList.unlockables.FindIndex(u => u != null && u.unlockableName == Name);
        }
    }

    public static bool Unlocked
    {
        get
        {
            int index = Index;
            // The index check short-circuits before StartOfRound.Instance is touched. Index
            // already returned -1 when it was null.
            return index >= 0 && StartOfRound.Instance.unlockablesList.unlockables[index].hasBeenUnlockedByPlayer;
        }
    }

    /// <summary>
    /// The item's price: the last one applied, or the configured one before any
    /// has been applied.
    /// </summary>
    internal static int CurrentPrice => _price < 0 ? Plugin.Price.Value : _price;

    // -----------------------------------------------------------------
    // Applying the config
    // -----------------------------------------------------------------

    /// <summary>
    /// Pushes the price (never below zero) to the store listing and to the
    /// terminal's buy pages. Passing the value it already holds changes nothing.
    /// </summary>
    public static void ApplyPrice(int price)
    {
        price = Mathf.Max(0, price);
        // _price starts at -1, so the first call always applies, even a price of 0. Later calls
        // with the same value skip the LethalLib update.
        if (price == _price) return;
        _price = price;

        // The price is stored before this check, so a value applied before Register is still what
        // CurrentPrice returns.
        if (_unlockable == null) return;

        // A failure here only logs, and the terminal pages below still get the new price.
        try { Unlockables.UpdateUnlockablePrice(_unlockable, price); }
        catch (Exception e) { Plugin.Log.LogWarning("Ship Turret: couldn't set the price: " + e.Message); }

        if (_buy != null) _buy.itemCost = price;
        if (_confirm != null) _confirm.itemCost = price;
    }

    // -----------------------------------------------------------------
    // Host unlock
    // -----------------------------------------------------------------

    /// <summary>
    /// Hands the host the unlock for free, and says what it did. Null when the
    /// item isn't in the ship's unlockable list yet.
    /// </summary>
    public static string HostUnlockFree()
    {
        int index = Index;
        // Checking the index first lets null mean "not listed yet", apart from "already unlocked".
        if (index < 0) return null;
        if (Unlocked) return "the turret is already on the roof";

        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        // Sends the current balance as the new balance, so nothing is deducted. With no terminal
        // found, 0 is sent.
        StartOfRound.Instance.BuyShipUnlockableServerRpc(index, terminal != null ? terminal.groupCredits : 0);
        return "ship turret unlocked";
    }

    // -----------------------------------------------------------------
    // The terminal page
    // -----------------------------------------------------------------

    /// <summary>
    /// Called at the end of Terminal.ParsePlayerSentence. Replaces the result
    /// when the words just typed are the item's: "turret" opens the controls once
    /// it's unlocked and the buy page before; "buy turret" opens the buy page and
    /// "info turret" the info page. Leaves the game's page when the sentence isn't ours.
    /// </summary>
    internal static TerminalNode Override(Terminal term, TerminalNode result)
    {
        // Act only when the words just sent are ours: the ones booked at the tail
        // of the screen text.
        if (term == null || term.screenText == null || term.terminalNodes == null) return result;

        string text  = term.screenText.text;
        // textAdded counts what was typed since the page was shown. Clamping keeps Substring in
        // range if it is negative or longer than the text.
        int    taken = Mathf.Clamp(term.textAdded, 0, text.Length);
        // Only the typed tail is read, so words already on the page can't match. Punctuation is
        // dropped and repeated spaces are collapsed, so "Buy  turret!" becomes "buy turret".
        string sent  = new string(text.Substring(text.Length - taken).Where(c => !char.IsPunctuation(c)).ToArray())
                           .Trim().ToLowerInvariant();
        sent = string.Join(" ", sent.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));

        string route = null;
        foreach (string p in new[] { "turret", "ship turret", "shipturret" })
        {
            // Every match is exact and the aliases differ, so at most one sets route and the loop
            // order doesn't matter.
            if (sent == p) route = Unlocked ? "operate" : "buy";
            else if (sent == "buy " + p) route = "buy";
            else if (sent == "info " + p) route = "info";
        }
        if (route == null) return result;

        if (route == "operate")
        {
            // The page object is shared, so its text is rewritten on every visit. The view opens
            // only when the turret is built.
            _operate.displayText = Turret.Built
                ? "Linking to the ship turret...\n\n"
                : "The ship turret isn't answering. Try again in a moment.\n\n";
            if (Turret.Built) View.OpenNextFrame(term);
            return _operate;
        }

        int index = Index;
        if (index < 0)
        {
            Plugin.Log.LogWarning("Ship Turret: terminal: not in the unlockables list yet.");
            return result;
        }

        TerminalNode node = route == "info" ? _info : BuyNode(index);
        if (node == null)
        {
            Plugin.Log.LogWarning($"Ship Turret: terminal: no {route} node for unlockable {index}.");
            return result;
        }
        return node;
    }

    /// <summary>
    /// Finds the item's confirmation page, or builds one (once) at the current
    /// price, borrowing the confirm and deny words from another item's page.
    /// </summary>
    private static TerminalNode BuyNode(int index)
    {
        int price = CurrentPrice;

        // Cached after the first build; the price it shows is the one configured
        // back then, corrected here when it has changed since.
        if (_buy != null && _buy.shipUnlockableID == index)
        {
            _buy.itemCost = price;
            if (_confirm != null) _confirm.itemCost = price;
            return _buy;
        }

        var all = Resources.FindObjectsOfTypeAll<TerminalNode>();
        // A game-made prompt for this slot is used as it is.
        _buy = all.FirstOrDefault(n => n != null
            && n.shipUnlockableID == index
            && !n.buyUnlockable && n.isConfirmationNode
            && n.terminalOptions != null && n.terminalOptions.Length > 0);
        if (_buy != null) return _buy;

        // No prompt for this item: borrow the words from one already made for
        // another item, so the page's own traffic still works.
        var donor = all.FirstOrDefault(n => n != null && n.shipUnlockableID >= 0 && n.shipUnlockableID != index
            && !n.buyUnlockable && n.isConfirmationNode && n.terminalOptions != null
            && n.terminalOptions.Any(o => o != null && o.noun != null && o.noun.word == "confirm")
            && n.terminalOptions.Any(o => o != null && o.noun != null && o.noun.word == "deny"));
        if (donor == null) return null;

        // First can't throw here, because donor was picked for holding both words.
        var confirm = donor.terminalOptions.First(o => o.noun.word == "confirm");
        var deny    = donor.terminalOptions.First(o => o.noun.word == "deny");

        _confirm = ScriptableObject.CreateInstance<TerminalNode>();
        _confirm.name              = "ShipTurretBuyConfirm";
        _confirm.clearPreviousText = true;
        _confirm.displayText       = "Ordered the Ship Turret! It's bolted to the roof. Your new balance is [playerCredits].\n\nType TURRET to take the controls.\n\n";
        _confirm.shipUnlockableID  = index;
        // Only the page reached by CONFIRM carries buyUnlockable. The prompt is a confirmation
        // page without it, which is the same shape the search above treats as a prompt.
        _confirm.buyUnlockable     = true;
        _confirm.itemCost          = price;
        // Copies the sound id of the other item's confirm result, or -1 when that option has no
        // result.
        _confirm.playSyncedClip    = confirm.result != null ? confirm.result.playSyncedClip : -1;

        _buy = ScriptableObject.CreateInstance<TerminalNode>();
        _buy.name                = "ShipTurretBuy";
        _buy.clearPreviousText   = true;
        _buy.displayText         = "You have requested to order the Ship Turret. Total cost of item: [totalCost].\n\nPlease CONFIRM or DENY.\n\n";
        _buy.shipUnlockableID    = index;
        _buy.isConfirmationNode  = true;
        _buy.overrideOptions     = true;
        _buy.itemCost            = price;
        _buy.terminalOptions     = new[]
        {
            new CompatibleNoun(confirm.noun, _confirm),
            new CompatibleNoun(deny.noun,    deny.result)
        };
        return _buy;
    }

    private static int _price = -1;
}

/// <summary>
/// Lets the item's words at the terminal replace the page the game picked.
/// </summary>
[HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
internal static class TerminalParsePatch
{
    /// <summary>
    /// Running last lets this postfix see the page other patches settled on and replace it only for
    /// the item's words.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Terminal __instance, ref TerminalNode __result)
    {
        // On an exception __result keeps the game's page, so the terminal still answers.
        try { __result = Store.Override(__instance, __result); }
        catch (Exception e) { Plugin.Log.LogWarning("Ship Turret: terminal override: " + e.Message); }
    }
}

/// <summary>
/// Keeps Dawn's SaveAllUnlockables from tripping over the item, whose object is
/// kept out of StartOfRound.SpawnedShipUnlockables: while it saves, the item gets
/// a stand-in entry (the turret's root, or the StartOfRound object), taken back
/// out afterwards.
/// </summary>
internal static class DawnSaveFix
{
    public static void TryPatch(Harmony harmony)
    {
        var cls = AccessTools.TypeByName("Dawn.Internal.UnlockableSaveDataHandler");
        var m   = cls != null ? AccessTools.Method(cls, "SaveAllUnlockables") : null;
        if (m == null) return;
        harmony.Patch(m,
            prefix:    new HarmonyMethod(typeof(DawnSaveFix), nameof(Prefix)),
            finalizer: new HarmonyMethod(typeof(DawnSaveFix), nameof(Finalizer)));
    }

    private static void Prefix(out int __state)
    {
        __state = -1;
        var sor   = StartOfRound.Instance;
        int index = Store.Index;
        // Adds an entry only when the slot has none, so a real entry is never replaced and __state
        // stays -1 when nothing was added.
        if (sor == null || index < 0 || sor.SpawnedShipUnlockables.ContainsKey(index)) return;
        // The turret's root when it exists, otherwise the StartOfRound object, so the entry never
        // holds null.
        sor.SpawnedShipUnlockables[index] = Turret.Root != null ? Turret.Root : sor.gameObject;
        __state = index;
    }

    /// <summary>
    /// A finalizer runs even when the save throws, so the added entry always comes back out;
    /// returning __exception passes the save's own error through unchanged.
    /// </summary>
    private static Exception Finalizer(Exception __exception, int __state)
    {
        if (__state >= 0) StartOfRound.Instance?.SpawnedShipUnlockables.Remove(__state);
        return __exception;
    }
}
