/*
 * Provides the co-op harness shared by the bed and partner tests, and tests gifting between
 * players. Open hosts Ann's game and Join adds a remote player with a Peer record. Run steps the
 * frame loop while each joined Peer repeats its greeting at most once per second of unscaled time,
 * and End clears the peer list and stops the host. A Peer's greeting needs the host's advert in
 * the world save, and it writes a hello entry there before sending. The tests give an item stack
 * through the inventory's gift mode, deliver a parcel to a full inventory as mail, and give gold
 * only when money is not shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Mirror;
using PSS;
using UnityEngine;
using Wish;
using Xunit;

namespace MelveLin.Tests;

// J30: gifts between players.
public class J30CoopGiftTests
{
    // Bob: a second player on a remote connection whose plug-in greets the host and keeps saying hello.
    internal sealed class Peer
    {
        internal NetworkConnectionToClient Conn;
        internal Player Player;
        internal NetworkGamePlayer Net;
        /// <summary>
        /// A 32-character hex id. It is sent as the greeting Id, as the Extra bytes and twice in
        /// the hello entry.
        /// </summary>
        internal string Owner = Guid.NewGuid().ToString("N");
        internal readonly List<BedPacket> Got = new List<BedPacket>();
        /// <summary>
        /// Sent as Slots in every greeting.
        /// </summary>
        internal int Caps;
        internal int? Area; // the scene Bob is in; by default the host's
        /// <summary>
        /// The unscaled time before which Hello does nothing.
        /// </summary>
        float _next;

        internal void Hello()
        {
            // Limits greetings to one per second of unscaled time, however often Run calls this
            // method.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1;
            GameSave save = GameSave.Instance;
            // The host's advert must split into exactly two parts on '|'. Until the advert is
            // present, Bob neither writes his hello entry nor sends a greeting.
            string[] advert = save.GetProgressStringWorld("MelveLin.Beds.Host.v1").Split('|');
            if (advert.Length != 2) return;
            // The hello entry is keyed by Bob's net id and joins the advert's second part, a fixed
            // string, the net id and the Owner id twice with '|'.
            save.SetProgressStringWorld("MelveLin.Beds.Hello.v1." + Net.netId, advert[1] + "|0.0.152|" + Net.netId + "|" + Owner + "|" + Owner);
            var profile = new MemoryStream();
            // Profile format byte 1, followed by an empty string and false. Disposing the writer
            // flushes it before ToArray.
            using (var w = new BinaryWriter(profile)) { w.Write((byte)1); w.Write(""); w.Write(false); }
            // The scene is Area when it is set, and otherwise the host's active scene.
            Conn.SendAsPeer(new BedPacket { Kind = 1, Id = Owner, Name = "0.0.152", Flag = true, Slots = Caps, Data = profile.ToArray(),
                Extra = Encoding.ASCII.GetBytes(Owner), Source = new AutomationAnchor { Scene = Area ?? ScenePortalManager.ActiveSceneIndex } });
        }
        internal void Send(BedPacket p) => Conn.SendAsPeer(p);
    }

    static readonly List<Peer> _peers = new List<Peer>();
    /// <summary>
    /// Steps seconds × 60 frames, greeting from every peer before each one. For example, Run(0.5f)
    /// is 30 steps and Run(4) is 240.
    /// </summary>
    internal static void Run(float seconds) { for (int i = 0; i < seconds * 60; i++) { foreach (Peer peer in _peers) peer.Hello(); StandIn.Step(); } }

    // Ann hosts; Bob joins and stands next to her (or further off).
    internal static Peer Coop(int caps = 32 | 64 | 8 | 512, float bobDistance = 1)
    {
        PluginStartTests.Start();
        return Open(caps, Player.Instance.transform.position + new Vector3(bobDistance, 0, 0));
    }

    // Ann, in her game, opens it to others; Bob joins, standing at the given spot.
    internal static Peer Open(int caps, Vector3 bobAt)
    {
        Player ann = Player.Instance;
        GameManager.Multiplayer = true;
        NetworkServer.StartHost();
        // A lobby manager object is created for the session alongside the host.
        new GameObject("Lobby").AddComponent<NetworkLobbyManager>();
        NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, ann.gameObject);
        NetworkGamePlayer annNet = ann.gameObject.AddComponent<NetworkGamePlayer>();
        annNet.playerName = "Ann"; annNet.scene = ScenePortalManager.ActiveSceneIndex;
        // Peers left from an earlier test are dropped so that Run greets only this session's
        // players.
        _peers.Clear();
        Peer bob = Join("Bob", caps, bobAt);
        // Four seconds of greetings let the host register Bob before the test starts.
        Run(4);
        return bob;
    }

    // Another player joins the host's game, standing at the given spot.
    internal static Peer Join(string name, int caps, Vector3 at)
    {
        // Each joined player gets its own remote connection, a non-owned Player body and a
        // NetworkGamePlayer in the host's scene.
        var peer = new Peer { Conn = NetworkServer.AddRemoteConnection(), Caps = caps };
        var body = new GameObject(name);
        peer.Player = body.AddComponent<Player>(); peer.Player.IsOwner = false;
        body.transform.position = at;
        NetworkServer.AddPlayerForConnection(peer.Conn, body);
        peer.Net = body.AddComponent<NetworkGamePlayer>(); peer.Net.playerName = name; peer.Net.scene = ScenePortalManager.ActiveSceneIndex;
        // Every packet the host sends on this connection is stored in the peer's Got list.
        peer.Conn.RegisterPeerHandler<BedPacket>(p => peer.Got.Add(p));
        _peers.Add(peer);
        return peer;
    }

    internal static void End() { _peers.Clear(); NetworkServer.StopHost(); GameManager.Multiplayer = false; }

    internal static void Press(KeyCode key) { StandIn.SetKey(key, true); StandIn.Step(); StandIn.SetKey(key, false); StandIn.Step(); }

    const int FishId = 3001;
    /// <summary>
    /// Null entries in the notification stack are skipped before their texts are read.
    /// </summary>
    internal static IEnumerable<string> Notices() => NotificationStack.Instance.Notifications.Where(n => n != null).Select(n => n.Text);

    [Fact]
    public void GiveGiftHandsTheChosenStackToBobAndASecondGiftThatDayIsRefused()
    {
        // The class has no Dispose, so each co-op test calls End in its own finally block.
        Peer bob = Coop();
        try
        {
            Player ann = Player.Instance;
            // The fish item is registered with the database under FishId so that the gift and the
            // XP notice can resolve it.
            var fish = ScriptableObject.CreateInstance<ItemData>(); fish.id = FishId; Database.Register(fish);
            var social = bob.Player.GetComponent<PlayerSocialInteractable>();
            Assert.NotNull(social);
            Assert.Equal(new[] { "Bob", "Give Gift" }, social.InteractionPoint.interactionText);

            // Right-click on Bob opens the inventory to choose the gift; Ann drops three fish into the gift slot and closes it.
            StandIn.SetMouseButton(1, true); StandIn.Step(); StandIn.SetMouseButton(1, false); Run(0.5f);
            // The right click on Bob opens the inventory in gift mode.
            Assert.True(UIHandler.InventoryOpen && ann.PlayerInventory.GiftMode);
            // Slot 64 is the gift slot, and three fish are put into it.
            ann.PlayerInventory.AddItemToSpecificSlot(new FishItem(FishId), 3, 64);
            // Tab closes the inventory and brings up the dialogue asking whether to give the fish
            // to Bob.
            Press(KeyCode.Tab);
            Run(0.5f);
            Assert.Contains("to Bob?", DialogueController.Instance.CurrentText);
            // F confirms the gift. The gift slot is empty one second later.
            Press(KeyCode.F);
            Run(1);
            Assert.Equal(0, ann.PlayerInventory.Items[64].amount);
            // Bob's plug-in gets the delivery and reports it received into his inventory.
            BedPacket delivery = bob.Got.Last(p => p.Kind == 94);
            // A Kind 95 reply with the same World and Id and Flag true reports the gift received,
            // with Name set to "inventory".
            bob.Send(new BedPacket { Kind = 95, World = delivery.World, Id = delivery.Id, Flag = true, Name = "inventory" });
            Run(3);
            Assert.Contains(Notices(), n => n.StartsWith("You have given Bob x3 ") && n.EndsWith(" Fishing XP."));
            Assert.True(GameSave.CurrentCharacter.Professions[ProfessionType.Fishing].experience > 0);

            // A second gift to Bob the same day is refused.
            StandIn.SetMouseButton(1, true); StandIn.Step(); StandIn.SetMouseButton(1, false); Run(0.5f);
            // The second right click the same day leaves the inventory shut and posts the refusal
            // notice instead.
            Assert.False(UIHandler.InventoryOpen);
            Assert.Contains("You have already given this player a gift today.", Notices());
        }
        finally { End(); }
    }

    [Fact]
    public void AFullInventoryGetsTheGiftAsALetterAndAParcelOfTwoItemTypesIsRefused()
    {
        PluginStartTests.Start();
        var inventory = Player.Instance.PlayerInventory;
        // Fifty distinct items, ids 4000 to 4049, fill slots 0 to 49, so the parcel cannot go into
        // the inventory.
        for (int i = 0; i < 50; i++) inventory.AddItemToSpecificSlot(new NormalItem(4000 + i), 1, i);
        var parcel = new GiftParcel { Id = Guid.NewGuid().ToString("N"), FromName = "Bob",
            Items = AutomationNative.Items(new List<ItemAmount> { new ItemAmount { item = new FishItem(FishId), amount = 2 } }) };
        bool saved = false;

        // Deliver succeeds and runs the save callback. The two fish arrive as a letter whose key
        // contains the parcel id.
        Assert.True(GiftNative.Deliver(parcel, () => saved = true));
        Assert.True(saved);
        string letter = GameSave.CurrentCharacter.Mail.Keys.Single(k => k.Contains(parcel.Id));
        Assert.Equal(2, GameSave.CurrentCharacter.Mail[letter].items[0].amount);
        MailAsset shown = MailManager.Instance.GetMail(letter);
        Assert.Equal("Bob", shown.senderName);
        Assert.StartsWith("A gift from Bob.", shown.message);

        // A parcel of two different item types is rejected by Read with an
        // InvalidOperationException.
        byte[] two = AutomationNative.Items(new List<ItemAmount> { new ItemAmount { item = new FishItem(FishId), amount = 1 }, new ItemAmount { item = new NormalItem(4000), amount = 1 } });
        Assert.Equal("Choose one item type and a valid quantity.", Assert.Throws<InvalidOperationException>(() => GiftNative.Read(two)).Message);
    }

    internal static string[] MenuFor(Peer bob)
    {
        // F opens Bob's menu, and all of its response texts are read, including disabled ones,
        // before the dialogue is cancelled.
        Press(KeyCode.F); Run(0.5f);
        string[] menu = DialogueController.Instance.CurrentNode.responses.Values.Select(r => r.responseText()).ToArray();
        DialogueController.Instance.CancelDialogue(); Run(0.5f);
        return menu;
    }

    [Fact]
    public void GiveGoldInASplitMoneyGamePaysBobFromAnnsPurseAndIsNotOfferedWhereMoneyIsShared()
    {
        // Money is split before the session opens. The extra caps bit joins the default four flags
        // for this test.
        LobbySettings.SharedMoney = false;
        Peer bob = Coop(32 | 64 | 8 | 512 | 262144);
        try
        {
            RuntimeHost.GetSettings(null).GoldGiftingEnabled = true;
            // With 1500 coins in the purse, paying 275 leaves 1500 − 275 = 1225.
            GameSave.Instance.CurrentWorld.coins = 1500;
            Assert.Equal(new[] { "Give Gift", "Give Gold", "Close" }, MenuFor(bob));

            // Give Gold (F picks it) opens the gold panel; Ann types 275 over the 1, reviews and says Yes.
            Press(KeyCode.F); Run(0.5f); Press(KeyCode.DownArrow); Press(KeyCode.F); Run(0.5f);
            // The gold panel is found by its object name, and its name field is selected so that
            // typed text goes into it.
            GameObject panel = GameObject.Find("MelveLin Give Gold");
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(panel.GetComponentInChildren<PropertyNameField>().gameObject);
            // The backspace removes the preset 1 before 275 is typed.
            StandIn.TypeText("\b275"); Run(0.5f);
            UnityEngine.UI.Button send = panel.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.name == "Review");
            // The Review button is invoked twice: the first call opens the review and the second
            // confirms it.
            send.onClick.Invoke(); Run(0.5f);
            send.onClick.Invoke(); Run(3);
            // Bob's plug-in gets the 275 gold and reports it received; Ann's purse has paid it.
            BedPacket delivery = bob.Got.Last(p => p.Kind == 94);
            // The delivered parcel's Data decodes to 275 gold.
            Assert.Equal(275, GiftParcel.Decode(delivery.Data).Gold);
            bob.Send(new BedPacket { Kind = 95, World = delivery.World, Id = delivery.Id, Flag = true });
            Run(3);
            Assert.Contains("You gave Bob 275 gold.", Notices());
            Assert.Equal(1225, GameSave.Coins);

            // Once money is shared, two seconds later Bob's menu no longer offers Give Gold.
            LobbySettings.SharedMoney = true;
            Run(2);
            Assert.Equal(new[] { "Give Gift", "Close" }, MenuFor(bob));
        }
        finally { LobbySettings.SharedMoney = false; End(); }
    }
}
