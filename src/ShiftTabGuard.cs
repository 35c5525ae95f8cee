using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace NestCoop
{
    /// <summary>
    /// Lets Shift+Tab reach the Steam overlay without the game's own Tab action firing on top of it.
    ///
    /// While Shift is held, every enabled input action bound to <c>&lt;Keyboard&gt;/tab</c> is
    /// disabled; the frame Shift is released, the actions disabled here are enabled again. Actions
    /// are matched by binding path, not by name, so a local rebind is covered.
    /// </summary>
    internal static class ShiftTabGuard
    {
        private static bool shiftWasDown;

        public static void Update()
        {
            var kb = Keyboard.current;
            bool shiftDown = kb != null && kb.shiftKey.isPressed;
            // Acts only on frames where Shift changes state. With no keyboard, Shift counts as
            // released, so disabled actions come back.
            if (shiftDown == shiftWasDown)
                return;
            // This is set before the try, so a throw is not retried until Shift changes again.
            shiftWasDown = shiftDown;

            try
            {
                if (shiftDown)
                    DisableTabActions();
                else
                    Restore();
            }
            catch (Exception e)
            {
                // One frame of overlapping input outranks brittleness if the shape ever changes.
                Mod.Log.Warning("ShiftTabGuard: " + e.Message);
            }
        }

        private static void DisableTabActions()
        {
            disabled.Clear();
            Il2CppSystem.Collections.Generic.List<InputAction> list = InputSystem.ListEnabledActions();
            for (int i = 0; i < list.Count; i++)
            {
                InputAction a = list[i];
                if (a == null || !BoundToTab(a))
                    continue;
                a.Disable();
                disabled.Add(a);
                string name = a.actionMap?.name + "/" + a.name;
                // Each action is logged once per session, however often Shift is pressed.
                if (logged.Add(name))
                    Mod.Log.Msg("ShiftTabGuard: Tab action '" + name + "' is paused while Shift is held (Steam overlay)");
            }
        }

        private static void Restore()
        {
            foreach (InputAction a in disabled)
            {
                // An action already re-enabled elsewhere while Shift was down is left alone.
                if (a != null && !a.enabled)
                    a.Enable();
            }
            disabled.Clear();
        }

        private static bool BoundToTab(InputAction a)
        {
            var bindings = a.bindings;
            for (int i = 0; i < bindings.Count; i++)
            {
                // effectivePath applies any override, so a rebind to or away from Tab counts.
                // Composite part bindings are checked too.
                string path = bindings[i].effectivePath;
                if (path != null && path.Equals("<Keyboard>/tab", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static readonly List<InputAction> disabled = new List<InputAction>();
        private static readonly HashSet<string> logged = new HashSet<string>();
    }
}
