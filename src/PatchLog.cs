/*
 * When debug logging is on, logs the first hit of each patch name with "FIRST HIT", later hits
 * only when a detail is given, and tags calls made while remote changes apply.
 */
using System.Collections.Generic;

namespace NestCoop
{
    internal static class PatchLog
    {
        private static readonly HashSet<string> hit = new();

        public static void Hit(string patch, string detail = null)
        {
            if (!Mod.DebugLog.Value)
                return;
            bool first = hit.Add(patch);
            string origin = Net.ApplyingRemote ? " [remote]" : "";
            if (first)
                Mod.Log.Msg($"FIRST HIT {patch}{origin} {detail}");
            else if (detail != null)
                Mod.Log.Msg(patch + origin + " " + detail);
        }
    }
}
