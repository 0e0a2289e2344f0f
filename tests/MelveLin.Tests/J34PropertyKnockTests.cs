using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Mirror;
using UnityEngine;
using Wish;
using Xunit;

namespace MelveLin.Tests;

// J34: player properties. A guest at a locked door waits while the owner is asked.
public class J34PropertyKnockTests
{
    // Bob: a second player on a remote connection whose plug-in greets the host and keeps saying hello.
    sealed class Peer
    {
        internal NetworkConnectionToClient Conn;
        internal Player Player;
        internal NetworkGamePlayer Net;
        internal string Owner = Guid.NewGuid().ToString("N");
        internal readonly List<BedPacket> Got = new List<BedPacket>();
        float _next;

        internal void Hello()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1;
            GameSave save = GameSave.Instance;
            string[] advert = save.GetProgressStringWorld("MelveLin.Beds.Host.v1").Split('|');
            if (advert.Length != 2) return;
            save.SetProgressStringWorld("MelveLin.Beds.Hello.v1." + Net.netId, advert[1] + "|0.0.152|" + Net.netId + "|" + Owner + "|" + Owner);
            var profile = new MemoryStream();
            using (var w = new BinaryWriter(profile)) { w.Write((byte)1); w.Write(""); w.Write(false); }
            Conn.SendAsPeer(new BedPacket { Kind = 1, Id = Owner, Name = "0.0.152", Flag = true, Slots = int.MaxValue, Data = profile.ToArray(),
                Extra = Encoding.ASCII.GetBytes(Owner), Source = new AutomationAnchor { Scene = ScenePortalManager.ActiveSceneIndex } });
        }
    }

    static Peer _bob;
    static void Run(float seconds) { for (int i = 0; i < seconds * 60; i++) { _bob?.Hello(); StandIn.Step(); } }
    static void Press(KeyCode key) { StandIn.SetKey(key, true); StandIn.Step(); StandIn.SetKey(key, false); StandIn.Step(); }

    // Ann hosts; Bob joins, further off.
    static Peer Coop()
    {
        PluginStartTests.Start();
        Player ann = Player.Instance;
        RuntimeHost.GetSettings(null).StartupMenuHandled = true;
        new GameObject("Interactions").AddComponent<PlayerInteractions>().transform.SetParent(ann.transform, false);
        new GameObject("Dialogue").AddComponent<DialogueController>();
        GameManager.Multiplayer = true;
        NetworkServer.StartHost();
        new GameObject("Lobby").AddComponent<NetworkLobbyManager>();
        NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, ann.gameObject);
        NetworkGamePlayer annNet = ann.gameObject.AddComponent<NetworkGamePlayer>();
        annNet.playerName = "Ann"; annNet.scene = ScenePortalManager.ActiveSceneIndex;
        var bob = new Peer { Conn = NetworkServer.AddRemoteConnection() };
        var body = new GameObject("Bob");
        bob.Player = body.AddComponent<Player>(); bob.Player.IsOwner = false;
        body.transform.position = ann.transform.position + new Vector3(10, 0, 0);
        NetworkServer.AddPlayerForConnection(bob.Conn, body);
        bob.Net = body.AddComponent<NetworkGamePlayer>(); bob.Net.playerName = "Bob"; bob.Net.scene = ScenePortalManager.ActiveSceneIndex;
        bob.Conn.RegisterPeerHandler<BedPacket>(p => bob.Got.Add(p));
        _bob = bob;
        Run(4);
        return bob;
    }

    [Fact]
    public void BobAtAnnsLockedDoorWaitsForHerAndEntersOnceSheAllows()
    {
        Peer bob = Coop();
        try
        {
            BedRuntime runtime = BedRuntime.Instance;
            // The host turns privacy on in the Properties tab and claims the house she stands at.
            runtime.SetPropertyMode(true);
            Run(1);
            var prefab = new GameObject("House").AddComponent<PlayerHouse>();
            prefab.id = 7100;
            new GameObject("Door").AddComponent<ScenePortalSpot>().transform.SetParent(prefab.transform, false);
            Vector3 at = Player.Instance.transform.position;
            var house = GameManager.Instance.SetDecorationSubTile(new Vector3Int((int)(at.x * 6), (int)(at.y * 6 / 1.41421354f), 0), prefab, 0, out _);
            UnityEngine.Object.DestroyImmediate(prefab.gameObject);
            ScenePortalSpot door = house.GetComponentInChildren<ScenePortalSpot>();
            Player.Instance.Interactions.AddInteractable(door);
            Press(KeyCode.F); Run(0.5f);
            Press(KeyCode.F); Run(2);
            Player.Instance.Interactions.RemoveInteractable(door);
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
        finally { _bob = null; NetworkServer.StopHost(); GameManager.Multiplayer = false; }
    }
}
