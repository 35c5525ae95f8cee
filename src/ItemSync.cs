/*
 * Queues items when a patched release method reports them, then sends each one once it has rested.
 * Moved stores the item by pointer with a deadline 0.35 s ahead; Update sends items whose deadline
 * has passed and aren't being dragged. Send writes id, location byte, container id and the mission
 * save's state JSON, and keeps the last two messages per id for DebugReplay. Handle reads the same
 * four fields, has the host forward the raw message to everyone but the sender, and passes them to
 * Apply. Find resolves ids through a cache of MissionSaveIdentity ids or through scene paths;
 * Reset clears all state and unhides items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Il2Cpp;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace NestCoop
{
    // Moves the mission's physical items between players. When a player
    // lets go of an item, they send its location (deck, surface, slot or
    // their own clipboard) plus the state document the mission save
    // produces for that item; the host relays it to the other guests.
    //
    // Identity: items with a MissionSaveIdentity use its id, others fall
    // back to the scene path.
    internal static partial class ItemSync
    {
        /// <summary>
        /// LocName turns these byte values into log text; LocCarried is what Send writes for an
        /// item on the player's own clipboard, and every other location is written as the byte cast
        /// of CurrentLocation.
        /// </summary>
        private const byte LocDeck = 0, LocSurface = 1, LocSlot = 2, LocCarried = 3;

        // Items waiting to be sent once they have rested briefly.
        // pointer -> (item, sendDeadline).
        private static readonly Dictionary<IntPtr, (DraggableItem item, float deadline)> pending = new();
        /// <summary>
        /// Maps "msi:" ids to items; Find rebuilds it from scratch rather than adding single
        /// entries.
        /// </summary>
        private static readonly Dictionary<string, DraggableItem> byId = new();
        /// <summary>
        /// Pointers of items whose renderers and colliders SetHidden has turned off; Reset turns
        /// them back on.
        /// </summary>
        private static readonly HashSet<IntPtr> hidden = new();
        // Last two messages sent per item, for the replay key.
        private static readonly Dictionary<string, (byte[] prev, byte[] cur)> history = new();

        /// <summary>
        /// Unscaled time before which Find won't rescan the scene for a missing "msi:" id.
        /// </summary>
        private static float nextRescan;
        /// <summary>
        /// Id of the item Send last handled; DebugReplay steps this item back.
        /// </summary>
        private static string lastItem;

        // Called by every patched release path; the item is sent from Update
        // once it has come to rest.
        public static void Moved(DraggableItem item, string how)
        {
            // Changes applied from remote messages are not sent back out; without a session the
            // move is still queued when debug logging is on, so it can be recorded.
            if (item == null || Net.ApplyingRemote || (!Net.Active && !Mod.DebugLog.Value))
                return;
            if (item.GetComponent<RecordItem>() != null)
                return;
            PatchLog.Hit("DraggableItem." + how, item.name);
            // Keyed by pointer, so a second release before the deadline replaces the entry and
            // pushes the send back: releases at 10.0 s and 10.2 s give one send at 10.55 s.
            pending[item.Pointer] =
                (item, Time.unscaledTime + 0.35f);
        }

        public static void Update()
        {
            if (pending.Count == 0)
                return;
            // Removals are collected and applied after the loop because the dictionary can't
            // change while it is being enumerated.
            List<IntPtr> due = null;
            foreach (var kv in pending)
            {
                var (ptr, (item, deadline)) = kv;
                if (Time.unscaledTime < deadline)
                    continue;
                (due ??= new()).Add(ptr);
                if (item == null || item.IsBeingDragged)
                    continue;
                try { Send(item); }
                catch (Exception ex) { Mod.Log.Warning("ItemSync: couldn't send " + item.name + ": " + ex.Message); }
            }
            if (due == null) return;
            foreach (var ptr in due)
                pending.Remove(ptr);
        }

        private static void Send(DraggableItem item)
        {
            // With no session but debug logging on, the message is still built and stored in
            // history but not sent.
            bool send = Net.CanSend;
            if (!send && !Mod.DebugLog.Value)
                return;

            string id = IdOf(item);
            byte loc;
            string container = "";
            string json = "";

            // An item on the player's own clipboard is only reported as carried.
            if (OnOwnClipboard(item))
            {
                // Carried items send an empty container and empty JSON; the receiver only learns
                // the location.
                loc = LocCarried;
            }
            else
            {
                loc = (byte)item.CurrentLocation;
                // A container id is only written for slots and decks with a reference; any other
                // location leaves it empty.
                if (loc == (byte)DraggableItem.ItemLocation.Slot && item.SlotRef != null)
                    container = Ids.Of(item.SlotRef);
                else if (loc == (byte)DraggableItem.ItemLocation.Deck && item.deckRef != null)
                    container = Ids.Of(item.deckRef);

                // The same state document the mission save keeps for this item.
                var state = MissionSaveManager.CaptureDraggableSurfaceState(item);
                // If the save manager returns no state, the JSON field stays empty.
                if (state != null)
                    json = Il2CppNewtonsoft.Json.JsonConvert.SerializeObject(state, ProgressionSaveUtility.JsonSettings);
            }

            // Field order must match Handle and DebugReplay: id, location, container, JSON.
            var msg = Net.Write(MsgType.ItemState, w =>
            {
                w.Write(id); w.Write(loc); w.Write(container); w.Write(json);
            });
            // The previous current message becomes prev; the first send of an id stores prev as
            // null, so DebugReplay needs two sends of the same item.
            history[id] = (history.TryGetValue(id, out var hp) ? hp.cur : null, msg);
            lastItem = id;
            if (send)
                Net.SendToSession(msg, reliable: true);
            if (Mod.DebugLog.Value)
                Mod.Log.Msg($"ItemSync: {(send ? "sent" : "recorded (no session)")} {id} {LocName(loc)} {container}");
        }

        private static string IdOf(DraggableItem item)
        {
            var identity = item.GetComponent<Il2Cpp.MissionSaveIdentity>();
            // A non-empty save id is preferred and prefixed "msi:" so Find can tell it apart from
            // a scene path id.
            if (identity != null && !string.IsNullOrEmpty(identity.Id))
                return "msi:" + identity.Id;
            return Ids.Of(item);
        }

        // An item lying on a surface that hangs under the main camera is on
        // the player's own clipboard.
        private static bool OnOwnClipboard(DraggableItem item)
        {
            var surface = item.surfaceRef;
            var cam = Camera.main;
            // All conditions must hold; a clipboard location whose surface isn't under the main
            // camera is sent as an ordinary location with its state.
            return item.CurrentLocation == DraggableItem.ItemLocation.Clipboard
                && surface != null && cam != null
                && surface.transform.IsChildOf(cam.transform);
        }

        /// <summary>
        /// data is the whole received message, forwarded unchanged by the host.
        /// </summary>
        public static void Handle(int from, BinaryReader r, byte[] data)
        {
            string id = r.ReadString();
            byte loc = r.ReadByte();
            string container = r.ReadString();
            string json = r.ReadString();

            // Only the host relays; guests just apply, and the host also applies the change
            // locally.
            if (Net.Role == Role.Host)
                Net.Broadcast(data, reliable: true, exceptPeer: from);
            Apply(id, loc, container, json);
        }

        private static void RestoreState(DraggableItem item, MissionSaveManager.DraggableSurfaceSaveState state,
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<DragSurface> surfaces)
        {
            MissionSaveManager.RestoreDraggableSurfaceState(item, state, surfaces);
        }

        private static DraggableItem[] AllItems()
            => GameObject.FindObjectsByType<DraggableItem>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        private static DraggableItem Find(string id)
        {
            // Unity objects that have been destroyed compare equal to null, so stale cache entries
            // fall through to a lookup.
            if (byId.TryGetValue(id, out var item) && item != null)
                return item;
            if (id.StartsWith("msi:"))
            {
                // Misses are throttled: within 0.5 s of the last rescan a missing "msi:" id
                // returns null without scanning.
                if (Time.unscaledTime < nextRescan)
                    return null;
                nextRescan = Time.unscaledTime + 0.5f;
                // Rebuilt from every item, including inactive ones; if two items share an id, the
                // later one found wins.
                byId.Clear();
                foreach (var di in AllItems())
                {
                    var identity = di.GetComponent<Il2Cpp.MissionSaveIdentity>();
                    if (identity != null && !string.IsNullOrEmpty(identity.Id))
                        byId["msi:" + identity.Id] = di;
                }
                return byId.TryGetValue(id, out item) ? item : null;
            }
            // Path ids go through the scene hierarchy and return the DraggableItem on the resolved
            // transform, or null.
            var t = Ids.ResolveTransform(id);
            return t != null ? t.GetComponent<DraggableItem>() : null;
        }

        private static void SetHidden(DraggableItem item, bool hide)
        {
            var ptr = item.Pointer;
            // Does nothing if the item is already in the requested state, keeping the hidden set
            // and the component flags in step.
            if (hide == hidden.Contains(ptr))
                return;
            // The true argument includes inactive children, so they are hidden and shown too.
            foreach (var r in item.GetComponentsInChildren<Renderer>(true))
                r.enabled = !hide;
            foreach (var c in item.GetComponentsInChildren<Collider>(true))
                c.enabled = !hide;
            if (hide) hidden.Add(ptr); else hidden.Remove(ptr);
        }

        private static string LocName(byte loc) => loc switch
        {
            LocDeck => "deck",
            LocSurface => "surface",
            LocSlot => "slot",
            LocCarried => "carried",
            _ => loc.ToString()
        };

        public static void Reset()
        {
            pending.Clear();
            byId.Clear();
            foreach (var item in AllItems())
            {
                // Only hidden items still found in the scene are unhidden; the rest leave the set
                // through Clear.
                if (item != null && hidden.Contains(item.Pointer))
                    SetHidden(item, false);
            }
            hidden.Clear();
        }

        public static void DebugReplay()
        {
            // Needs two recorded messages for the last item; the first send of an item leaves prev
            // null.
            if (lastItem == null || !history.TryGetValue(lastItem, out var h) || h.prev == null)
            {
                Overlay.Toast("ItemSync: move the same item twice during a session first", 4f);
                return;
            }
            // Step back once: the previous state becomes the current one.
            history[lastItem] = (null, h.prev);
            using (var r = new BinaryReader(new MemoryStream(h.prev)))
            {
                // Skips the byte Net.Write puts before the fields, then reads them in Send's
                // order.
                r.ReadByte();
                string id = r.ReadString();
                byte loc = r.ReadByte();
                string container = r.ReadString();
                string json = r.ReadString();
                Mod.Log.Msg($"ItemSync: replaying the previous state of {id} ({LocName(loc)} {container})");
                Overlay.Toast("Moving it back to where you had it before (" + LocName(loc) + ")", 4f);
                Apply(id, loc, container, json);
            }
        }
    }

    // The game releases an item through whichever call fits the drop
    // target; each of them reports the move.
    [HarmonyPatch(typeof(DraggableItem), nameof(DraggableItem.EndDragInternal))]
    internal static class Item_EndDrag
    {
        /// <summary>
        /// Each patch is a postfix that passes the method name as the label PatchLog records;
        /// sending still waits for the rest delay in Update.
        /// </summary>
        private static void Postfix(DraggableItem __instance) => ItemSync.Moved(__instance, "EndDragInternal");
    }

    [HarmonyPatch(typeof(DraggableItem), nameof(DraggableItem.EndDragFromManager))]
    internal static class Item_EndDragFromManager
    {
        private static void Postfix(DraggableItem __instance) => ItemSync.Moved(__instance, "EndDragFromManager");
    }

    /// <summary>
    /// The parameter type array selects the overload taking a single ItemSlot; the MoveToDeck patch
    /// does the same with DraggableItemDeckArea.
    /// </summary>
    [HarmonyPatch(typeof(DraggableItem), nameof(DraggableItem.MoveToSlot), new System.Type[] { typeof(ItemSlot) })]
    internal static class Item_MoveToSlot
    {
        private static void Postfix(DraggableItem __instance) => ItemSync.Moved(__instance, "MoveToSlot");
    }

    [HarmonyPatch(typeof(DraggableItem), nameof(DraggableItem.MoveToDeck), new System.Type[] { typeof(DraggableItemDeckArea) })]
    internal static class Item_MoveToDeck
    {
        private static void Postfix(DraggableItem __instance) => ItemSync.Moved(__instance, "MoveToDeck");
    }

    [HarmonyPatch(typeof(DraggableItem), nameof(DraggableItem.HandlePickedUpToClipboard))]
    internal static class Item_ToClipboard
    {
        private static void Postfix(DraggableItem __instance) => ItemSync.Moved(__instance, "HandlePickedUpToClipboard");
    }
}
