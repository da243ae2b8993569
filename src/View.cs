using UnityEngine;
using UnityEngine.InputSystem;

namespace ShipTurret;

/// <summary>
/// Looking through the turret, taken from the terminal: the mouse and W, A, S, D aim,
/// and the aim and the commands go to the host, which answers with its state.
/// </summary>
internal static class View
{
    internal static bool Open;
    internal static float Yaw, Pitch;

    private static Terminal _term;
    private static int _openFrame = -1;
    private static Camera _cam;
    private static float _sentYaw, _sentPitch, _sentAt;

    /// <summary>Waits a frame, so the terminal finishes showing its page first.</summary>
    internal static void OpenNextFrame(Terminal term)
    {
        _term = term;
        _openFrame = Time.frameCount + 1;
    }

    internal static void Tick()
    {
        if (_openFrame >= 0 && Time.frameCount >= _openFrame) Show();
        if (!Open) return;
        // The camera sat on the head, so a turret gone with its scene takes the view along.
        if (!Turret.Built) { Close(); return; }
        Keyboard keys = Keyboard.current;
        Mouse mouse = Mouse.current;
        if (keys[Key.Escape].wasPressedThisFrame) { Close(); return; }

        Vector2 look = mouse.delta.ReadValue() * Plugin.MouseSpeed.Value;
        float turn = Plugin.KeySpeed.Value * Time.deltaTime;
        look.x += ((keys[Key.D].isPressed ? 1f : 0f) - (keys[Key.A].isPressed ? 1f : 0f)) * turn;
        look.y += ((keys[Key.W].isPressed ? 1f : 0f) - (keys[Key.S].isPressed ? 1f : 0f)) * turn;
        if (Plugin.InvertLook.Value) look.y = -look.y;
        Yaw = Mathf.Repeat(Yaw + look.x, 360f);
        Pitch = Mathf.Clamp(Pitch + look.y, Host.PitchMin, Host.PitchMax);

        bool light = keys[Key.F].wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame;
        bool fire = keys[Key.Space].wasPressedThisFrame || mouse.leftButton.wasPressedThisFrame;
        // Ten aims a second while it turns and one a second while it's still keep the host from
        // letting go after 2.5 s; a command takes the aim along, so it fires where it points.
        bool moved = Yaw != _sentYaw || Pitch != _sentPitch;
        if (light || fire || Time.time - _sentAt >= (moved ? 0.1f : 1f)) SendAim();
        if (light) Net.SendCommand(1);
        if (fire) Net.SendCommand(2);
    }

    private static void SendAim()
    {
        _sentYaw = Yaw;
        _sentPitch = Pitch;
        _sentAt = Time.time;
        Net.SendAim(Yaw, Pitch);
    }

    private static void Show()
    {
        _openFrame = -1;
        var player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        if (!Turret.Built || player == null) return;
        if (_term != null) _term.QuitTerminal();
        _cam = new GameObject("ShipTurret.Camera").AddComponent<Camera>();
        _cam.transform.SetParent(Turret.Head, false);
        _cam.transform.localPosition = Art.Cam;
        player.gameplayCamera.enabled = false;
        player.disableLookInput = player.disableMoveInput = true;
        Yaw = Host.State.Yaw;
        Pitch = Host.State.Pitch;
        Open = true;
        SendAim();
        Plugin.Debug("view open");
    }

    /// <summary>Gives the player back their camera and controls.</summary>
    internal static void Close()
    {
        _openFrame = -1;
        if (!Open) return;
        Open = false;
        if (_cam != null) Object.Destroy(_cam.gameObject);
        var player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        if (player == null) return;
        player.gameplayCamera.enabled = true;
        player.disableLookInput = player.disableMoveInput = false;
    }

    /// <summary>The operator's read-out over the camera.</summary>
    internal static void Gui()
    {
        TurretState s = Host.State;
        string arc = s.Overheated ? "OVERHEATED" : s.Recharge >= 1f ? "ARC READY" : $"RECHARGE {s.Recharge * 100f:0}%";
        GUI.Label(new Rect(20f, 20f, 640f, 120f),
            $"SHIP TURRET  yaw {Yaw:0}  pitch {Pitch:0}  light {(s.Light ? "ON" : "OFF")}\n"
            + $"HEAT {s.Heat:0}%  {arc}\n"
            + (Net.Error != null ? Net.Error + "\n" : "")
            + "mouse or W A S D aim, click or SPACE fires, F light, ESC leaves");
    }
}
