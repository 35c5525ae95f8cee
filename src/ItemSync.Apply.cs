using Il2Cpp;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace NestCoop
{
    internal static partial class ItemSync
    {
        /// <summary>
        /// The receive side: an item another player carries on their own clipboard is hidden here;
        /// otherwise it is shown and put where the sender has it, in the slot or deck named by the
        /// container id, or on the surface its state document names. ApplyingRemote keeps the item
        /// patches from sending the move back.
        /// </summary>
        private static void Apply(string id, byte loc, string container, string json)
        {
            var item = Find(id);
            if (item == null) { Mod.Log.Warning("ItemSync: no item " + id); return; }
            if (loc == LocCarried) { SetHidden(item, true); return; }
            SetHidden(item, false);
            Net.ApplyingRemote = true;
            try
            {
                if (loc == LocSlot && Registry.Find<ItemSlot>(container) is { } slot) item.MoveToSlot(slot);
                else if (loc == LocDeck && Registry.Find<DraggableItemDeckArea>(container) is { } deck) item.MoveToDeck(deck);
                else if (json != "")
                {
                    var state = Il2CppNewtonsoft.Json.JsonConvert.DeserializeObject(json,
                        Il2CppType.Of<MissionSaveManager.DraggableSurfaceSaveState>(), ProgressionSaveUtility.JsonSettings)
                        ?.TryCast<MissionSaveManager.DraggableSurfaceSaveState>();
                    if (state != null)
                        RestoreState(item, state, GameObject.FindObjectsByType<DragSurface>(FindObjectsInactive.Include, FindObjectsSortMode.None));
                }
                if (Mod.DebugLog.Value) Mod.Log.Msg($"ItemSync: applied {id} {LocName(loc)} {container}");
            }
            finally { Net.ApplyingRemote = false; }
        }
    }
}
