using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Mirror;
using UnityEngine;
using Wish;
using Xunit;
using static MelveLin.Tests.Play;

namespace MelveLin.Tests;

// J34: player properties. A guest at a locked door waits while the owner is asked.
public class J34PropertyKnockTests
{
    static void Run(float seconds) => J30CoopGiftTests.Run(seconds);

    // Ann places a house where she stands; with privacy on, placing it makes it hers.
    internal static (PlayerHouse, ScenePortalSpot) ClaimHouse()
    {
        var prefab = new GameObject("House").AddComponent<PlayerHouse>();
        prefab.id = 7100;
        new GameObject("Door").AddComponent<ScenePortalSpot>().transform.SetParent(prefab.transform, false);
        Vector3 at = Player.Instance.transform.position;
        var house = (PlayerHouse)GameManager.Instance.SetDecorationSubTile(new Vector3Int((int)(at.x * 6), (int)(at.y * 6 / 1.41421354f), 0), prefab, 0, out _);
        UnityEngine.Object.DestroyImmediate(prefab.gameObject);
        Run(2);
        return (house, house.GetComponentInChildren<ScenePortalSpot>());
    }

    // At the door of a house nobody owns: F, then F on the confirming choice.
    internal static void ClaimAtDoor(ScenePortalSpot door)
    {
        Player.Instance.Interactions.AddInteractable(door);
        Press(KeyCode.F); Run(0.5f);
        Press(KeyCode.F); Run(2);
        Player.Instance.Interactions.RemoveInteractable(door);
    }

    [Fact]
    public void BobAtAnnsLockedDoorWaitsForHerAndEntersOnceSheAllows()
    {
        J30CoopGiftTests.Peer bob = J30CoopGiftTests.Coop(int.MaxValue, 10);
        try
        {
            BedRuntime runtime = BedRuntime.Instance;
            // The host turns privacy on in the Properties tab and places a house where she stands: it is hers.
            runtime.SetPropertyMode(true);
            Run(1);
            var (house, door) = ClaimHouse();
            Assert.Equal("You now own Ann's House.", runtime.GetPropertyUi().Status);
            string session = bob.Got.Last(p => p.Kind == 50).World;
            AutomationAnchor source = AutomationNative.Anchor(house);

            // Bob comes to the locked door, knocks and is asked to wait; Ann is asked.
            bob.Player.transform.position = door.transform.position + new Vector3(1, 0, 0);
            // Walking straight in is refused.
            bob.Conn.SendAsPeer(new BedPacket { Kind = 55, World = session, Id = Guid.NewGuid().ToString("N"), Source = source });
            Run(1);
            Assert.Equal("This door is locked. Knock to request entry.", bob.Got.Last(p => p.Kind == 58).Name);
            string knock = Guid.NewGuid().ToString("N");
            bob.Conn.SendAsPeer(new BedPacket { Kind = 52, World = session, Id = knock, Source = source });
            Run(2);
            Assert.Equal("Knocked at Ann's House. Waiting for the owner.", bob.Got.Last(p => p.Kind == 58).Name);
            Assert.DoesNotContain(bob.Got, p => p.Kind == 56);
            Assert.Equal("Bob is knocking at Ann's House. Allow entry?", DialogueController.Instance.CurrentText);

            // Ann allows once; Bob's entry request then goes through.
            Press(KeyCode.F); Press(KeyCode.F); Run(1);
            Assert.Equal("Entry allowed once.", bob.Got.Last(p => p.Kind == 56).Name);
            bob.Conn.SendAsPeer(new BedPacket { Kind = 55, World = session, Id = knock, Source = source });
            Run(2);
            Assert.Equal(2, bob.Got.Last(p => p.Kind == 56).Slots);
        }
        finally { J30CoopGiftTests.End(); }
    }
}
