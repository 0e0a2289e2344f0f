using System;
using System.Collections.Generic;
using System.Reflection;
using Mirror;
using UnityEngine;
using Wish;
using Xunit;
using static MelveLin.Tests.Play;

namespace MelveLin.Tests;

// J2: the co-op version banner.
public class J02VersionBannerTests
{
    static object Private(object owner, string name)
    {
        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
        FieldInfo field = owner.GetType().GetField(name, flags);
        return field != null ? field.GetValue(owner) : owner.GetType().GetProperty(name, flags).GetValue(owner);
    }

    [Fact]
    public void TheCardListsADifferentPeerVersionAndGotItHidesIt()
    {
        PluginStartTests.Start();
        try
        {
            // The host (this game) and Bob, who joined over a remote connection.
            GameManager.Multiplayer = true;
            NetworkServer.StartHost();
            new GameObject("Lobby").AddComponent<NetworkLobbyManager>();
            NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, Player.Instance.gameObject);
            Player.Instance.gameObject.AddComponent<NetworkGamePlayer>().playerName = "Ann";
            var bob = new GameObject("Bob");
            bob.AddComponent<Player>().IsOwner = false;
            NetworkServer.AddPlayerForConnection(NetworkServer.AddRemoteConnection(), bob);
            NetworkGamePlayer bobPlayer = bob.AddComponent<NetworkGamePlayer>();
            bobPlayer.playerName = "Bob";
            Run(2);

            // Bob's plug-in greets through the world progress, as the bed handshake does.
            GameSave save = GameSave.Instance;
            string nonce = save.GetProgressStringWorld(ModVersionStatus.AdvertKey).Split('|')[1];
            void Greet(string version) => save.SetProgressStringWorld(ModVersionStatus.GreetingKey + "." + bobPlayer.netId,
                nonce + "|" + version + "|" + bobPlayer.netId + "|" + Guid.NewGuid().ToString("N") + "|" + Guid.NewGuid().ToString("N"));
            var banner = UnityEngine.Object.FindObjectOfType<ModVersionBanner>();
            var status = (ModVersionStatus)Private(banner, "_status");

            Greet("0.0.152");
            Run(4);
            Assert.False((bool)Private(banner, "Visible"));

            Greet("0.0.150");
            Run(2);
            Assert.True((bool)Private(banner, "Visible"));
            Assert.Equal("Different mod versions", status.Title);
            Assert.Equal("Bob: v0.0.150\nYour version: v0.0.152", status.Details);

            Rect close = ModVersionCard.DismissRect(Screen.width);
            StandIn.MousePosition = new Vector3(close.center.x, Screen.height - close.center.y, 0);
            StandIn.SetMouseButton(0, true); StandIn.Step();
            StandIn.SetMouseButton(0, false); StandIn.Step();
            Assert.False((bool)Private(banner, "Visible"));
        }
        finally { NetworkServer.StopHost(); GameManager.Multiplayer = false; }
    }

    [Fact]
    public void StatusWaitsThreeSecondsMarksTheHostAndUnverifiedPeersAndIgnoresStaleGreetings()
    {
        var status = new ModVersionStatus();
        var peers = new List<VersionPeer> { new VersionPeer { Id = 7, Name = "Me" } };
        // As a client: the host (id 5, not in the lobby list) advertises another version; nothing shows in the first 3 seconds.
        status.Update("0.0.152", "0.0.149", 5, 7, peers, 0);
        Assert.Null(status.Title);
        status.Update("0.0.152", "0.0.149", 5, 7, peers, 3);
        Assert.Equal("Host: v0.0.149\nYour version: v0.0.152", status.Details);
        // Listed, the host goes by its name, with its advertised version over its greeting.
        peers.Add(new VersionPeer { Id = 5, Name = "Cy", Version = "0.0.152" });
        status.Update("0.0.152", "0.0.149", 5, 7, peers, 4);
        Assert.Equal("Cy: v0.0.149\nYour version: v0.0.152", status.Details);

        // A peer without a readable greeting is unverified once it has been there 10 seconds.
        peers.Add(new VersionPeer { Id = 9, Name = "Di" });
        status.Update("0.0.152", "0.0.152", 5, 7, peers, 12);
        Assert.Null(status.Title);
        status.Update("0.0.152", "0.0.152", 5, 7, peers, 22);
        Assert.Equal("Version unverified", status.Title);
        Assert.Equal("Version unverified: Di\nYour version: v0.0.152", status.Details);

        // A greeting from another session, or for another player, is not read as a version.
        string nonce = Guid.NewGuid().ToString("N"), token = Guid.NewGuid().ToString("N");
        Assert.Equal("0.0.150", ModVersionStatus.PeerVersion(nonce + "|0.0.150|9|" + token + "|" + token, nonce, 9));
        Assert.Null(ModVersionStatus.PeerVersion(token + "|0.0.150|9|" + token + "|" + token, nonce, 9));
        Assert.Null(ModVersionStatus.PeerVersion(nonce + "|0.0.150|8|" + token + "|" + token, nonce, 9));
        Assert.False(ModVersionStatus.Host("v1|" + nonce, out _, out _));
    }
}
