namespace NestCoop.Menu;

/// <summary>One way of showing the co-op menu; CoopMenu picks the clipboard board or the IMGUI panel.</summary>
internal interface IMenuView
{
    /// <summary>True when the view is made of the game's own UI, which takes the mouse through the cursor manager.</summary>
    bool UsesGameUi { get; }
    /// <summary>False when the view can't be built here; CoopMenu then falls back to IMGUI.</summary>
    bool EnsureBuilt();
    void Show(bool show);
    /// <summary>Every frame while open.</summary>
    void Refresh();
    /// <summary>From OnGUI while open.</summary>
    void Draw();
}
