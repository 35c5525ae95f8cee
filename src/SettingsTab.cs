namespace NestCoop;

/// <summary>
/// Makes a NestCoop setting changed while the game runs take effect at once: the Terminal entry
/// shows or hides the terminal.
/// </summary>
internal static class SettingsTab
{
    static bool? terminal;

    public static void Update()
    {
        bool now = Mod.TerminalEnabled.Value;
        if (terminal == now) return;
        terminal = now;
        Terminal.ApplyEnabled();
    }
}
