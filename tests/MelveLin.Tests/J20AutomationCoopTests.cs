/*
 * Tests automation links between a host and a guest in co-op. Coop reuses J30CoopGiftTests.Coop
 * for the guest Bob, records every AutomationPacket sent to Bob, replies to each Kind 6 packet,
 * builds the station and chest with J19's Stations and runs three seconds. The tests then read
 * Bob's packets by Kind: the latest Kind 2 for World, Slots and link Data, Kind 13 for the result
 * text, and Kind 14 for a chest's new meta. Each test calls J30CoopGiftTests.End in finally.
 */
using System.Collections.Generic;
using System.Linq;
using MelveLin;
using Mirror;
using PSS;
using UnityEngine;
using Wish;
using Xunit;
using static MelveLin.Tests.J19AutomationTests;
using Peer = MelveLin.Tests.J30CoopGiftTests.Peer;

namespace MelveLin.Tests;

// J19, J20 in co-op: Ann hosts, Bob's plug-in talks to hers over the automation wire.
public class J20AutomationCoopTests
{
    // Bob's plug-in says hello on the automation wire every second and answers the host's transfer locks as ready.
    static void Run(Peer bob, float seconds)
    {
        // Takes seconds * 60 steps and sends a hello every 60 steps; for example, Run(bob, 3)
        // sends hellos at steps 0, 60 and 120 over 180 steps.
        for (int i = 0; i < seconds * 60; i++)
        {
            if (i % 60 == 0)
                bob.Conn.SendAsPeer(new AutomationPacket { Kind = 1, Id = bob.Owner, Name = "0.0.152", Flag = true,
                    Source = new AutomationAnchor { Scene = ScenePortalManager.ActiveSceneIndex } });
            // Hello is called on every step, separately from the hello packet sent every 60 steps.
            bob.Hello();
            StandIn.Step();
        }
    }

    static (Peer, List<AutomationPacket>, CraftingTable, Chest) Coop()
    {
        Peer bob = J30CoopGiftTests.Coop();
        var got = new List<AutomationPacket>();
        bob.Conn.RegisterPeerHandler<AutomationPacket>(p =>
        {
            got.Add(p);
            // The reply echoes the lock's World and Id, so the host can match it to the transfer
            // it locked.
            if (p.Kind == 6) bob.Conn.SendAsPeer(new AutomationPacket { Kind = 7, World = p.World, Id = p.Id, Flag = true });
        });
        var (station, chest) = Stations();
        Run(bob, 3);
        return (bob, got, station, chest);
    }

    [Fact]
    public void WithHostOnlyLinksAGuestsLinkIsRefusedAndWithoutItAccepted()
    {
        var (bob, got, station, chest) = Coop();
        try
        {
            RuntimeHost.GetSettings(null).AutomationHostOnlyLinks = true;
            Run(bob, 2);
            // Bit 1 of the host's latest Kind 2 Slots shows the host-only setting after two
            // seconds of hellos.
            Assert.Equal(1, got.Last(p => p.Kind == 2).Slots & 1);
            // The bind packet takes World from the latest Kind 2 packet and anchors station to
            // chest, sending the chest's slot count.
            var bind = new AutomationPacket { Kind = 3, World = got.Last(p => p.Kind == 2).World, Id = "bob-link", Name = "Wood Chest",
                Source = AutomationNative.Anchor(station), Target = AutomationNative.Anchor(chest), Slots = chest.sellingInventory.Items.Count };
            bob.Conn.SendAsPeer(bind);
            Run(bob, 1);
            Assert.Equal("Host can only Link Automation.", got.Last(p => p.Kind == 13).Name);
            Assert.Empty(AutomationRuntime.Instance.GetLinks());

            RuntimeHost.GetSettings(null).AutomationHostOnlyLinks = false;
            Run(bob, 2);
            // The same bind packet is sent again once the setting is off; this time it is
            // accepted.
            bob.Conn.SendAsPeer(bind);
            Run(bob, 1);
            Assert.Equal("Linked to: Wood Chest", got.Last(p => p.Kind == 13).Name);
            Assert.Single(AutomationRuntime.Instance.GetLinks());
        }
        finally { J30CoopGiftTests.End(); }
    }

    [Fact]
    public void TheHostMovesAFinishedCraftIntoTheChestAndTheGuestGetsTheChestsNewContents()
    {
        var (bob, got, station, chest) = Coop();
        try
        {
            // Press, OverStation, OverChest, CraftPlank, Planks and LastNotice come from
            // J19AutomationTests through the using static.
            Press(KeyCode.L, OverStation);
            Press(KeyCode.L, OverChest);
            Assert.Equal("Automation: Linked to: Wood Chest", LastNotice());
            CraftPlank(station);
            Run(bob, 4);
            Assert.Equal(1, Planks(chest));
            Assert.Equal(0, station.ReadyBubbles);
            // Bob's game is sent the link and the chest's new contents.
            Assert.Single(AutomationData.Decode(got.Last(p => p.Kind == 2).Data, false).Links);
            // Picks the newest Kind 14 packet whose Source is the chest's anchor; its Data must
            // deserialize as ChestData holding exactly one item 1602.
            AutomationPacket meta = got.Last(p => p.Kind == 14 && p.Source.Equals(AutomationNative.Anchor(chest)));
            Assert.Equal(1, MemoryPack.MemoryPackSerializer.Deserialize<ChestData>(meta.Data).items.Values.Where(d => d.Item.ID() == 1602).Sum(d => d.Amount));
        }
        finally { J30CoopGiftTests.End(); }
    }
}
