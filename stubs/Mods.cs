// Stand-ins for the other mods the plug-in talks to: LethalLib's unlockables, Mod Menu's tab
// rows, NewShip's fitted hull and Dawn's save of the ship's unlockables.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "1.0.0")]
    public class LethalLibPlugin : BaseUnityPlugin { }
}

namespace LethalLib.Modules
{
    public enum StoreType { None, ShipUpgrade, Decor }

    public static class Unlockables
    {
        private static readonly List<(UnlockableItem item, TerminalNode prompt, TerminalNode bought)> Registered = new();

        /// <summary>
        /// The store type and the info node are ignored and nothing is added to any store list,
        /// unlike LethalLib, which uses the store type to choose where the terminal offers the
        /// unlockable.
        /// </summary>
        public static void RegisterUnlockable(UnlockableItem unlockable, StoreType storeType, TerminalNode buyNode1, TerminalNode buyNode2, TerminalNode itemInfo, int price)
        {
            var bought = buyNode2 ?? ScriptableObject.CreateInstance<TerminalNode>();
            bought.displayText = $"Ordered the {unlockable.unlockableName}! Your new balance is [playerCredits].\n\n";
            bought.clearPreviousText = bought.buyUnlockable = true;
            var prompt = buyNode1 ?? ScriptableObject.CreateInstance<TerminalNode>();
            prompt.displayText = $"You have requested to order the {unlockable.unlockableName}. Total cost of item: [totalCost].\n\nPlease CONFIRM or DENY.\n\n";
            prompt.clearPreviousText = prompt.isConfirmationNode = prompt.overrideOptions = true;
            prompt.itemCost = bought.itemCost = price;
            Registered.Add((unlockable, prompt, bought));
        }

        public static void UpdateUnlockablePrice(UnlockableItem unlockable, int price)
        {
            foreach (var r in Registered.Where(r => r.item == unlockable)) r.prompt.itemCost = r.bought.itemCost = price;
        }

        internal static void AddToShip(StartOfRound sor)
        {
            var words = Resources.FindObjectsOfTypeAll<TerminalNode>().First(n => n.isConfirmationNode && n.shipUnlockableID >= 0).terminalOptions;
            foreach (var (item, prompt, bought) in Registered)
            {
                if (!sor.unlockablesList.unlockables.Contains(item)) sor.unlockablesList.unlockables.Add(item);
                prompt.shipUnlockableID = bought.shipUnlockableID = sor.unlockablesList.unlockables.IndexOf(item);
                prompt.terminalOptions = new[] { new CompatibleNoun(words[0].noun, bought), words[1] };
            }
        }
    }
}

namespace ModMenu
{
    [BepInPlugin("zenlebex.lethalcompany.modmenu", "Mod Menu", "0.3.6")]
    public class ModMenuPlugin : BaseUnityPlugin { }

    public class Row
    {
        public string tab, label, who, why;
        public bool host, guests, tuning;
        public Func<string> run, disabledWhy;
        public Func<bool> state;
        public ConfigEntryBase entry;
    }

    public static class MenuApi
    {
        public static readonly List<Row> Rows = new();
        private static bool _tuning;

        public static void Button(string tab, string label, Func<string> run, bool host = false, bool guests = false, string who = null, Func<string> disabledWhy = null)
            => Rows.Add(new Row { tab = tab, label = label, run = run, host = host, guests = guests, who = who, disabledWhy = disabledWhy, tuning = _tuning });

        public static void Toggle(string tab, string label, Func<bool> get, Func<bool, string> set, bool host = false, bool guests = false, Func<string> disabledWhy = null)
            => Rows.Add(new Row { tab = tab, label = label, state = get, run = () => set(!get()), host = host, guests = guests, disabledWhy = disabledWhy, tuning = _tuning });

        public static void Setting(string tab, ConfigEntryBase entry, string label, bool hostOnly = false, string why = null)
            => Rows.Add(new Row { tab = tab, label = label, entry = entry, host = hostOnly, why = why, tuning = _tuning });

        public static void Tuning(Action rows)
        {
            _tuning = true;
            try { rows(); }
            finally { _tuning = false; }
        }

        private static Row Find(string label) => Rows.FirstOrDefault(r => string.Equals(r.label, label, StringComparison.OrdinalIgnoreCase));

        private static string Refused(Row r)
        {
            if (r.host && !r.guests && NetworkManager.Singleton is { IsHost: false }) return "the host's only";
            return r.disabledWhy?.Invoke();
        }

        public static string Describe(Row r)
            => (r.tuning ? "  tuning: " : "  ") + r.label
               + (r.entry != null ? " = " + r.entry.GetSerializedValue() : r.state != null ? (r.state() ? " [on]" : " [off]") : "")
               + (Refused(r) is string why ? $" (disabled: {why})" : "");

        public static string Press(string label)
        {
            var r = Find(label);
            if (r?.run == null) return "no such button";
            return Refused(r) is string why ? "disabled: " + why : r.run() ?? "done";
        }

        public static string Set(string label, string value)
        {
            var r = Find(label);
            if (r?.entry == null) return "no such setting";
            if (Refused(r) is string why) return "disabled: " + why;
            r.entry.SetSerializedValue(value);
            return r.label + " = " + r.entry.GetSerializedValue();
        }
    }
}

namespace NewShip
{
    [BepInPlugin("zenlebex.lethalcompany.newship", "NewShip", "1.0.0")]
    public class NewShipPlugin : BaseUnityPlugin { }

    public static class Applier
    {
        public static GameObject Instance { get; private set; }

        public static GameObject Fit(string name, float roofHeight)
        {
            if (Instance) UnityEngine.Object.Destroy(Instance);
            var ship = StartOfRound.Instance.elevatorTransform;
            Instance = new GameObject(name);
            Instance.transform.SetParent(ship, false);
            Stubs.ShipScene.Box("Shell", Instance.transform, new Vector3(0f, roofHeight / 2f, 0f), new Vector3(7f, roofHeight, 9f));
            return Instance;
        }
    }
}

namespace Dawn.Internal
{
    public static class UnlockableSaveDataHandler
    {
        public static readonly List<string> Saved = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveAllUnlockables()
        {
            var sor = StartOfRound.Instance;
            var list = sor.unlockablesList.unlockables;
            Saved.Clear();
            for (int i = 0; i < list.Count; i++)
                if (list[i].hasBeenUnlockedByPlayer) Saved.Add(list[i].unlockableName + ": " + sor.SpawnedShipUnlockables[i].name);
        }
    }
}
