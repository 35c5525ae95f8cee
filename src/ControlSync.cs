using Il2Cpp;
using UnityEngine;

namespace NestCoop;

/// Mirrors shared interactables (dials and sliders, see SyncPolicy): a peer's
/// drag goes to the host, which relays it to everyone else and records who
/// holds the control; inbound values glide instead of jumping.
///
/// The turret's traverse wheel is fed to the host's simulation as a target
/// heading, and the host ships the turret's state (bearing, target, rotation
/// speed, gun elevations) periodically; the guest blends towards it and only
/// snaps on large gaps.
internal static class ControlSync
{
    /// <summary>
    /// Exactly one of Dial or Slider is set when a Control is created. Get and Dragging rely on
    /// that.
    /// </summary>
    private sealed class Control
    {
        public string Id = "";
        public DialInteractable? Dial;
        public LinearSliderInteractable? Slider;
        public float Target;
        /// Glide towards Target instead of snapping.
        public bool Smoothing;
        public float Get() => Dial != null ? Dial.AccumulatedValue : Slider!.Value;
        /// True while the control is being dragged locally.
        public bool Dragging => Dial != null ? Dial.IsDragging : Slider!.IsDragging;
        public bool Alive => Dial != null || Slider != null;
        public bool Verified;
        /// <summary>
        /// NaN means nothing has been sent yet, so the first value always passes the change check.
        /// </summary>
        public float LastSent = float.NaN;
    }

    /// <summary>
    /// Change threshold for sending, and also the distance at which a glide ends.
    /// </summary>
    private const float Epsilon = 0.01f;
    private static readonly Dictionary<string, Control> controls = new();
    private static int builtForRegistry = -1;
    private static float nextControlTick, nextTurretTick;

    private static void EnsureControls()
    {
        // Rebuilt when the registry version changes. An empty map is rebuilt on every call too, so
        // controls that appear later are still picked up.
        if (builtForRegistry == Registry.Version && controls.Count > 0) return;
        controls.Clear();
        foreach (var d in Registry.All<DialInteractable>())
            Add(new Control { Id = Ids.Of(d), Dial = d });
        foreach (var s in Registry.All<LinearSliderInteractable>())
            Add(new Control { Id = Ids.Of(s), Slider = s });
        builtForRegistry = Registry.Version;
        if (Mod.DebugLog.Value) Mod.Log.Msg($"ControlSync: {controls.Count} shared controls");
    }

    private static void Add(Control c)
    {
        // Only policy-shared controls are kept. TryAdd keeps the first control per ID, so a dial
        // wins over a slider with the same ID.
        if (SyncPolicy.IsShared(c.Id)) controls.TryAdd(c.Id, c);
    }

    private static Control? Find(string id)
    {
        EnsureControls();
        return controls.TryGetValue(id, out var c) ? c : null;
    }

    public static void Update()
    {
        if (!Net.Active) return;
        var now = Time.unscaledTime;
        TurretProbe.Update(RemoteTraverseDrag());
        Glide();
        if (now >= nextControlTick)
        {
            // Max(1, …) guards against zero or negative rates: 20 Hz sends every 0.05 s, and 0
            // falls back to once a second.
            nextControlTick = now + 1f / Mathf.Max(1, Mod.SyncHz.Value);
            SendControlValues();
        }
        if (Net.Role == Role.Host && now >= nextTurretTick)
        {
            nextTurretTick = now + 1f / Mathf.Max(1, Mod.TurretHz.Value);
            SendTurretState();
        }
        if (Mod.DebugLog.Value && now >= nextStatsLog)
        {
            nextStatsLog = now + 5f;
            if (statSent + statApplied + statSnaps + statBlends > 0)
                Mod.Log.Msg($"ControlSync 5s: sent {statSent}, applied {statApplied}, turret snaps {statSnaps}, blends {statBlends}, max err {statMaxErr:0.##}°");
            statSent = statApplied = statSnaps = statBlends = 0;
            statMaxErr = 0;
        }
    }

    private static int statSent, statApplied, statSnaps, statBlends;
    private static float statMaxErr;
    private static float nextStatsLog;

    private static void SendControlValues()
    {
        if (!Net.CanSend) return;
        EnsureControls();
        foreach (var c in controls.Values)
        {
            if (!c.Alive) continue;
            // The host sends every control no remote peer holds; a guest only
            // what it drags itself.
            var drag = Net.Role == Role.Host ? !heldBy.ContainsKey(c.Id) : c.Dragging;
            if (!drag) continue;
            var v = c.Get();
            // Values within Epsilon of the last one sent are skipped, so a control at rest sends
            // nothing.
            if (!float.IsNaN(c.LastSent) && Mathf.Abs(v - c.LastSent) < Epsilon) continue;
            c.LastSent = v;
            Net.SendToSession(Net.Write(MsgType.ControlValue, w => { w.Write(c.Id); w.Write(v); }), reliable: false);
            statSent++;
        }
    }

    /// Called from the DialInteractable patch when a shared dial's grab toggles.
    public static void OnLocalGrab(Component control, bool grabbed)
    {
        if (!Net.CanSend) return;
        var id = Ids.Of(control);
        var c = Find(id); if (c == null) return;
        var v = c.Get();
        // Recorded so the periodic send doesn't repeat the value the grab message already carries.
        c.LastSent = v;
        Net.SendToSession(Net.Write(MsgType.ControlGrab, w => { w.Write(id); w.Write(grabbed); w.Write(v); }), reliable: true);
        if (Mod.DebugLog.Value) Mod.Log.Msg($"ControlSync: {(grabbed ? "grab" : "release")} {id} = {v:0.###}");
    }

    /// <summary>
    /// A local drag counts as held by someone else. The asking peer's own hold does not.
    /// </summary>
    private static bool HeldByOther(Control c, int peer) =>
        c.Dragging || (heldBy.TryGetValue(c.Id, out var h) && h != peer);

    /// A session peer disconnected: release everything it held here and tell
    /// the remaining peers (otherwise they see ownership that no one renews
    /// any more).
    public static void OnPeerLeft(int peer)
    {
        // Copied to a list first because entries are removed from heldBy inside the loop.
        var held = heldBy.Where(kv => kv.Value == peer).Select(kv => kv.Key).ToList();
        foreach (var id in held)
        {
            heldBy.Remove(id);
            if (controls.TryGetValue(id, out var c))
            {
                SetRemoteDrag(c, false);
                var v = c.Get(); c.LastSent = v;
                // The release carries the current value so every peer ends up on the same one.
                Net.Broadcast(Net.Write(MsgType.ControlGrab, w => { w.Write(id); w.Write(false); w.Write(v); }));
            }
        }
    }

    /// Full release on session end / host restart.
    public static void Reset()
    {
        // ToList is needed because SetRemoteDrag removes each ID from remoteDragging while the set
        // is walked. The end events are replayed before the state is dropped.
        foreach (var id in remoteDragging.ToList())
            if (controls.TryGetValue(id, out var c)) SetRemoteDrag(c, false);
        remoteDragging.Clear();
        heldBy.Clear();
    }

    /// True while a remote peer drags the turret's traverse wheel.
    public static bool RemoteTraverseDrag()
    {
        // Skips the registry lookup on every frame while nothing is dragged remotely.
        if (remoteDragging.Count == 0) return false;
        var t = Turret();
        return t != null && t.rotationDial != null && remoteDragging.Contains(Ids.Of(t.rotationDial));
    }

    private static bool IsTraverseWheel(Control c)
    {
        if (c.Dial == null) return false;
        var t = Turret();
        return t != null && t.rotationDial != null && c.Id == Ids.Of(t.rotationDial);
    }

    /// Feeds a remote wheel value into the host's turret simulation as the
    /// target heading.
    private static void OnRemoteTraverseValue(float wheel)
    {
        if (Net.Role != Role.Host) return;
        var t = Turret();
        // The wheel value is not written to the dial. The host's turret steers towards this
        // heading, and guests receive the result through TurretState.
        var desired = t.MapDialToTurretRotation(wheel);
        t._DesiredRotation_k__BackingField = desired;
        // Logged only once per run.
        if (!loggedDriveCheck)
        {
            loggedDriveCheck = true;
            Mod.Log.Msg($"ControlSync: remote traverse drive: wheel {wheel:0.##} -> desired {desired:0.##} (wheel/720 = {wheel / 720f:0.##})");
        }
    }
    private static bool loggedDriveCheck;

    /// Replays the begin/end drag and grab/release events of a remote drag
    /// locally, without touching the value.
    private static void SetRemoteDrag(Control c, bool begin)
    {
        // Add and Remove return false when nothing changes, so a repeated grab or release fires no
        // events twice.
        if (begin ? !remoteDragging.Add(c.Id) : !remoteDragging.Remove(c.Id)) return;
        // While the flag is set, Combat.GuestLocal is false, so the replayed events run as remote
        // ones.
        Net.ApplyingRemote = true;
        try
        {
            if (c.Dial != null)
            {
                // The traverse wheel's begin/end drag events are not replayed.
                if (!IsTraverseWheel(c)) (begin ? c.Dial.OnBeginDialDrag : c.Dial.OnEndDialDrag)?.Invoke();
                (begin ? c.Dial.OnGrab : c.Dial.OnRelease)?.Invoke();
            }
            else
            {
                (begin ? c.Slider!.OnBeginSliderDrag : c.Slider!.OnEndSliderDrag)?.Invoke();
                (begin ? c.Slider.OnGrab : c.Slider.OnRelease)?.Invoke();
            }
        }
        catch (Exception ex) { Mod.Log.Error($"ControlSync: drag event {c.Id} failed: {ex.Message}"); }
        finally { Net.ApplyingRemote = false; }
    }

    /// Sends every shared control's current value to a newly joined guest.
    public static void SendSnapshot(int peer)
    {
        EnsureControls();
        int n = 0;
        foreach (var c in controls.Values)
        {
            if (!c.Alive) continue;
            var v = c.Get();
            // Sent reliably, ignoring LastSent and who holds the control, so the guest starts
            // from the host's full set of values.
            Net.SendTo(peer, Net.Write(MsgType.ControlValue, w => { w.Write(c.Id); w.Write(v); }), true);
            n++;
        }
        Mod.Log.Msg($"ControlSync: sent {n} control values to guest #{peer}");
    }

    private static readonly Dictionary<string, int> heldBy = new();
    /// Controls currently dragged by a remote peer. Separate from Dragging so
    /// the real local drag keeps winning.
    private static readonly HashSet<string> remoteDragging = new();

    public static void Handle(MsgType type, int from, System.IO.BinaryReader r, byte[] raw)
    {
        switch (type)
        {
            case MsgType.ControlValue:
            {
                var id = r.ReadString(); var v = r.ReadSingle();
                var c = Find(id);
                if (c == null) { Mod.Log.Warning("ControlSync: unknown/non-shared control " + id); break; }
                // The host drops values for a control it drags itself or that another peer holds.
                if (Net.Role == Role.Host && HeldByOther(c, from)) break;
                if (IsTraverseWheel(c))
                {
                    // Only the host acts on a wheel value. On a guest this returns early and the
                    // turret follows the host's TurretState.
                    OnRemoteTraverseValue(v);
                    if (Net.Role == Role.Host)
                    {
                        // A value arriving without a prior grab also claims the control for its
                        // sender. TryAdd never replaces an existing holder.
                        heldBy.TryAdd(id, from);
                        c.LastSent = v;
                        // The raw bytes are relayed unchanged to everyone except the sender.
                        Net.Broadcast(raw, reliable: false, exceptPeer: from);
                    }
                }
                else if (Net.Role == Role.Host)
                {
                    heldBy.TryAdd(id, from);
                    SetTarget(c, v);
                    // Keeps the change baseline at the relayed value, so after release the host
                    // only sends again once the value moves.
                    c.LastSent = v;
                    Net.Broadcast(raw, reliable: false, exceptPeer: from);
                }
                else if (!c.Dragging) SetTarget(c, v);
                break;
            }

            case MsgType.ControlGrab:
            {
                var id = r.ReadString(); var grab = r.ReadBoolean(); var v = r.ReadSingle();
                var c = Find(id); if (c == null) break;
                // First drag wins: a peer may not grab what someone else holds.
                if (Net.Role == Role.Host && grab && HeldByOther(c, from))
                {
                    Mod.Log.Msg($"ControlSync: guest #{from} tried to grab {id}, already held");
                    break;
                }
                // A stale release from a peer that no longer owns this control
                // would end someone else's drag ownership; it is dropped.
                if (Net.Role == Role.Host && !grab
                    && heldBy.TryGetValue(id, out var owner) && owner != from) break;
                var wheel = IsTraverseWheel(c);
                if (wheel) OnRemoteTraverseValue(v);
                // The value below is applied at once, so a glide still running would pull it back
                // to an older Target.
                c.Smoothing = false;
                if (Net.Role == Role.Host)
                {
                    // A grab overwrites the holder, which was already checked above. A release
                    // frees it.
                    if (grab) heldBy[id] = from; else heldBy.Remove(id);
                    // Grab and release values are applied at once, not glided.
                    if (!wheel) Apply(c, v);
                    c.LastSent = v;
                    Net.Broadcast(raw, reliable: true, exceptPeer: from);
                }
                else if (!c.Dragging && !wheel) Apply(c, v);
                // Skipped while dragged locally, so the local drag keeps its own begin/end events.
                if (!c.Dragging) SetRemoteDrag(c, grab);
                if (Mod.DebugLog.Value) Mod.Log.Msg($"ControlSync: remote {(grab ? "grab" : "release")} {id} = {v:0.###}");
                break;
            }

            case MsgType.TurretState:
                ApplyTurretState(r);
                break;
        }
    }

    /// Above this jump the value is applied directly instead of gliding
    /// (continuous dials only).
    private static float SnapDistance(Control c)
    {
        // Only continuous dials snap, and only past two full turns. At 100, an incoming 1000
        // differs by 900 and is applied at once. Every other control always glides.
        if (c.Dial != null && c.Dial.dialMode == DialInteractable.DialMode.Continuous)
            return 720f; // two full turns
        return 1e9f;
    }

    private static void SetTarget(Control c, float v)
    {
        // A snap also clears Smoothing so Glide doesn't pull the value back towards an older
        // Target.
        if (Mathf.Abs(v - c.Get()) > SnapDistance(c)) { c.Smoothing = false; Apply(c, v); return; }
        c.Target = v; c.Smoothing = true;
    }

    // Exponential glide rate towards Target (per second).
    private const float SmoothRate = 18f;

    private static void Glide()
    {
        if (controls.Count == 0) return;
        // Frame-rate independent: at 60 fps, k = 1 - e^-0.3 ≈ 0.26, closing about a quarter of the
        // gap per frame. Two 120 fps frames close the same amount.
        var k = 1f - Mathf.Exp(-SmoothRate * Time.unscaledDeltaTime);
        foreach (var c in controls.Values)
        {
            if (!c.Smoothing) continue;
            // A local drag or a vanished control cancels the glide, and the local value wins.
            if (!c.Alive || c.Dragging) { c.Smoothing = false; continue; }
            float cur = c.Get(), diff = c.Target - cur;
            // Within Epsilon, the exact Target is written and the glide ends.
            if (Mathf.Abs(diff) < Epsilon) { Apply(c, c.Target); c.Smoothing = false; continue; }
            Apply(c, cur + diff * k);
        }
    }

    private static void Apply(Control c, float v)
    {
        var before = c.Get();
        // Combat.GuestLocal is false for the duration of the write.
        Net.ApplyingRemote = true;
        try
        {
            // Continuous dials use the unlimited accumulated setter because their value spans
            // several turns.
            if (c.Slider != null) c.Slider.SetSliderValue(v);
            else if (c.Dial!.dialMode == DialInteractable.DialMode.Continuous) c.Dial.SetAccumulatedValueUnlimited(v, true, true);
            else c.Dial.SetDialValue(v);
        }
        catch (Exception ex) { Mod.Log.Error("ControlSync: apply " + c.Id + " failed: " + ex.Message); }
        finally { Net.ApplyingRemote = false; }
        statApplied++;
        // Logged once per control, with the before, target and resulting values.
        if (!c.Verified)
        {
            c.Verified = true;
            Mod.Log.Msg($"ControlSync: first apply {c.Id} ({(c.Slider != null ? "slider" : c.Dial!.dialMode.ToString())}): {before:0.###} -> target {v:0.###}, now {c.Get():0.###}");
        }
    }

    private static TurretController? Turret() => Registry.All<TurretController>().FirstOrDefault();

    /// Host: periodic snapshot of the turret's bearing, target heading,
    /// rotation speed and every gun's elevation.
    private static void SendTurretState()
    {
        if (!Net.CanSend) return;
        var t = Turret(); if (t == null) return;
        var angle = t._CurrentAngle_k__BackingField; var desired = t._DesiredRotation_k__BackingField; var vel = t.rotationVelocity;
        var guns = t.guns;
        int ng = guns != null ? guns.Count : 0;
        var elev = new float[ng];
        for (int i = 0; i < ng; i++) elev[i] = guns![i]._CurrentElevation_k__BackingField;
        // Wire layout is angle, desired, velocity, gun count, then one elevation per gun.
        // ApplyTurretState reads them in this order.
        Net.Broadcast(Net.Write(MsgType.TurretState, w =>
        {
            w.Write(angle); w.Write(desired); w.Write(vel);
            w.Write(ng);
            foreach (var v in elev) w.Write(v);
        }), reliable: false);
    }

    /// Guest: mirror the host's turret simulation; the host's shipped state is
    /// the authority.
    private static void ApplyTurretState(System.IO.BinaryReader r)
    {
        // The header is read before the role check. The host ignores this message type.
        float angle = r.ReadSingle(), desired = r.ReadSingle(), vel = r.ReadSingle();
        int ng = r.ReadInt32();
        if (Net.Role != Role.Guest) return;
        // The count must fit the bytes left: 12 remaining bytes allow at most 3 elevations. A
        // negative or larger count drops the message before anything is allocated.
        if (ng < 0 || ng > (r.BaseStream.Length - r.BaseStream.Position) / sizeof(float)) return;
        var elev = new float[ng];
        for (int i = 0; i < ng; i++) elev[i] = r.ReadSingle();
        var t = Turret(); if (t == null) return;
        // Shortest signed difference: at 350° locally and 10° from the host, the gap is 20°, not
        // -340°.
        var gap = Mathf.DeltaAngle(t._CurrentAngle_k__BackingField, angle);
        statMaxErr = Mathf.Max(statMaxErr, Mathf.Abs(gap));
        // The target heading is always taken over. A 10° gap moves 3° per snapshot, gaps under
        // 0.05° are left alone, and velocity is only copied on a snap.
        t._DesiredRotation_k__BackingField = desired;
        // Large gaps jump instantly; smaller ones glide a fraction each
        // snapshot.
        if (Mathf.Abs(gap) > Mod.TurretSnapDegrees.Value) { t._CurrentAngle_k__BackingField = angle; t.rotationVelocity = vel; statSnaps++; }
        else if (Mathf.Abs(gap) > 0.05f) { t._CurrentAngle_k__BackingField += gap * 0.3f; statBlends++; }
        // Pushes the field writes above into the transforms.
        t.ApplyRotationToTransforms();
        var guns = t.guns;
        // Bounded by both gun counts, so if they differ the extra guns are left alone.
        for (int i = 0; i < ng && guns != null && i < guns.Count; i++)
        {
            var cur = guns[i]._CurrentElevation_k__BackingField;
            var g = elev[i] - cur;
            // Elevation gaps up to 1° move 30% per snapshot and are ignored under 0.02°. Larger
            // gaps are set outright.
            if (Mathf.Abs(g) <= 1f) { if (Mathf.Abs(g) > 0.02f) guns[i]._CurrentElevation_k__BackingField = cur + g * 0.3f; }
            else guns[i]._CurrentElevation_k__BackingField = elev[i];
        }
    }
}
