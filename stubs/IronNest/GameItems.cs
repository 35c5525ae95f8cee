// Stand-in for IRON NEST's physical items: draggable items, the places they lie (deck, slot,
// drag surface, the player's own clipboard) and their save identity.
using System;
using UnityEngine;

namespace Il2Cpp
{
    public class MissionSaveIdentity : MonoBehaviour { public string Id; }
    public class RecordItem : MonoBehaviour { }
    public class ItemSlot : MonoBehaviour { }
    public class DraggableItemDeckArea : MonoBehaviour { }
    public class DragSurface : MonoBehaviour { }

    public class DraggableItem : MonoBehaviour
    {
        public enum ItemLocation { Deck, Surface, Slot, Clipboard }
        public ItemLocation CurrentLocation;
        public ItemSlot SlotRef;
        public DraggableItemDeckArea deckRef;
        public DragSurface surfaceRef;
        public bool IsBeingDragged { get; private set; }

        public void BeginDrag() => IsBeingDragged = true;

        /// <summary>The hand lets go; the item stays on the surface it is over.</summary>
        public void EndDragInternal() => IsBeingDragged = false;
        public void EndDragFromManager() => EndDragInternal();

        public void MoveToSlot(ItemSlot slot)
        {
            Clear();
            CurrentLocation = ItemLocation.Slot; SlotRef = slot;
            Attach(slot.transform, Vector3.zero);
        }

        public void MoveToDeck(DraggableItemDeckArea deck)
        {
            Clear();
            CurrentLocation = ItemLocation.Deck; deckRef = deck;
            Attach(deck.transform, new Vector3(0f, 0.01f * deck.transform.childCount, 0f));
        }

        public void HandlePickedUpToClipboard()
        {
            var own = Camera.main?.transform.Find("Player Clipboard")?.GetComponent<DragSurface>();
            if (own == null) return;
            Clear();
            CurrentLocation = ItemLocation.Clipboard; surfaceRef = own;
            Attach(own.transform, Vector3.zero);
        }

        internal void PlaceOn(DragSurface surface, Vector3 local)
        {
            Clear();
            CurrentLocation = ItemLocation.Surface; surfaceRef = surface;
            Attach(surface.transform, local);
        }

        /// <summary>Where the scene puts the item when it loads.</summary>
        internal void Lay(MonoBehaviour place)
        {
            SlotRef = place as ItemSlot; deckRef = place as DraggableItemDeckArea;
            CurrentLocation = SlotRef != null ? ItemLocation.Slot : ItemLocation.Deck;
            Attach(place.transform, Vector3.zero);
        }

        void Clear() { SlotRef = null; deckRef = null; surfaceRef = null; IsBeingDragged = false; }

        void Attach(Transform parent, Vector3 local)
        {
            transform.SetParent(parent, false);
            transform.localPosition = local;
        }
    }
}
