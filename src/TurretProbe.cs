/*
 * When the debug log and turret probe settings are both on, logs the first registered turret's
 * rotation dial and turret state during a drag: one line at the start, throttled lines at most
 * every 0.2 s while it lasts, and one at the end. Update is polled with the remote-drag flag, and
 * wasActive and next carry the drag state and throttle deadline between calls.
 */
using System.Linq;
using Il2Cpp;
using UnityEngine;

namespace NestCoop;

internal static class TurretProbe
{
    static float next;
    static bool wasActive;

    public static void Update(bool remoteDragging)
    {
        if (!Mod.DebugLog.Value || !Mod.ProbeTurret.Value) return;
        var t = Registry.All<TurretController>().FirstOrDefault();
        var d = t?.rotationDial;
        if (d == null) return;

        bool active = d.IsDragging || remoteDragging || t.rotationDialDragActive;
        if (!active) { if (wasActive) { Log(t, d, "end"); wasActive = false; } return; }
        // The start is tagged LOCAL only when the dial itself reports dragging; a drag seen only
        // through remoteDragging or the turret's flag is tagged REMOTE.
        if (!wasActive) { Log(t, d, d.IsDragging ? "LOCAL start" : "REMOTE start"); wasActive = true; next = Time.unscaledTime + 0.2f; return; }
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.2f;
        Log(t, d, d.IsDragging ? "local" : "remote");
    }

    static void Log(TurretController t, DialInteractable d, string tag) =>
        Mod.Log.Msg(
            $"PROBE {tag,-12} dial acc {d.AccumulatedValue,10:0.##} angle {d.currentRotationAngle,8:0.##} lastAngle {d.lastAngle,8:0.##} " +
            $"speed {d.MeasuredRotationSpeed,8:0.##} norm {d.NormalizedRotationSpeed,6:0.###} drag {d.IsDragging} | " +
            $"turret dragActive {t.rotationDialDragActive} base {t.rotationDialBaseAngle,10:0.##} desired {t.DesiredRotation,8:0.##} " +
            $"angle {t.CurrentAngle,8:0.##} vel {t.rotationVelocity,7:0.##} desVel {t.desiredRotationVelocity,7:0.##} " +
            $"desVelTarget {t.desiredRotationVelocityTarget,7:0.##} speedDial {t.isUsingSpeedDial}");
}
