/*
 * Exercises the ship-turret plug-in end to end on the stub scene. Each test starts a fresh game
 * with Game.Start and usually unlocks the turret. It then acts through terminal text, the stub
 * keyboard and mouse, Mod Menu rows or named messages. Time moves on with Engine.Step or
 * Engine.Run, and the test then checks the store, the turret, the monsters and the messages sent.
 * Tests that cover both ends record the host's outgoing bytes from CustomMessagingManager.Sent.
 * They then start again with host: false and replay those bytes through Receive, so each payload
 * is checked as written and as read.
 */
using System;
using System.Linq;
using System.Text;
using Dawn.Internal;
using ModMenu;
using Stubs;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ShipTurret.Tests;

public class JobTests
{
    /// <summary>
    /// Before unlocking, only the store entry, its info page and the menu row exist, and nothing is
    /// built. The expected height of 4 after unlocking is the top of the stub ShipBody box, whose
    /// centre is at 2 and whose height is 4.
    /// </summary>
    [Fact]
    public void StartListsTheUpgradeShowsItsInfoAndBuildsItOnTheRoof()
    {
        Game.Start();
        Assert.Equal("Ship turret", StartOfRound.Instance.unlockablesList.unlockables[Store.Index].unlockableName);
        Assert.Contains("Type TURRET at this terminal", Game.Type("info turret"));
        Assert.Contains(MenuApi.Rows, r => r.label == "Find the roof spot again");
        Assert.False(Turret.Built);

        Game.Unlock();
        Assert.True(Turret.Root.transform.IsChildOf(StartOfRound.Instance.elevatorTransform));
        Assert.Equal(4f, Turret.Root.transform.position.y, 3);
        Assert.NotNull(Turret.Head.GetComponentInChildren<Light>());
    }

    /// <summary>
    /// The price of 300 shows on the confirm prompt. With 100 credits, confirm fails and nothing
    /// unlocks. With 1000 credits, the balance drops to 700. The oddly spaced, punctuated and
    /// upper-case inputs still open the prompt, since the following confirm is answered.
    /// </summary>
    [Fact]
    public void BuyingTakesConfirmAndCreditsAndDenyLeavesItLocked()
    {
        Game.Start();
        Assert.Contains("Total cost of item: $300", Game.Type("buy turret"));
        Assert.Contains("Cancelled", Game.Type("deny"));
        Assert.False(Store.Unlocked);

        Game.Terminal.groupCredits = 100;
        Game.Type("Ship  Turret!");
        Assert.Contains("could not afford", Game.Type("confirm"));
        Assert.False(Store.Unlocked);

        Game.Terminal.groupCredits = 1000;
        Game.Type("BUY SHIPTURRET");
        Assert.Contains("new balance is $700", Game.Type("confirm"));
        Assert.True(Store.Unlocked);
        Assert.True(Turret.Built);
    }

    /// <summary>
    /// Terminal.Type is called directly so the camera can be checked on both sides of one
    /// Engine.Step: the view takes over only on the next frame.
    /// </summary>
    [Fact]
    public void TheViewOpensNextFrameAimsFiresAndGivesThePlayerBack()
    {
        Game.Start();
        Game.Unlock();
        var player = StartOfRound.Instance.localPlayerController;
        Game.Terminal.Type("turret");
        Assert.Contains("Linking", Game.Terminal.screenText.text);
        Assert.True(player.gameplayCamera.enabled);
        Engine.Step();
        Assert.False(player.gameplayCamera.enabled);
        Assert.True(player.disableLookInput);

        var hawk = Game.Monster(0);
        Turret.AimAt(Host.Centre(hawk), out float yaw, out float pitch);
        // The delta is the wanted yaw and pitch divided by MouseSpeed. DeltaAngle keeps the yaw in
        // the range -180 to 180.
        Mouse.current.delta.value = new Vector2(Mathf.DeltaAngle(0f, yaw), pitch) * (1f / Plugin.MouseSpeed.Value);
        Engine.Step(6);
        Assert.Equal(yaw, Host.State.Yaw, 1);
        // The operator reads 0, which is NetworkManager.ServerClientId, the id the stub host runs
        // as.
        Assert.Equal(0ul, Host.State.Operator);

        // Space is pressed in one step and released in the next. A single press is enough to stun
        // the hawk for more than 2.
        Keyboard.current[Key.Space].Set(true);
        Engine.Step();
        Keyboard.current[Key.Space].Set(false);
        Engine.Step();
        Assert.True(hawk.stunNormalizedTimer > 2f);
        // A second press straight after the first shot is answered on the GUI label with ARC
        // CHARGING, not with a shot.
        Keyboard.current[Key.Space].Set(true);
        Engine.Step();
        Keyboard.current[Key.Space].Set(false);
        Assert.Contains("ARC CHARGING", GUI.label);

        // Escape hands the camera and look input back at once. The operator reads ulong.MaxValue
        // after a further 2.6 s of game time.
        Keyboard.current[Key.Escape].Set(true);
        Engine.Step();
        Keyboard.current[Key.Escape].Set(false);
        Assert.True(player.gameplayCamera.enabled);
        Assert.False(player.disableLookInput);
        Engine.Run(2.6f);
        Assert.Equal(ulong.MaxValue, Host.State.Operator);
    }

    [Fact]
    public void TheHostTakesAPlayersAimAndShotAndItsStateAndZapReachThePlayer()
    {
        var nm = Game.Start();
        Game.Unlock();
        var sent = nm.CustomMessagingManager.Sent;
        nm.Connect(1);
        // Connecting client 1 must by itself send that client a State message.
        Assert.Contains(sent, m => m.name == "ShipTurret.State" && m.clientId == 1);

        var hawk = Game.Monster(0);
        Turret.AimAt(Host.Centre(hawk), out float yaw, out float pitch);
        // The Aim payload is two floats, yaw then pitch, 4 bytes each.
        var aim = new FastBufferWriter(8, Allocator.Temp);
        aim.WriteValueSafe(yaw);
        aim.WriteValueSafe(pitch);
        nm.CustomMessagingManager.Receive("ShipTurret.Aim", 1, aim.ToArray());
        Assert.Equal(1ul, Host.State.Operator);
        // The one-byte command 2 is sent twice. The first time it stuns the hawk and sends client
        // 1 a Zap. The second time it only gets an Answer back.
        nm.CustomMessagingManager.Receive("ShipTurret.Command", 1, new byte[] { 2 });
        Assert.True(hawk.stunNormalizedTimer > 0f);
        var zap = sent.Last(m => m.name == "ShipTurret.Zap");
        Assert.Equal(1ul, zap.clientId);
        // The Zap payload ends with the target's NetworkObjectId as its last 8 bytes.
        Assert.Equal(hawk.NetworkObjectId, BitConverter.ToUInt64(zap.bytes, zap.bytes.Length - 8));
        nm.CustomMessagingManager.Receive("ShipTurret.Command", 1, new byte[] { 2 });
        var answer = sent.Last(m => m.name == "ShipTurret.Answer");
        // The Answer text starts at offset 4 because the stub writer puts a 4-byte int byte count
        // before the UTF-8 bytes.
        Assert.Equal((1ul, "ARC CHARGING"), (answer.clientId, Encoding.UTF8.GetString(answer.bytes, 4, answer.bytes.Length - 4)));
        Engine.Step(6);
        var state = sent.Last(m => m.name == "ShipTurret.State").bytes;
        float heat = Host.State.Heat;

        // The second half replays the recorded State and Zap as a client. The twin takes the
        // hawk's NetworkObjectId, so the Zap's id reaches it.
        Game.Start(host: false);
        Game.Unlock();
        Host.State = new TurretState();
        var twin = ShipScene.Monster("Baboon hawk", Vector3.zero);
        twin.NetworkObjectId = hawk.NetworkObjectId;
        Net.NM.CustomMessagingManager.Receive("ShipTurret.State", 0, state);
        // Counting materials before the Zap and again half a second later checks that the zap
        // effect leaves no extra Material behind.
        int materials = Resources.FindObjectsOfTypeAll<Material>().Length;
        Net.NM.CustomMessagingManager.Receive("ShipTurret.Zap", 0, zap.bytes);
        Assert.Equal((yaw, 1ul), (Host.State.Yaw, Host.State.Operator));
        Assert.InRange(Host.State.Heat, heat, heat + 1f);
        Assert.Equal(Plugin.ArcStun.Value, twin.stunNormalizedTimer);
        Engine.Run(0.5f);
        Assert.Equal(materials, Resources.FindObjectsOfTypeAll<Material>().Length);
    }

    /// <summary>
    /// After the light is held on the hawk for 0.5 s there is no stun yet. After 0.7 s more, 1.2 s
    /// in all, the stun lies between 1 and BlindStun. The second session turns Blinds off and
    /// expects no stun even after 2 s.
    /// </summary>
    [Fact]
    public void TheLitBeamDazzlesAMonsterHeldInItUnlessBlindsIsOff()
    {
        Game.Start();
        Game.Unlock();
        var hawk = Game.Monster(0);
        Game.AimAt(hawk);
        Host.SetLight(true);
        Engine.Run(0.5f);
        Assert.Equal(0f, hawk.stunNormalizedTimer);
        Engine.Run(0.7f);
        Assert.InRange(hawk.stunNormalizedTimer, 1f, Plugin.BlindStun.Value);
        Assert.True(Turret.Head.GetComponentInChildren<Light>().enabled);

        Game.Start();
        Game.Unlock();
        Plugin.Blinds.Value = false;
        hawk = Game.Monster(0);
        Game.AimAt(hawk);
        Host.SetLight(true);
        Engine.Run(2f);
        Assert.Equal(0f, hawk.stunNormalizedTimer);
    }

    /// <summary>
    /// Host.Command answers with refusal text before unlock and while in orbit. Host.Fire returns
    /// null when it fires. The keeper is untouched at its own spot, but 1.5 units from the hawk it
    /// takes the full ArcStun. The third shot leaves the turret overheated, a fourth is refused,
    /// and 11 s of running clears it.
    /// </summary>
    [Fact]
    public void TheArcRefusesOfflineAndInOrbitSplashesAndOverheatsUntilCooled()
    {
        Game.Start();
        Assert.Equal("TURRET OFFLINE", Host.Command(0, 2));
        Game.Unlock();
        StartOfRound.Instance.inShipPhase = true;
        Assert.Equal("NO TARGETS IN ORBIT", Host.Command(0, 2));
        StartOfRound.Instance.inShipPhase = false;

        EnemyAI hawk = Game.Monster(0), keeper = Game.Monster(1);
        Game.AimAt(hawk);
        Assert.Null(Host.Fire(true));
        Assert.Equal(0f, keeper.stunNormalizedTimer);
        keeper.transform.position = hawk.transform.position + Vector3.right * 1.5f;
        Assert.Null(Host.Fire(true));
        Assert.Equal(Plugin.ArcStun.Value, keeper.stunNormalizedTimer);

        Assert.Null(Host.Fire(true));
        Assert.True(Host.State.Overheated);
        Assert.Equal("OVERHEATED", Host.Fire(true));
        Engine.Run(11f);
        Assert.False(Host.State.Overheated);
    }

    /// <summary>
    /// The free unlock row leaves the 1000 credits untouched, and after one step it refuses with
    /// already on the roof. The fire row refuses in orbit. Set writes the text "2" into BlindStun
    /// and echoes the stored value.
    /// </summary>
    [Fact]
    public void MenuRowsDoTheirJobsAndSayWhyNot()
    {
        Game.Start();
        Assert.Equal("disabled: unlock the turret first", MenuApi.Press("Fire at the nearest outdoor monster"));
        Assert.Equal("disabled: unlock the turret first", MenuApi.Press("Find the roof spot again"));
        Assert.Equal("ship turret unlocked", MenuApi.Press("Unlock the turret (free)"));
        Assert.Equal(1000, Game.Terminal.groupCredits);
        Engine.Step();
        Assert.Equal("disabled: already on the roof", MenuApi.Press("Unlock the turret (free)"));
        StartOfRound.Instance.inShipPhase = true;
        Assert.Equal("disabled: land first", MenuApi.Press("Fire at the nearest outdoor monster"));
        StartOfRound.Instance.inShipPhase = false;
        Assert.Equal("fired at Baboon hawk", MenuApi.Press("Fire at the nearest outdoor monster"));
        Assert.True(Game.Monster(0).stunNormalizedTimer > 0f);
        Assert.Equal("turret cooled and recharged", MenuApi.Press("Cool and recharge now"));
        Assert.Equal(0f, Host.State.Heat);
        Assert.Equal("spotlight on", MenuApi.Press("Spotlight"));
        Assert.True(Host.State.Light);
        var old = Turret.Root;
        Assert.Equal("turret moved", MenuApi.Press("Find the roof spot again"));
        Assert.NotSame(old, Turret.Root);
        Assert.Equal("Dazzle stun = 2", MenuApi.Set("Dazzle stun", "2"));
        Assert.Equal(2f, Plugin.BlindStun.Value);
    }

    /// <summary>
    /// The host's new price shows on its own buy page at once. A client still shows the default 300
    /// until the host's State bytes arrive. The prompt then shows 500 once it is opened again after
    /// deny.
    /// </summary>
    [Fact]
    public void ANewPriceReachesTheBuyPageAndThePlayers()
    {
        var nm = Game.Start();
        nm.Connect(1);
        Assert.Equal("Price = 500", MenuApi.Set("Price", "500"));
        Assert.Contains("$500", Game.Type("buy turret"));
        Engine.Step(5);
        var state = nm.CustomMessagingManager.Sent.Last(m => m.name == "ShipTurret.State").bytes;

        Game.Start(host: false);
        Assert.Contains("$300", Game.Type("buy turret"));
        Net.NM.CustomMessagingManager.Receive("ShipTurret.State", 0, state);
        Game.Type("deny");
        Assert.Contains("$500", Game.Type("buy turret"));
    }

    /// <summary>
    /// The NewShip stub's Shell box is roofHeight tall and stands on the ship's origin, so a 7-unit
    /// hull puts the roof, and the turret, at 7 after one step. Shutting the network down removes
    /// the turret by the next step.
    /// </summary>
    [Fact]
    public void TheTurretMovesToAFittedHullAndGoesWithTheSession()
    {
        var nm = Game.Start();
        Game.Unlock();
        NewShip.Applier.Fit("Tall hull", 7f);
        Engine.Step();
        Assert.Equal(7f, Turret.Root.transform.position.y, 3);
        nm.Shutdown();
        Engine.Step();
        Assert.False(Turret.Built);
    }

    /// <summary>
    /// The horn is saved under the name of its spawned clone, and the turret under its plain object
    /// name. The turret's index must not be a key in SpawnedShipUnlockables.
    /// </summary>
    [Fact]
    public void DawnSavesWithTheTurretUnlockedAndItsStandInEntryGoes()
    {
        Game.Start();
        Game.Type("horn");
        Game.Type("confirm");
        Game.Unlock();
        UnlockableSaveDataHandler.SaveAllUnlockables();
        Assert.Equal(new[] { "Loud horn: LoudHorn(Clone)", "Ship turret: ShipTurret" }, UnlockableSaveDataHandler.Saved);
        Assert.False(StartOfRound.Instance.SpawnedShipUnlockables.ContainsKey(Store.Index));
    }
}
