/*
 * Checks the menu handoff during an avatar height swap. When the power menu is open at the swap,
 * it opens exactly once on the resized incoming copy, after the swap settles and the incoming
 * profile exists. When the menu is closed at the swap, nothing opens. HeightWorld stages each swap
 * step, and Watch counts OpenMenu invocations on the copy.
 */
using Il2CppUltEvents;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class HeightMenuHandoffTests : ModTest
{
    [Fact]
    public void MenuOpenAtTheSwapOpensOnceOnTheResizedCopyAfterItSettles()
    {
        var world = new HeightWorld();
        Start();
        Frame();
        world.Up(8);
        world.PressApply();
        var (opens, panel) = Watch(world);

        Frame();
        world.SettleSwap();
        world.Commit();
        Frame();
        // Before the incoming profile exists, nothing has opened and the island is still parented
        // to the player's rig.
        Assert.Equal((0, world.Player.Rig.transform), (opens(), world.Island.parent));

        world.AddIncomingProfile();
        Frame();
        Frame();
        // Two frames after the profile is added, the copy's menu has opened once, its panel is
        // active and the island has moved under the coordinator.
        Assert.Equal((1, true, world.Coordinator), (opens(), panel.activeSelf, world.Island.parent));
    }

    [Fact]
    public void MenuClosedAtTheSwapOpensNothing()
    {
        var world = new HeightWorld();
        // Closes the menu state and panel just before the switch, so the swap starts with the menu
        // closed.
        world.BeforeSwitch = () =>
        {
            world.Menu.Find("MenuOpenState").gameObject.SetActive(false);
            world.Panel.SetActive(false);
        };
        Start();
        Frame();
        world.Up(8);
        world.PressApply();
        var (opens, panel) = Watch(world);

        world.SettleSwap();
        world.Commit();
        world.AddIncomingProfile();
        Frame();
        Frame();
        Assert.Equal((0, false), (opens(), panel.activeSelf));
    }

    /// <summary>Counts the copy's OpenMenu invocations and returns its power menu panel.</summary>
    private static (Func<int> Opens, UnityEngine.GameObject Panel) Watch(HeightWorld world)
    {
        var menu = world.Incoming.transform.Find(HeightWorld.MenuPath);
        var opens = 0;
        // Adds a listener that counts each invocation of the copy's OpenMenu event.
        HeightWorld.On(menu.Find("OpenMenu").GetComponent<UltEventHolder>(), () => opens++);
        return (() => opens, menu.Find("KratosPowerMenu").gameObject);
    }
}
