using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ShipTurret;

/// <summary>
/// The turret's messages over Netcode's named messages: the host's state, zaps and
/// stuns go out to the players; their aims and commands come in to the host.
/// </summary>
internal static class Net
{
    private const string StateMsg = "ShipTurret.State", ZapMsg = "ShipTurret.Zap", StunMsg = "ShipTurret.Stun",
        AimMsg = "ShipTurret.Aim", CommandMsg = "ShipTurret.Command", AnswerMsg = "ShipTurret.Answer";

    /// <summary>The host's light range as this player last heard it; negative until then.</summary>
    private static float _hostRange = -1f;

    /// <summary>The host's answer to this player's last command: an error, or null.</summary>
    internal static string Error;

    /// <summary>The network manager while in a session, else null.</summary>
    internal static NetworkManager NM => NetworkManager.Singleton is { IsListening: true } nm ? nm : null;

    internal static float LightRange => NM is { IsServer: false } && _hostRange >= 0f ? _hostRange : Plugin.LightRange.Value;

    /// <summary>A new session: the host listens for aims and commands, a player for the rest.</summary>
    internal static void Start(NetworkManager nm)
    {
        _hostRange = -1f;
        Error = null;
        CustomMessagingManager msgs = nm.CustomMessagingManager;
        if (nm.IsServer)
        {
            msgs.RegisterNamedMessageHandler(AimMsg, OnAim);
            msgs.RegisterNamedMessageHandler(CommandMsg, OnCommand);
            // A player who joins later is sent the state at once. Removed first, so a manager
            // that outlives a session doesn't send it twice.
            nm.OnClientConnectedCallback -= SendState;
            nm.OnClientConnectedCallback += SendState;
            return;
        }
        msgs.RegisterNamedMessageHandler(StateMsg, OnState);
        msgs.RegisterNamedMessageHandler(ZapMsg, OnZap);
        msgs.RegisterNamedMessageHandler(StunMsg, OnStun);
        msgs.RegisterNamedMessageHandler(AnswerMsg, OnAnswer);
    }

    // ------------------------------------------------------------ host to players

    internal static void Broadcast()
    {
        NetworkManager nm = NM;
        if (nm == null || !nm.IsServer) return;
        using FastBufferWriter w = StateWriter();
        ToPlayers(StateMsg, w);
    }

    private static void SendState(ulong to)
    {
        using FastBufferWriter w = StateWriter();
        NM.CustomMessagingManager.SendNamedMessage(StateMsg, to, w);
    }

    private static FastBufferWriter StateWriter()
    {
        TurretState s = Host.State;
        var w = new FastBufferWriter(64, Allocator.Temp);
        w.WriteValueSafe(s.Yaw);
        w.WriteValueSafe(s.Pitch);
        w.WriteValueSafe(s.Light);
        w.WriteValueSafe(s.Overheated);
        w.WriteValueSafe(s.Heat);
        w.WriteValueSafe(s.Recharge);
        w.WriteValueSafe(s.Operator);
        w.WriteValueSafe(Plugin.LightRange.Value);
        w.WriteValueSafe(Store.CurrentPrice);
        return w;
    }

    private static void OnState(ulong sender, FastBufferReader r)
    {
        var s = new TurretState();
        r.ReadValueSafe(out s.Yaw);
        r.ReadValueSafe(out s.Pitch);
        r.ReadValueSafe(out s.Light);
        r.ReadValueSafe(out s.Overheated);
        r.ReadValueSafe(out s.Heat);
        r.ReadValueSafe(out s.Recharge);
        r.ReadValueSafe(out s.Operator);
        r.ReadValueSafe(out float range);
        r.ReadValueSafe(out int price);
        Host.State = s;
        Store.ApplyPrice(price);
        if (range != _hostRange)
        {
            _hostRange = range;
            Turret.ApplyBeam();
        }
    }

    /// <summary>Draws the arc and stuns here, then on every other player's machine.</summary>
    internal static void SendZap(Vector3 end, bool hit, IList<ulong> ids, float stun)
    {
        Turret.Zap(end, hit);
        Host.ApplyStun(ids, stun);
        using var w = new FastBufferWriter(64, Allocator.Temp);
        w.WriteValueSafe(end);
        w.WriteValueSafe(hit);
        WriteStun(w, ids, stun);
        ToPlayers(ZapMsg, w);
    }

    private static void OnZap(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out Vector3 end);
        r.ReadValueSafe(out bool hit);
        Turret.Zap(end, hit);
        OnStun(sender, r);
    }

    internal static void SendStun(IList<ulong> ids, float stun)
    {
        Host.ApplyStun(ids, stun);
        using var w = new FastBufferWriter(64, Allocator.Temp);
        WriteStun(w, ids, stun);
        ToPlayers(StunMsg, w);
    }

    private static void OnStun(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out float stun);
        r.ReadValueSafe(out int count);
        var ids = new List<ulong>();
        for (int i = 0; i < count; i++)
        {
            r.ReadValueSafe(out ulong id);
            ids.Add(id);
        }
        Host.ApplyStun(ids, stun);
    }

    private static void WriteStun(FastBufferWriter w, IList<ulong> ids, float stun)
    {
        w.WriteValueSafe(stun);
        w.WriteValueSafe(ids.Count);
        foreach (ulong id in ids) w.WriteValueSafe(id);
    }

    private static void ToPlayers(string name, FastBufferWriter w)
    {
        NetworkManager nm = NM;
        if (nm == null) return;
        foreach (ulong id in nm.ConnectedClientsIds)
            if (id != nm.LocalClientId) nm.CustomMessagingManager.SendNamedMessage(name, id, w);
    }

    private static void OnAnswer(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out string error);
        Error = error.Length > 0 ? error : null;
    }

    // ------------------------------------------------------------ players to host

    /// <summary>The operator's aim; the host takes its own directly.</summary>
    internal static void SendAim(float yaw, float pitch)
    {
        NetworkManager nm = NM;
        if (nm == null) return;
        if (nm.IsServer) { Host.SetAim(nm.LocalClientId, yaw, pitch); return; }
        using var w = new FastBufferWriter(16, Allocator.Temp);
        w.WriteValueSafe(yaw);
        w.WriteValueSafe(pitch);
        nm.CustomMessagingManager.SendNamedMessage(AimMsg, NetworkManager.ServerClientId, w);
    }

    private static void OnAim(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out float yaw);
        r.ReadValueSafe(out float pitch);
        Host.SetAim(sender, yaw, pitch);
    }

    /// <summary>Code 1 toggles the light, code 2 fires; the host's error comes back to Error.</summary>
    internal static void SendCommand(byte cmd)
    {
        NetworkManager nm = NM;
        if (nm == null) return;
        if (nm.IsServer) { Error = Host.Command(nm.LocalClientId, cmd); return; }
        using var w = new FastBufferWriter(4, Allocator.Temp);
        w.WriteValueSafe(cmd);
        nm.CustomMessagingManager.SendNamedMessage(CommandMsg, NetworkManager.ServerClientId, w);
    }

    private static void OnCommand(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out byte cmd);
        using var w = new FastBufferWriter(32, Allocator.Temp);
        w.WriteValueSafe(Host.Command(sender, cmd) ?? "");
        NM.CustomMessagingManager.SendNamedMessage(AnswerMsg, sender, w);
    }
}
