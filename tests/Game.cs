using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using ShipTurret;
using Stubs;
using Unity.Netcode;
using Xunit;
using Object = UnityEngine.Object;

// The mod's state is static, so one test runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShipTurret.Tests;

/// <summary>Starts the game as the example does: the ship, the plug-ins, a session.</summary>
internal static class Game
{
    internal static Terminal Terminal;

    internal static NetworkManager Start(bool host = true)
    {
        ShipScene.Load();
        Chainloader.Load(Path.Combine(AppContext.BaseDirectory, "Stubs.dll"), Path.Combine(AppContext.BaseDirectory, "ShipTurret.dll"));
        foreach (var e in ((BaseUnityPlugin)Chainloader.PluginInfos[Plugin.Guid].Instance).Config.Entries) e.BoxedValue = e.DefaultValue;
        var nm = host ? ShipScene.HostSession() : NetworkManager.StartClient(1);
        Engine.Step();
        Terminal = Object.FindObjectOfType<Terminal>();
        return nm;
    }

    internal static string Type(string sentence)
    {
        Terminal.Type(sentence);
        Engine.Step();
        return Terminal.screenText.text;
    }

    internal static void Unlock()
    {
        Store.HostUnlockFree();
        Engine.Step();
    }

    internal static EnemyAI Monster(int i) => RoundManager.Instance.SpawnedEnemies[i];

    /// <summary>Aims the host's turret at a monster's centre, as an operator with this id.</summary>
    internal static void AimAt(EnemyAI e, ulong from = 0)
    {
        Turret.AimAt(Host.Centre(e), out float yaw, out float pitch);
        Host.SetAim(from, yaw, pitch);
    }
}
