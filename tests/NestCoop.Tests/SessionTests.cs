namespace NestCoop.Tests;

/// <summary>Jobs 1-4 and 6: load, host, join, leave and the overlay, through started instances.</summary>
public class SessionTests
{
    [Fact]
    public void LoadsWithEveryPatchAndItsPreferences()
    {
        int port = Game.FreePort();
        using var g = new Game(port, "PlayerName = \"Ada\"");
        Assert.Contains("NestCoop 0.9.10 loaded (key NestCoop|0.9.10|", g.Log);
        Assert.Contains("Harmony patched 53 methods.", g.Log);
        g.Send("wait 1").WaitFor("> wait 1"); // frames run once the loader has saved the preferences
        string cfg = File.ReadAllText(Path.Combine(g.Dir, "UserData", "MelonPreferences.cfg"));
        Assert.Contains("PlayerName = \"Ada\"", cfg);
        Assert.Contains("MenuStyle = \"Game\"", cfg);
    }
}
