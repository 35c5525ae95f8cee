using IronNest;
using NestCoop.Menu;

namespace NestCoop.Tests;

/// <summary>The rules the menu jobs rest on: the kick's arming window, the world block after
/// closing, the fall back to IMGUI, and the co-op and Esc menus closing each other.</summary>
[Collection("InProcess")]
public class MenuRuleTests
{
    public MenuRuleTests() => InProcess.Init();

    /// <summary>Runs the body with the menu style and a clock the test sets (seconds from now),
    /// then puts the style back and moves the clock on past every window the body opened.</summary>
    static void At(Action<Action<float>> body, string style = "Imgui")
    {
        float t0 = Engine.Now;
        string was = Mod.MenuStyle.Value;
        Mod.MenuStyle.Value = style;
        try { body(t => Engine.Now = t0 + t); }
        finally { CoopMenu.Close(); Engine.Now = t0 + 100f; Mod.MenuStyle.Value = was; }
    }

    [Fact]
    public void KickNeedsASecondClickOnTheSamePeerWithinFourSeconds() => At(clock =>
    {
        clock(10f); CoopMenu.Kick(7);
        Assert.True(CoopMenu.KickArmed(7));
        clock(13.9f); CoopMenu.Kick(7);
        Assert.False(CoopMenu.KickArmed(7)); // kicked, and disarmed

        clock(20f); CoopMenu.Kick(7);
        clock(24f); CoopMenu.Kick(7);
        Assert.True(CoopMenu.KickArmed(7)); // too late: armed again, not kicked
        Assert.Equal("Click again to kick Bob", CoopMenu.KickLabel(7, "Bob"));
        CoopMenu.Kick(8);
        Assert.False(CoopMenu.KickArmed(7));
        clock(29f);
        Assert.Equal("Kick Bob", CoopMenu.KickLabel(8, "Bob"));
    });

    [Fact]
    public void TheWorldStaysBlockedForAFractionOfASecondAfterClosing() => At(clock =>
    {
        clock(50f); CoopMenu.Open();
        Assert.False(MenuBlock.Allow("test"));
        CoopMenu.Close();
        clock(50.29f);
        Assert.False(MenuBlock.Allow("test"));
        clock(50.31f);
        Assert.True(MenuBlock.Allow("test"));
    });

    [Fact]
    public void GameStyleFallsBackToImguiWithoutTheClipboardTemplate() => At(_ =>
    {
        var board = Shell.Find("Main Camera/Options Menu Parent/Clipboard Main Menu");
        board.name = "Renamed by an update";
        try { CoopMenu.Open(); }
        finally { board.name = "Clipboard Main Menu"; }
        Assert.True(CoopMenu.IsOpen);
        Assert.IsType<ImguiMenuView>(CoopMenu.View);
    }, "Game");

    [Fact]
    public void TheEscMenuOpeningClosesTheCoopMenuAndTheMenuKeyThenClosesOnlyTheEscMenu() => At(_ =>
    {
        var harmony = new HarmonyLib.Harmony("tests.escmenu");
        harmony.CreateClassProcessor(typeof(EscMenu_TrySetOpen)).Patch();
        var esc = Registry.All<Il2Cpp.EscapeMenuToggleUnityEvent>().First();
        try
        {
            CoopMenu.Open();
            esc.TrySetOpen(true);
            Assert.True(esc.IsOpen);
            Assert.False(CoopMenu.IsOpen);
            CoopMenu.Toggle();
            Assert.False(esc.IsOpen);
            Assert.False(CoopMenu.IsOpen);
        }
        finally { esc.ForceClose(true); harmony.UnpatchAll("tests.escmenu"); }
    });
}
