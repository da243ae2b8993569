using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ShipTurret;

/// <summary>
/// The turret's brain, which lives on the host (who owns the enemies and can
/// stun them). Its state reaches the other players through Net.
/// </summary>
internal static class Host
{
    internal static TurretState State = new();

    /// <summary>
    /// In degrees. SetAim clamps every pitch to this range.
    /// </summary>
    internal const float PitchMin = -30f, PitchMax = 55f;

    /// <summary>The spotlight's half-angle in degrees: a monster inside it, in range and in sight, starts to be dazzled.</summary>
    internal const float LightCone = 15f;

    /// <summary>The arc fires where the barrel points; a monster counts when it is within this angle OR close to the beam's line.</summary>
    internal const float ArcCone = 7f;

    internal static bool Dirty;
    private static readonly Dictionary<ulong, float> _exposure = new();
    private static readonly Dictionary<ulong, float> _dazzledUntil = new();
    private static byte _sentHeat = 255, _sentRecharge = 255;
    private static float _readyAt, _nextSend, _nextDazzle, _operatorSeen;

    /// <summary>
    /// Dirty is set so the fresh state goes out on the next Tick.
    /// </summary>
    internal static void OnSessionStart()
    {
        State = new TurretState();
        Dirty = true;
        _readyAt = _nextSend = _nextDazzle = 0f;
        _exposure.Clear();
        _dazzledUntil.Clear();
    }

    /// <summary>
    /// Cools the turret, updates recharge, frees a silent operator, dazzles every 0.2 s and
    /// broadcasts at most ten times a second.
    /// </summary>
    internal static void Tick()
    {
        float now = Time.time, dt = Time.deltaTime;
        var s = State;
        if (s.Heat > 0f)
        {
            // With Cooling 10 at 50 fps, heat drops 0.2 per frame.
            s.Heat = Mathf.Max(0f, s.Heat - Plugin.Cooling.Value * dt);
            if (s.Heat <= 0f && s.Overheated)
            {
                s.Overheated = false;
                Dirty = true;
                Plugin.Debug("cooled down");
            }
        }
        // The bar empties with a shot and fills back to full over ArcRecharge.
        s.Recharge = _readyAt > now
            ? Mathf.Clamp01(1f - ((_readyAt - now) / Mathf.Max(0.01f, Plugin.ArcRecharge.Value)))
            : 1f;

        // The bar is shipped as whole numbers so a clock's wobble doesn't resend it.
        byte heat = (byte)Mathf.RoundToInt(s.Heat * 2.55f);
        // Heat 40 ships as 102. With ArcRecharge 4 and 1 s left, recharge is 0.75 and ships as
        // 191.
        byte recharge = (byte)Mathf.RoundToInt(s.Recharge * 255f);
        if (heat != _sentHeat || recharge != _sentRecharge) Dirty = true;

        // Nobody holds it, or the last one dropped it without letting go.
        if (s.Operator != ulong.MaxValue && now - _operatorSeen > 2.5f)
        {
            // An operator who hasn't aimed for 2.5 s is let go.
            s.Operator = ulong.MaxValue;
            Dirty = true;
        }

        if (now >= _nextDazzle)
        {
            // Exposure grows by a fixed 0.2 per call, whatever time really passed.
            _nextDazzle = now + 0.2f;
            Dazzle(0.2f);
        }

        if (Dirty && now >= _nextSend)
        {
            // Changes made inside the 0.1 s wait stay Dirty and go out in the next send.
            _nextSend = now + 0.1f;
            Dirty = false;
            _sentHeat = heat;
            _sentRecharge = recharge;
            Net.Broadcast();
        }
    }

    /// <summary>Aims from an operator: the host keeps the last one only.</summary>
    internal static void SetAim(ulong from, float yaw, float pitch)
    {
        var s = State;
        yaw = Mathf.Repeat(yaw, 360f);
        pitch = Mathf.Clamp(pitch, PitchMin, PitchMax);
        // DeltaAngle treats 359.99 and 0.01 as 0.02 apart, so wrapping past 0 doesn't resend. A
        // new operator always does.
        if (Mathf.Abs(Mathf.DeltaAngle(s.Yaw, yaw)) > 0.05f
            || Mathf.Abs(s.Pitch - pitch) > 0.05f || s.Operator != from) Dirty = true;
        s.Yaw = yaw;
        s.Pitch = pitch;
        s.Operator = from;
        // Keeps the 2.5 s release in Tick from firing.
        _operatorSeen = Time.time;
    }

    /// <summary>Returns an error to tell the client, or null.</summary>
    internal static string Command(ulong from, byte cmd)
    {
        // Code 1 toggles the light and code 2 fires with the recharge. Any other code is ignored
        // without an error.
        if (!Store.Unlocked || !Turret.Built) return "TURRET OFFLINE";
        switch (cmd)
        {
            case 1:
                State.Light = !State.Light; Dirty = true;
                Plugin.Debug("spotlight " + (State.Light ? "on" : "off"));
                return null;
            case 2:
                return Fire(false);
            default:
                return null;
        }
    }

    internal static void SetLight(bool on)
    {
        if (State.Light == on) return;
        State.Light = on;
        Dirty = true;
    }

    internal static string CoolNow()
    {
        var s = State;
        s.Heat = 0f;
        s.Overheated = false;
        // Zero means the next Tick shows the recharge as full.
        _readyAt = 0f;
        Dirty = true;
        return "turret cooled and recharged";
    }

    // --------------------------------------------------------------------- firing

    /// <summary>Stunnable enemies that are alive and outdoors.</summary>
    internal static IEnumerable<EnemyAI> Outdoor()
    {
        var rm = RoundManager.Instance;
        if (rm == null || rm.SpawnedEnemies == null) yield break;
        foreach (var e in rm.SpawnedEnemies)
        {
            if (e == null || !e.isOutside || e.isEnemyDead) continue;
            if (e.enemyType == null || !e.enemyType.canBeStunned) continue;
            yield return e;
        }
    }

    /// <summary>A point between an enemy's feet and its eye, or a metre above its feet if it has no eye.</summary>
    internal static Vector3 Centre(EnemyAI e)
    {
        if (e.eye == null) return e.transform.position + Vector3.up;
        // The point sits 60% of the way from feet to eye.
        return Vector3.Lerp(e.transform.position, e.eye.position, 0.6f);
    }

    /// <summary>
    /// Trigger colliders never block the line.
    /// </summary>
    private static bool Clear(Vector3 a, Vector3 b)
        => !Physics.Linecast(a, b, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
            QueryTriggerInteraction.Ignore);

    /// <summary>
    /// The arc fires where the barrel points, assisted: the outdoor monster in
    /// sight whose centre is within ArcCone of the line or close to the beam,
    /// else whatever the ray hits, else a point ahead. free skips the recharge,
    /// for the menu's button; the heat still counts.
    /// </summary>
    internal static string Fire(bool free)
    {
        var start = StartOfRound.Instance;
        var s = State;
        if (start == null || !Turret.Built) return "TURRET OFFLINE";
        if (start.inShipPhase) return "NO TARGETS IN ORBIT";
        if (s.Overheated) return "OVERHEATED";
        if (!free && Time.time < _readyAt) return "ARC CHARGING";

        Turret.Ray(s.Yaw, s.Pitch, out var muzzle, out var aim);
        float range = Plugin.ArcRange.Value;
        EnemyAI best = null;
        float bestAngle = float.MaxValue;
        foreach (var e in Outdoor())
        {
            var c = Centre(e);
            var to = c - muzzle;
            float d = to.magnitude;
            // Targets closer than 0.3 m are skipped.
            if (d > range || d < 0.3f) continue;
            float angle = Vector3.Angle(aim, to);
            // If aim is unit length, the cross product's size is the distance off the beam's line.
            // A monster 10 m out and 1 m off passes at about 5.7°.
            if (angle > ArcCone && Vector3.Cross(aim, to).magnitude > 1.2f) continue;   // neither within the angle nor close to the beam's line
            // The line test alone would accept monsters behind the muzzle.
            if (Vector3.Dot(aim, to) <= 0f) continue;
            if (!Clear(muzzle, c)) continue;
            // The smallest angle wins, not the nearest monster.
            if (angle < bestAngle) { bestAngle = angle; best = e; }
        }

        Vector3 aimEnd;
        if (best != null) aimEnd = Centre(best);
        else if (Physics.Raycast(muzzle, aim, out var hit, range, start.collidersAndRoomMaskAndDefault,
            QueryTriggerInteraction.Ignore)) aimEnd = hit.point;
        // Nothing in the way: the arc ends in the air, no further than 14 m.
        else aimEnd = muzzle + aim * Mathf.Min(range, 14f);

        // Splash centres on where the arc ends, so it can stun even when no monster was the
        // target.
        var stunned = new List<ulong>();
        if (best != null) stunned.Add(best.NetworkObjectId);
        float splash = Plugin.ArcSplash.Value;
        if (splash > 0f)
            foreach (var e in Outdoor())
            {
                if (e == best) continue;
                if (Vector3.Distance(Centre(e), aimEnd) > splash) continue;
                // Starting 0.3 m above the end keeps the ground under a hit point from blocking
                // its own check.
                if (!Clear(aimEnd + Vector3.up * 0.3f, Centre(e))) continue;
                stunned.Add(e.NetworkObjectId);
            }

        s.Heat = Mathf.Min(100f, s.Heat + Plugin.ArcHeat.Value);
        if (s.Heat >= 100f && !s.Overheated) { s.Overheated = true; Plugin.Debug("overheated"); }
        // A free shot leaves a running recharge alone.
        if (!free) _readyAt = Time.time + Plugin.ArcRecharge.Value;
        Dirty = true;
        Plugin.Debug($"arc {(best != null ? "hit " + best.enemyType.enemyName : "missed")}, {stunned.Count} stunned, heat {s.Heat:0}");
        Net.SendZap(aimEnd, best != null, stunned, Plugin.ArcStun.Value);
        return null;
    }

    /// <summary>The menu's fire button: wheels the turret onto the nearest monster it can see, then fires. Local only.</summary>
    internal static string FireAtNearest()
    {
        if (!Turret.Built) return "the turret isn't built";
        Turret.Ray(State.Yaw, State.Pitch, out var muzzle, out _);
        var pick = Outdoor().Where(e => Clear(muzzle, Centre(e)))
            .OrderBy(e => Vector3.Distance(muzzle, Centre(e))).FirstOrDefault();
        if (pick == null) return "no outdoor monster in sight";
        Turret.AimAt(Centre(pick), out float y, out float p);
        SetAim(NetworkId.Local, y, p);
        // Clearing the operator at once leaves the turret free, rather than held for 2.5 s by this
        // player.
        State.Operator = ulong.MaxValue;
        // An error from Fire takes the place of the success message.
        return Fire(true) ?? "fired at " + pick.enemyType.enemyName;
    }

    // -------------------------------------------------------------------- dazzle

    /// <summary>
    /// The searchlight: anything in the beam long enough goes blind. Tracked
    /// per enemy in <see cref="_exposure"/>, and dropped when it leaves the beam.
    /// </summary>
    private static void Dazzle(float step)
    {
        // Exposure is dropped whenever dazzling can't happen, but each enemy's cooldown in
        // _dazzledUntil is kept.
        var start = StartOfRound.Instance;
        var s = State;
        if (!s.Light || !Plugin.Blinds.Value || start == null || start.inShipPhase || !Turret.Built)
        {
            _exposure.Clear();
            return;
        }

        Turret.Ray(s.Yaw, s.Pitch, out var origin, out var aim);
        var lens = Turret.LensWorld(s.Yaw, s.Pitch);
        float now = Time.time;
        var hit = new List<ulong>();
        var seen = new HashSet<ulong>();
        foreach (var e in Outdoor())
        {
            ulong id = e.NetworkObjectId;
            var c = Centre(e);
            var to = c - lens;
            // Range and sight are measured from the lens, while the cone uses the barrel's aim.
            if (to.magnitude > Plugin.LightRange.Value) continue;
            if (Vector3.Angle(aim, to) > LightCone) continue;
            if (!Clear(lens, c)) continue;
            seen.Add(id);

            _exposure.TryGetValue(id, out float held);
            held += step;
            _dazzledUntil.TryGetValue(id, out float cooldown);
            // With BlindAfter 1, it takes five 0.2 s steps. Afterwards exposure restarts, so a
            // second dazzle needs both a full exposure and the cooldown.
            if (held >= Plugin.BlindAfter.Value && now >= cooldown)
            {
                hit.Add(id);
                _dazzledUntil[id] = now + Plugin.BlindCooldown.Value;
                held = 0f;
                Plugin.Debug("dazzled " + e.enemyType.enemyName);
            }
            _exposure[id] = held;
        }
        // Leaving the beam loses all built-up exposure.
        foreach (var k in _exposure.Keys.Where(k => !seen.Contains(k)).ToList()) _exposure.Remove(k);
        if (hit.Count > 0) Net.SendStun(hit, Plugin.BlindStun.Value);
    }

    // ------------------------------------------------------------ applying a stun

    /// <summary>Stuns the enemies with these ids on this machine.</summary>
    internal static void ApplyStun(IList<ulong> ids, float amount)
    {
        // Ids with no living enemy are skipped. One failed stun doesn't stop the rest.
        if (ids == null || ids.Count == 0) return;
        var rm = RoundManager.Instance;
        if (rm == null) return;
        foreach (var obj in rm.SpawnedEnemies)
        {
            if (obj == null || obj.isEnemyDead) continue;
            if (!ids.Contains(obj.NetworkObjectId)) continue;
            try { obj.SetEnemyStunned(true, amount); }
            catch (Exception e) { Plugin.Log.LogWarning($"Ship Turret: couldn't stun {obj.name}: {e.Message}"); }
        }
    }
}

/// <summary>
/// The local player's client id, or 0 without a network manager.
/// </summary>
internal static class NetworkId
{
    internal static ulong Local
        => Net.NM != null ? Net.NM.LocalClientId : 0ul;
}
