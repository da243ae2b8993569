using System.Linq;
using Dawn.Internal;
using ModMenu;
using Stubs;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ShipTurret.Tests;

public class JobTests
{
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
        Mouse.current.delta.value = new Vector2(Mathf.DeltaAngle(0f, yaw), pitch) * (1f / Plugin.MouseSpeed.Value);
        Engine.Step(6);
        Assert.Equal(yaw, Host.State.Yaw, 1);
        Assert.Equal(0ul, Host.State.Operator);

        Keyboard.current[Key.Space].Set(true);
        Engine.Step();
        Keyboard.current[Key.Space].Set(false);
        Engine.Step();
        Assert.True(hawk.stunNormalizedTimer > 2f);
        Keyboard.current[Key.Space].Set(true);
        Engine.Step();
        Keyboard.current[Key.Space].Set(false);
        Assert.Contains("ARC CHARGING", GUI.label);

        Keyboard.current[Key.Escape].Set(true);
        Engine.Step();
        Keyboard.current[Key.Escape].Set(false);
        Assert.True(player.gameplayCamera.enabled);
        Assert.False(player.disableLookInput);
        Engine.Run(2.6f);
        Assert.Equal(ulong.MaxValue, Host.State.Operator);
    }
}
