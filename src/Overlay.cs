using System;
using UnityEngine;

namespace NestCoop
{
    // A small on-screen box: role + connection state, plus the most recent toast message.
    internal static class Overlay
    {
        /// <summary>
        /// The text is kept after it expires; only toastUntil decides whether it is drawn.
        /// </summary>
        private static string toast;
        private static float toastUntil;
        /// <summary>
        /// Once set, Draw returns immediately for the rest of the run.
        /// </summary>
        private static bool broken;

        /// <summary>The most recent toast and when it appeared (unscaled time), for mirroring it elsewhere.</summary>
        public static string LastMessage { get; private set; }
        public static float LastMessageTime { get; private set; }

        /// <summary>
        /// Unscaled time, so a toast still expires while the game's time scale is 0. A new toast
        /// replaces the current one.
        /// </summary>
        public static void Toast(string msg, float seconds = 4f)
        {
            toast = msg;
            LastMessage = msg;
            LastMessageTime = Time.unscaledTime;
            toastUntil = Time.unscaledTime + seconds;
        }

        public static void Draw()
        {
            if (broken) return;
            try
            {
                string status = Net.StatusLine;
                bool hasToast = toast != null && Time.unscaledTime < toastUntil;
                if (status == null && !hasToast) return;

                string text = status ?? "";
                if (hasToast) text = status == null ? toast : status + "\n" + toast;
                // The box grows 22 px per line plus 8 px padding: status plus toast is 2 lines,
                // giving a 52 px box.
                int lines = text.Split('\n').Length;
                GUI.Box(new Rect(10, 10, 360, 8 + 22 * lines), "");
                GUI.Label(new Rect(18, 13, 350, 22 * lines), text);
            }
            catch (Exception e)
            {
                // No IMGUI here (headless / very early boot) - give up on the overlay, keep the mod.
                broken = true;
                Mod.Log.Warning("Overlay disabled (IMGUI not usable here): " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
