// The start: plays the host's part of the game, so the plug-in can be tried here. Each line of
// input is typed at the ship's terminal; while the turret view is open it is keys or the mouse.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using ModMenu;
using Stubs;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

ShipScene.Load();
string dir = AppContext.BaseDirectory;
// Order matters: the chainloader skips a plug-in whose hard dependency is not registered yet, so
// Stubs.dll is loaded ahead of ShipTurret.dll. Each plug-in's Awake runs inside this call.
Chainloader.Load(Path.Combine(dir, "Stubs.dll"), Path.Combine(dir, "ShipTurret.dll"));
ShipScene.HostSession();
// This one frame sends Start to every behaviour made so far, before the terminal and the player
// are looked up.
Engine.Step();
var terminal = Object.FindObjectOfType<Terminal>();
var player = StartOfRound.Instance.localPlayerController;
Console.WriteLine("Landed, with two monsters out in front. Type at the terminal, or: menu, press ROW, set ROW = VALUE,");
Console.WriteLine("hull NAME ROOF-HEIGHT, save, wait SECONDS. In the turret view: mouse DX DY, click, KEY [SECONDS].");
// Holds the last turret position printed, or null. It is compared after each command, so the roof
// line is printed only when it changes.
string shown = null;

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith("#")) continue;
    Console.WriteLine("> " + line);
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    string rest = line.Substring(words[0].Length).Trim();
    // The view counts as open whenever the gameplay camera is off. The mouse and click commands
    // match only then; otherwise they fall through and are typed at the terminal.
    bool inView = !player.gameplayCamera.enabled;
    switch (words[0].ToLowerInvariant())
    {
        // Run turns seconds into 0.02 s frames, with at least one: wait 1 runs 50 frames.
        case "wait": Engine.Run(float.Parse(rest)); break;
        case "menu": foreach (var row in MenuApi.Rows) Console.WriteLine(MenuApi.Describe(row)); break;
        case "press": Console.WriteLine(MenuApi.Press(rest)); Engine.Step(); break;
        case "set":
            // "set Volume = 0.5" splits into "Volume" and "0.5"; anything after a second = is
            // dropped.
            string[] kv = rest.Split('=');
            Console.WriteLine(MenuApi.Set(kv[0].Trim(), kv[1].Trim()));
            Engine.Step();
            break;
        case "hull": NewShip.Applier.Fit(words[1], float.Parse(words[2])); Engine.Step(); break;
        case "save":
            Dawn.Internal.UnlockableSaveDataHandler.SaveAllUnlockables();
            Console.WriteLine("saved: " + string.Join(", ", Dawn.Internal.UnlockableSaveDataHandler.Saved));
            break;
        case "mouse" when inView:
            Mouse.current.delta.value = new Vector2(float.Parse(words[1]), float.Parse(words[2]));
            Engine.Step();
            break;
        case "click" when inView: Tap(Mouse.current.leftButton, 0f); break;
        default:
            // A key name followed by seconds, such as "w 0.5", holds that key for 25 frames.
            if (inView && Enum.TryParse(words[0], true, out Key key))
                Tap(Keyboard.current[key], words.Length > 1 ? float.Parse(words[1]) : 0f);
            else if (inView) Console.WriteLine("in the turret view: mouse DX DY, click, KEY [SECONDS], wait SECONDS");
            else
            {
                terminal.Type(line);
                Engine.Step();
                Console.WriteLine(terminal.screenText.text.TrimEnd());
            }
            break;
    }
    // Every command ends with one more frame, so the lines printed below reflect its effects.
    Engine.Step();
    if (!player.gameplayCamera.enabled) Console.WriteLine(GUI.label);
    foreach (var e in RoundManager.Instance.SpawnedEnemies.Where(e => e.stunNormalizedTimer > 0f))
        Console.WriteLine($"  {e.enemyType.enemyName} is stunned for {e.stunNormalizedTimer:0.0} s");
    var turret = Resources.FindObjectsOfTypeAll<Transform>().FirstOrDefault(t => t.name == "ShipTurret");
    string at = turret != null ? turret.position.ToString() : null;
    // Vector3.ToString rounds to two decimals, so a move of less than 0.005 m is not reported.
    if (at != shown) Console.WriteLine(at != null ? $"  The turret stands on the roof at {at}." : "  The turret is gone from the roof.");
    shown = at;
}

// Holds the button for at least one frame: 0 seconds becomes Engine.Dt, which Run turns into
// exactly one step.
static void Tap(UnityEngine.InputSystem.ButtonControl button, float seconds)
{
    button.Set(true);
    Engine.Run(Math.Max(seconds, Engine.Dt));
    button.Set(false);
}
