using HarmonyLib;
using Il2Cpp;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace NestCoop;

/// Turret combat, host-authoritative: the host's game fires shots, decides
/// entity state, damages valves and moves the turret; on the guest these calls
/// are held back (GuestLocal) and arrive as host messages instead, a turret
/// move being forwarded to the host.
/// Event-driven, except for the periodic entity/valve tick.
internal static class Combat
{
    /// True on the guest for the game's own (not remotely applied) calls, which
    /// the host-authoritative patches hold back.
    public static bool GuestLocal => Net.Role == Role.Guest && Net.Active && !Net.ApplyingRemote;

    /// Host fired a gun: replay the shot on the guests.
    public static void OnHostFired(GunController gun)
    {
        // Guests never broadcast shots. Harmony runs the FireShell postfix even after a prefix
        // skips a guest shot, and this role check stops it there.
        if (Net.Role != Role.Host || !Net.CanSend) return;
        var idx = GunIndex(gun);
        if (idx < 0) return;
        Net.Broadcast(Net.Write(MsgType.ShellFired, w => w.Write(idx)));
        if (Mod.DebugLog.Value) Mod.Log.Msg($"Combat: host fired gun {idx}");
    }

    /// <summary>
    /// Returns the gun's position in the first turret's gun list, or -1 if there is no turret or
    /// the gun isn't in it. Only the index goes on the wire, so host and guest must list guns in
    /// the same order.
    /// </summary>
    private static int GunIndex(GunController gun)
    {
        var guns = Turret()?.guns;
        if (guns == null) return -1;
        // Compares native pointers because two Il2Cpp wrapper objects can stand for the same game
        // object.
        for (int i = 0; i < guns.Count; i++)
            if (guns[i] != null && guns[i].Pointer == gun.Pointer) return i;
        return -1;
    }

    private static TurretController? Turret() => Registry.All<TurretController>().FirstOrDefault();

    /// Host-authoritative entity state: guests never decide a target's state.
    /// The host's state is the truth; every change is broadcast.
    public static void OnHostEntityState(MapEntity? e)
    {
        if (Net.Role != Role.Host || !Net.CanSend || e == null) return;
        SendEntity(e, force: true);
    }

    /// <summary>
    /// Last state, health and armour broadcast per entity ID, so the periodic tick can skip
    /// unchanged entities.
    /// </summary>
    private static readonly Dictionary<string, (int state, int hp, int armor)> sentEntities = new();

    /// Broadcasts an entity's state, health and armour: forced on every host
    /// state transition, otherwise from the periodic tick below and only when
    /// something changed.
    private static void SendEntity(MapEntity e, bool force)
    {
        var cur = ((int)e.State, e.Health, e.Armour);
        // A forced send skips the comparison but still records the value, so the next tick won't
        // resend it.
        if (!force && sentEntities.TryGetValue(e.ID,out var prev) && prev == cur) return;
        sentEntities[e.ID] = cur;
        var id = e.ID;
        // Wire layout is ID string, state, health, armour. Handle reads them in this order.
        Net.Broadcast(Net.Write(MsgType.EntityState, w => { w.Write(id); w.Write(cur.Item1); w.Write(cur.Item2); w.Write(cur.Item3); }));
    }

    /// Guest asked to reposition the gun: host applies it; the move itself then
    /// reaches the guest like any other host move.
    public static void RequestMove(Vector3 pos, bool dodge)
    {
        // The guest doesn't move locally. It only moves once the host's broadcast move comes back.
        Net.SendToSession(Net.Write(MsgType.TurretMove,
            w => { w.Write(pos.x); w.Write(pos.y); w.Write(pos.z); w.Write(dodge); }), reliable: true);
        Overlay.Toast("Asked the host to move the turret", 4f);
    }

    public static void OnHostMoved(Vector3 pos, bool dodge)
    {
        // This also runs when the host applies a guest's request through Remote, so that move is
        // broadcast too.
        if (Net.Role != Role.Host || !Net.Active) return;
        Net.Broadcast(Net.Write(MsgType.TurretMove,
            w => { w.Write(pos.x); w.Write(pos.y); w.Write(pos.z); w.Write(dodge); }));
    }

    private static float nextScan;

    /// Periodic map-truth sync (entity state + valve damage), once a second.
    public static void Update()
    {
        // Unscaled time keeps the one-second tick running when the game's time scale is changed or
        // zero.
        if (Net.Role != Role.Host || !Net.CanSend || Time.unscaledTime < nextScan) return;
        nextScan = Time.unscaledTime + 1f;
        var fm = FireMission.Instance;
        if (fm != null && fm.Entities != null)
        {
            var en = fm.Entities.GetEnumerator();
            while (en.MoveNext())
            {
                var kv = en.Current;
                if (kv.Value != null) SendEntity(kv.Value, force: false);
            }
        }
        foreach (var v in Registry.All<ValveController>())
        {
            if (v == null) continue;
            var id = Ids.Of(v);
            var dmg = v.GetDamage01();
            // Changes under 0.01 are not sent: from 0.50, a value of 0.505 is skipped and 0.52 is
            // broadcast.
            if (sentValves.TryGetValue(id, out var prev) && Mathf.Abs(prev - dmg) < 0.01f) continue;
            sentValves[id] = dmg;
            Net.Broadcast(Net.Write(MsgType.ValveDamage, w => { w.Write(id); w.Write(dmg); }));
        }
    }

    private static readonly Dictionary<string, float> sentValves = new();

    /// Fresh join: make the periodic tick send every entity/valve again,
    /// even ones whose state hasn't changed since the last tick.
    public static void Reset()
    {
        // With both caches empty, the next tick treats every entity and valve as changed and sends
        // it.
        sentEntities.Clear();
        sentValves.Clear();
    }

    public static void OnGuestJoined() => Reset();

    public static void Handle(MsgType type, int from, System.IO.BinaryReader r)
    {
        switch (type)
        {
            case MsgType.ShellFired:
                var idx = r.ReadInt32();
                if (Net.Role != Role.Guest) break;
                var guns = Turret()?.guns;
                if (guns == null || idx < 0 || idx >= guns.Count) break;
                // Runs under Remote, so the guest's FireShell prefix lets the call through and the
                // postfix doesn't rebroadcast it.
                Remote(() => guns[idx].FireShell());
                if (Mod.DebugLog.Value) Mod.Log.Msg($"Combat: replayed host shot from gun {idx}");
                break;

            case MsgType.EntityState:
                // Health/armour are always taken over; the state transition only
                // runs on an actual change.
                var eid = r.ReadString(); var st = r.ReadInt32(); var hp = r.ReadInt32(); var ar = r.ReadInt32();
                if (Net.Role != Role.Guest) break;
                var fm = FireMission.Instance; if (fm == null) break;
                MapEntity? ent = null;
                if (!fm.TryGetMapEntity(eid, ref ent) || ent == null) break;
                ent.Health = hp; ent.Armour = ar;
                // Goes through Remote so the guest's SetEntityState prefix doesn't hold it back.
                if ((int)ent.State != st) Remote(() => fm.SetEntityState(ent, (MapEntityStates)st));
                break;

            // No role check here. On the host this is a guest's request, and on the guest it is
            // the host's broadcast move; in both cases Remote keeps the MoveTurret prefix from
            // redirecting it again.
            case MsgType.TurretMove:
                var pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                var dodge = r.ReadBoolean();
                var t = Turret();
                if (t == null) break;
                Remote(() => t.MoveTurret(pos, dodge));
                break;

            case MsgType.ValveDamage:
                var vid = r.ReadString(); var d = r.ReadSingle();
                if (Net.Role != Role.Guest) break;
                var v = Registry.Find<ValveController>(vid);
                // If the value is within 0.01 of the local damage, the write is skipped, matching
                // the host's send threshold.
                if (v != null && Mathf.Abs(v.GetDamage01() - d) >= 0.01f) Remote(() => v.SetDamage01(d));
                break;
        }
    }

    /// <summary>
    /// ApplyingRemote is set for the call so the patches let it through. An exception is logged and
    /// the flag is still cleared, so later messages are unaffected.
    /// </summary>
    private static void Remote(Action a)
    {
        Net.ApplyingRemote = true;
        try { a(); } catch (Exception ex) { Mod.Log.Error("Combat: applying host state failed: " + ex.Message); }
        finally { Net.ApplyingRemote = false; }
    }
}

/// Firing interception: the guest's locally triggered shots are blocked (the
/// host fires); the host's shots are broadcast.
[HarmonyPatch(typeof(GunController), nameof(GunController.FireShell))]
internal static class Combat_FireShell
{
    static bool Prefix()
    {
        if (!Combat.GuestLocal) return true;
        PatchLog.Hit("Combat: guest FireShell skipped (host fires)");
        return false;
    }

    /// <summary>
    /// Harmony runs this even after a skipped guest shot. OnHostFired's role check keeps the guest
    /// from broadcasting.
    /// </summary>
    static void Postfix(GunController __instance)
    {
        if (!Net.ApplyingRemote) Combat.OnHostFired(__instance);
    }
}

/// Host-authoritative entity state: only the host may decide it, and every
/// change is broadcast. On the guest the state arrives through the Combat
/// message handler instead.
[HarmonyPatch(typeof(FireMission), nameof(FireMission.SetEntityState))]
internal static class Combat_SetEntityState
{
    static bool Prefix()
    {
        if (!Combat.GuestLocal) return true;
        PatchLog.Hit("Combat: guest SetEntityState skipped (host decides)");
        return false;
    }

    /// <summary>
    /// Also runs after a skipped guest call. OnHostEntityState returns unless this peer is the
    /// host.
    /// </summary>
    static void Postfix(MapEntity entity)
    {
        PatchLog.Hit("FireMission.SetEntityState");
        Combat.OnHostEntityState(entity);
    }
}

/// Guests never reposition the gun themselves: the move is redirected to the
/// host, and the result reaches the guest like any other host movement.
[HarmonyPatch(typeof(TurretController), nameof(TurretController.MoveTurret))]
internal static class Combat_MoveTurret
{
    /// <summary>
    /// The guest's own move becomes a request to the host and is skipped here.
    /// </summary>
    static bool Prefix(Vector3 worldPos, bool dodgeCounterBattery)
    {
        PatchLog.Hit("TurretController.MoveTurret");
        if (!Combat.GuestLocal) return true;
        Combat.RequestMove(worldPos, dodgeCounterBattery);
        return false;
    }

    static void Postfix(Vector3 worldPos, bool dodgeCounterBattery) =>
        Combat.OnHostMoved(worldPos, dodgeCounterBattery);
}

/// On the guest valve damage is fully host-driven (the values arrive through
/// the Combat message handler).
[HarmonyPatch(typeof(ValveController), nameof(ValveController.Damage))]
internal static class Combat_ValveDamage
{
    static bool Prefix()
    {
        if (!Combat.GuestLocal) return true;
        PatchLog.Hit("Combat: guest valve Damage skipped");
        return false;
    }
}

/// <summary>
/// Second valve damage entry point, held back on the guest just like Damage.
/// </summary>
[HarmonyPatch(typeof(ValveController), nameof(ValveController.DamageValve))]
internal static class Combat_ValveDamageValve
{
    static bool Prefix()
    {
        if (!Combat.GuestLocal) return true;
        PatchLog.Hit("Combat: guest DamageValve skipped");
        return false;
    }
}
