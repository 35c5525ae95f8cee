/*
 * Runs the mod's avatar and item-sync handlers inside the test process on hand-built messages,
 * without a second instance. Messages are made with Net.Write and read back past their type byte,
 * as a receiver's handler would. The tests cover whose id a pose or name carries, the 24-character
 * name limit, how a figure eases between poses, and how a carried item is hidden and shown again.
 * End() and finally blocks stop the session and reset the avatars, so the next test starts with no
 * figures.
 */
using Il2Cpp;
using IronNest;
using UnityEngine;

namespace NestCoop.Tests;

/// <summary>The rules avatars and item sync rest on: whose id a pose or name carries, the name
/// clamp, the easing of a figure, and a carried item hidden until it is put down.</summary>
[Collection("InProcess")]
public class PlayerItemRuleTests
{
    public PlayerItemRuleTests() => InProcess.Init();

    /// <summary>A message as the receiver's handler reads it: past its type byte.</summary>
    static BinaryReader Body(byte[] msg) { var r = new BinaryReader(new MemoryStream(msg)); r.ReadByte(); return r; }

    /// <summary>
    /// Only the id and x vary. The four further floats and the bool are always the same.
    /// </summary>
    static byte[] Pose(int id, float x) => Net.Write(MsgType.PlayerPose, w =>
    {
        w.Write(id); w.Write(x); w.Write(0f); w.Write(0f);
        w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f); w.Write(false);
    });

    static byte[] Info(int id, string name) => Net.Write(MsgType.PlayerInfo, w => { w.Write(id); w.Write(name); });

    /// <summary>
    /// Figures are found by their "NestCoop Avatar &lt;id&gt;" name among the engine's live
    /// objects, or null.
    /// </summary>
    static GameObject Figure(int id) => Engine.Live.OfType<GameObject>().FirstOrDefault(g => g != null && g.name == "NestCoop Avatar " + id);

    /// <summary>
    /// Flushing destroyed objects keeps a removed figure from still being found by the next test's
    /// lookup.
    /// </summary>
    static void End() { Net.Stop("test over", quiet: true); Avatars.Reset(); Engine.FlushDestroyed(); }

    [Fact]
    public void TheHostPutsTheSendersIdOnPosesAndNamesWhileAGuestKeepsTheRelayedOne()
    {
        Mod.Port.Value = Game.FreePort();
        Net.StartHost();
        try
        {
            // Guest #7 claims to be the host (id 0).
            Avatars.Handle(7, Body(Pose(0, 1f)));
            Avatars.HandleInfo(7, Body(Info(0, "Mallory")));
            Assert.NotNull(Figure(7));
            Assert.Null(Figure(0));
            Assert.Equal("Mallory", Avatars.NameOf(7));
            Assert.Equal("Player 0", Avatars.NameOf(0));
        }
        finally { End(); }

        // As guest, messages come from the host, id 0. The id written inside is player 2's and is
        // kept as it stands.
        Net.Join();
        try
        {
            // The host relays player 2's pose and name.
            Avatars.Handle(0, Body(Pose(2, 1f)));
            Avatars.HandleInfo(0, Body(Info(2, "Cy")));
            Assert.NotNull(Figure(2));
            Assert.Equal("Cy", Avatars.NameOf(2));
        }
        finally { End(); }
    }

    [Fact]
    public void NamesAreClampedTo24CharactersOnBothEnds()
    {
        string own = Mod.PlayerName.Value;
        try
        {
            // Trimmed first, then cut to 24: the 29-character name becomes "Bartholomew
            // Fitzgerald-S".
            Mod.PlayerName.Value = "  Bartholomew Fitzgerald-Smythe  ";
            Assert.Equal("Bartholomew Fitzgerald-S", Avatars.MyName);
            // A blank name falls back to "Player".
            Mod.PlayerName.Value = " ";
            Assert.Equal("Player", Avatars.MyName);
            // Names arriving from others are cut to 24 characters as well.
            Avatars.HandleInfo(5, Body(Info(5, new string('x', 40))));
            Assert.Equal(new string('x', 24), Avatars.NameOf(5));
        }
        finally { Mod.PlayerName.Value = own; End(); }
    }

    [Fact]
    public void AFigureSnapsToItsFirstPoseAndEasesTowardTheNext()
    {
        try
        {
            // A tick before the first pose gives the engine a time to ease from.
            Engine.Tick();
            Avatars.Handle(0, Body(Pose(4, 3f)));
            var root = Figure(4).transform;
            Assert.Equal(3f, root.position.x);
            // The second pose does not move the figure at once. It starts easing only on the next
            // Update.
            Avatars.Handle(0, Body(Pose(4, 13f)));
            Assert.Equal(3f, root.position.x);
            Thread.Sleep(20);
            Engine.Tick();
            Avatars.Update();
            // After 20 ms the figure must be strictly between the two poses, past 3 and short of
            // 13.
            Assert.InRange(root.position.x, 3.0001f, 12.9999f);
        }
        finally { End(); }
    }

    [Fact]
    public void ACarriedItemIsHiddenUntilPutDownAndShownAgainWhenTheSessionEnds()
    {
        // The card is searched among inactive objects too, so it is found even while hidden.
        var card = GameObject.FindObjectsByType<DraggableItem>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .First(i => i.GetComponent<MissionSaveIdentity>()?.Id == "target-card");
        var slot = Registry.All<ItemSlot>().First();
        var deck = Registry.All<DraggableItemDeckArea>().First();
        // An ItemState for the card from sender 1: location byte, container id and an empty last
        // string. Location 3 hides the card, 2 puts it in a slot and 0 puts it in the deck.
        void Put(byte loc, string container) =>
            ItemSync.Handle(1, Body(Net.Write(MsgType.ItemState, w => { w.Write("msi:target-card"); w.Write(loc); w.Write(container); w.Write(""); })), null);
        bool Shown(bool on) => card.GetComponentsInChildren<Renderer>(true).All(r => r.enabled == on)
                            && card.GetComponentsInChildren<Collider>(true).All(c => c.enabled == on);
        try
        {
            // The hide arrives twice, and the card must still show normally once it is put down.
            Put(3, "");
            Put(3, "");
            Assert.True(Shown(false));
            Put(2, Ids.Of(slot));
            Assert.True(Shown(true));
            Assert.True(card.SlotRef == slot);

            // Hidden again, then ItemSync.Reset must show it.
            Put(3, "");
            ItemSync.Reset();
            Assert.True(Shown(true));
        }
        finally { Put(0, Ids.Of(deck)); }
    }
}
