/*
 * Tests the partner system end to end using the host's settings screen and a scripted peer. CoOp
 * hosts a Mirror server, adds a remote player named Robin, and keeps sending that peer's greeting,
 * whose Data holds a partnership profile; every packet the host sends back is collected in the
 * static Received list. SettingsScreen builds a bare settings canvas with three tabs, and
 * OpenPartners opens the Partners tab the plug-in adds to it. The tests send and accept a partner
 * request, check the role text and the double-bed Sleep Options, run the two-sided confirmation of
 * a goodnight preview, and check that a role is required and that ending a partnership takes two
 * clicks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelveLin;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Wish;
using Xunit;
using Button = UnityEngine.UI.Button;

namespace MelveLin.Tests;

// J29: partners and bedtime scenes.
public class J29PartnerTests : System.IDisposable
{
    /// <summary>
    /// A 32-character hex owner id, sent as the Id of every greeting from Robin's side.
    /// </summary>
    const string PeerOwner = "0123456789abcdef0123456789abcdef";

    public void Dispose() { NetworkServer.StopHost(); GameManager.Multiplayer = false; }

    /// <summary>
    /// This list is static, and CoOp clears it at the start, so each test sees only the packets
    /// sent during that test.
    /// </summary>
    static readonly List<BedPacket> Received = new List<BedPacket>();

    // The peer's plug-in greets with its partnership profile: format 2, no consent, no pair, no endings.
    static void Hello(NetworkConnectionToClient peer)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8);
        // The profile holds a format byte of 2, an empty string, a false flag and an empty endings
        // list written with a limit of 128.
        writer.Write((byte)2); writer.Write(""); writer.Write(false);
        LifeEnding.WriteList(writer, new List<LifeEnding>(), 128);
        // The writer is never disposed, so Flush is called to push its bytes into the stream
        // before ToArray reads them.
        writer.Flush();
        peer.SendAsPeer(new BedPacket { Kind = 1, Name = "0.0.152", Id = PeerOwner, Flag = true, Slots = -1, Data = stream.ToArray(),
            Source = new AutomationAnchor { Scene = ScenePortalManager.ActiveSceneIndex } });
    }

    static (Player host, Player other, NetworkConnectionToClient peer) CoOp()
    {
        PluginStartTests.Start();
        Received.Clear();
        Player host = Player.Instance;
        GameManager.Multiplayer = true;
        NetworkServer.StartHost();
        var own = host.gameObject.AddComponent<NetworkGamePlayer>();
        // The names Sam and Robin appear later in the partner dropdown, the status line and the
        // dialogue text.
        own.playerName = "Sam";
        own.scene = ScenePortalManager.ActiveSceneIndex;
        NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, host.gameObject);
        var body = new GameObject("Peer");
        Player other = body.AddComponent<Player>();
        other.IsOwner = false;
        var link = body.AddComponent<NetworkGamePlayer>();
        link.playerName = "Robin";
        link.scene = ScenePortalManager.ActiveSceneIndex;
        NetworkConnectionToClient peer = NetworkServer.AddRemoteConnection();
        // Registered before the player is added, so no host packet sent during the join is missed.
        peer.RegisterPeerHandler<BedPacket>(p => Received.Add(p));
        NetworkServer.AddPlayerForConnection(peer, body);
        // 300 frames with a greeting on every 60th step give the host five greetings from Robin to
        // pair the connection with.
        for (int i = 0; i < 300; i++) { if (i % 60 == 0) Hello(peer); StandIn.Step(); }
        return (host, other, peer);
    }

    static GameObject Row(string name, Transform parent, float y)
    {
        // Each row is 400x24 and centred at x 200, with y negated so that larger values sit
        // further down. It holds a DescriptionTMP label and a SeparatorImage line, as the game's
        // settings rows do.
        var row = new GameObject(name, typeof(RectTransform));
        row.transform.SetParent(parent, false);
        ((RectTransform)row.transform).anchoredPosition = new Vector2(200, -y);
        ((RectTransform)row.transform).sizeDelta = new Vector2(400, 24);
        var label = new GameObject("DescriptionTMP", typeof(RectTransform));
        label.transform.SetParent(row.transform, false);
        label.AddComponent<TextMeshProUGUI>();
        var line = new GameObject("SeparatorImage", typeof(RectTransform));
        line.transform.SetParent(row.transform, false);
        line.AddComponent<Image>();
        return row;
    }

    static T Control<T>(GameObject row) where T : Component
    {
        // The child is named after the component type and placed under the row, so tests can find
        // controls by that name.
        var o = new GameObject(typeof(T).Name, typeof(RectTransform));
        o.transform.SetParent(row.transform, false);
        return o.AddComponent<T>();
    }

    // The game's settings screen: General, Audio and Video tabs; General holds the language, keybinds and bosses rows.
    internal static SettingsUI SettingsScreen()
    {
        var canvas = new GameObject("Settings", typeof(RectTransform)).AddComponent<Canvas>();
        var ui = canvas.gameObject.AddComponent<SettingsUI>();
        var tabs = new GameObject("Tabs", typeof(RectTransform));
        tabs.transform.SetParent(canvas.transform, false);
        var panels = new List<Transform>();
        var buttons = new List<Image>();
        // Each pass adds one panel and one tab button. The tab x positions are -50 + 50 × count,
        // so the three tabs sit at -50, 0 and 50.
        foreach (string name in new[] { "GeneralPanel", "AudioPanel", "VideoPanel" })
        {
            var panel = new GameObject(name, typeof(RectTransform));
            panel.transform.SetParent(canvas.transform, false);
            panels.Add(panel.transform);
            var tab = new GameObject(name + "Button", typeof(RectTransform));
            tab.transform.SetParent(tabs.transform, false);
            ((RectTransform)tab.transform).sizeDelta = new Vector2(40, 20);
            ((RectTransform)tab.transform).anchoredPosition = new Vector2(-50 + 50 * buttons.Count, 0);
            buttons.Add(tab.AddComponent<Image>());
            tab.AddComponent<Button>();
            Control<TextMeshProUGUI>(tab);
        }
        // The General panel gets the language dropdown at y 10, the keybinds button at y 40 and
        // the bosses toggle at y 70.
        var language = Control<TMP_Dropdown>(Row("Setting_Language", panels[0], 10));
        language.captionText = Control<TextMeshProUGUI>(language.gameObject);
        var keybinds = Control<Button>(Row("Setting_Keybinds", panels[0], 40));
        keybinds.targetGraphic = keybinds.gameObject.AddComponent<Image>();
        Control<TextMeshProUGUI>(keybinds.gameObject);
        Control<Toggle>(Row("Setting_Bosses", panels[0], 70));
        // OpenPartners searches these two arrays for a PartnersButton and a Partners panel after
        // one frame, so the arrays are expected to have grown by then.
        ui.panels = panels.ToArray();
        ui.buttons = buttons.ToArray();
        return ui;
    }

    /// <summary>
    /// Sends a left-button click straight to the button, without an event-system raycast.
    /// </summary>
    internal static void Click(Button button) => button.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });

    // The game's settings screen, opened on its Partners tab.
    static Transform OpenPartners()
    {
        SettingsUI ui = SettingsScreen();
        StandIn.Step();
        // The step after building the screen lets the Partners tab appear. Clicking it, followed
        // by another step, shows its panel.
        Click(ui.buttons.First(b => b.name == "PartnersButton").GetComponent<Button>());
        StandIn.Step();
        return ui.panels.First(p => p.name == "Partners");
    }

    [Fact]
    public void PartnersTabRequestsAPartnerWhoAcceptsAndADoubleBedThenOffersPartnerSleepAndCuddle()
    {
        var (host, other, peer) = CoOp();
        Transform partners = OpenPartners();
        Assert.True(partners.gameObject.activeSelf);
        TMP_Dropdown[] rows = partners.GetComponentsInChildren<TMP_Dropdown>(true);
        // Option 0 of the first dropdown is left unused, so Robin is option 1.
        Assert.Equal("Robin", rows[0].options[1].text);
        rows[0].value = 1;
        // The second dropdown chooses the host's own role: value 1 gives "You: Wife" in the status
        // line, and value 2 gives Husband in the last test.
        rows[1].value = 1;
        Button send = partners.Find("Partners_Request").GetComponentInChildren<Button>(true);
        Click(send);
        // The request goes out to the peer as a Kind 42 packet. Its World and Id are echoed in the
        // acceptance.
        BedPacket offer = Received.Last(p => p.Kind == 42);

        // The partner's plug-in accepts.
        peer.SendAsPeer(new BedPacket { Kind = 43, World = offer.World, Id = offer.Id, Flag = true });
        for (int i = 0; i < 20; i++) StandIn.Step();
        TMP_Text status = partners.GetComponentsInChildren<TMP_Text>(true).First(t => t.text.StartsWith("Partner:"));
        Assert.Equal("Partner: Robin (Online)\nYou: Wife  |  Partner: Husband", status.text);

        // At a double bed with the partner beside it, Sleep Options offers sleeping and cuddling with the partner.
        UnityEngine.Object.FindObjectOfType<SettingsUI>().gameObject.SetActive(false);
        // A 20x12 bed counts as a double bed. No id is set here, and the partner stands five units
        // to the right.
        var bed = new GameObject("Bed").AddComponent<Bed>();
        bed.size = new Vector2Int(20, 12);
        bed.IsPrePlaced = true;
        bed.transform.position = new Vector3(4, 4, 0);
        host.transform.position = new Vector3(3, 4, 0);
        other.transform.position = new Vector3(9, 4, 0);
        DayCycle.Instance.Time = new System.DateTime(1, 1, 1, 21, 0, 0);
        // The partner's player menu leaves the host's interactions once out of reach (checked every 0.2 s).
        for (int i = 0; i < 20; i++) StandIn.Step();
        // The bed is added only after the twenty frames, once the partner's menu has left the
        // host's interactions, so F reaches the bed.
        host.Interactions.AddInteractable(bed);
        StandIn.SetKey(KeyCode.F, true); StandIn.Step(); StandIn.SetKey(KeyCode.F, false); StandIn.Step();
        // Only enabled responses are compared, so any disabled choices do not change the expected
        // list.
        var labels = DialogueController.Instance.CurrentNode.responses.Values.Where(r => r.enabled).Select(r => r.responseText()).ToArray();
        Assert.Equal(new[] { "Sleep", "Sleep with partner", "Cuddle with partner", "Cancel" }, labels);
    }

    [Fact]
    public void GoodnightPreviewAsksBothPlayersToConfirmAndDoesNotSkipTheDay()
    {
        var (host, other, peer) = CoOp();
        RuntimeHost.GetSettings(null).GoodnightPreviewEnabled = true;
        var bed = new GameObject("Bed").AddComponent<Bed>();
        bed.size = new Vector2Int(20, 12);
        bed.IsPrePlaced = true;
        bed.transform.position = new Vector3(4, 4, 0);
        host.transform.position = new Vector3(3, 4, 0);
        other.transform.position = new Vector3(6, 4, 0);
        // Ninety frames with greetings at steps 0 and 60 let the newly enabled preview setting
        // take effect for the peer.
        for (int i = 0; i < 90; i++) { if (i % 60 == 0) Hello(peer); StandIn.Step(); }
        int day = DayCycle.Day;

        // The other player's plug-in asks for a kiss preview at this bed, with itself as wife.
        string session = Received.Last(p => p.Kind == 2).World;
        uint hostId = host.GetComponent<NetworkIdentity>().netId, otherId = other.GetComponent<NetworkIdentity>().netId;
        // The scene is read from the bed for the active scene and then given mode 0, with the
        // other player as Wife and the host as Husband.
        GoodnightScene scene = GoodnightNative.Read(bed).Scene(ScenePortalManager.ActiveSceneIndex);
        scene.Mode = 0; scene.Wife = otherId; scene.Husband = hostId;
        string id = System.Guid.NewGuid().ToString("N");
        // A Kind 10 request under a fresh 32-character id. Name carries the host's net id as text
        // and Slots is 1.
        peer.SendAsPeer(new BedPacket { Kind = 10, World = session, Id = id, Name = hostId.ToString(), Slots = 1, Source = scene.Bed, Data = scene.Encode() });
        for (int i = 0; i < 30; i++) StandIn.Step();
        Assert.StartsWith("Robin requests a kiss preview with you.\nNo day skip.", DialogueController.Instance.CurrentText);

        // Both confirm: the host accepts in the dialogue, the other player's plug-in answers; the preview then begins for both.
        StandIn.SetKey(KeyCode.Return, true); StandIn.Step(); StandIn.SetKey(KeyCode.Return, false);
        for (int i = 0; i < 5; i++) StandIn.Step();
        // The host's acceptance alone sends no Kind 13; the preview waits for the peer's
        // confirmation.
        Assert.DoesNotContain(Received, p => p.Kind == 13);
        // The peer's Kind 12 with Flag true under the same id completes the pair of confirmations,
        // and Kind 13 for that id follows at once.
        peer.SendAsPeer(new BedPacket { Kind = 12, World = session, Id = id, Flag = true });
        Assert.Contains(Received, p => p.Kind == 13 && p.Id == id);
        // After 120 frames of the preview the day count is unchanged and the host is not asleep.
        for (int i = 0; i < 120; i++) StandIn.Step();
        Assert.Equal(day, DayCycle.Day);
        Assert.False(host.Sleeping);
    }

    [Fact]
    public void RequestNeedsARoleAndEndingAPartnershipTakesAConfirmingSecondClick()
    {
        var (host, other, peer) = CoOp();
        Transform partners = OpenPartners();
        TMP_Dropdown[] rows = partners.GetComponentsInChildren<TMP_Dropdown>(true);
        Button send = partners.Find("Partners_Request").GetComponentInChildren<Button>(true);
        rows[0].value = 1;
        // With a partner chosen but no role, the send button becomes non-interactive and no
        // request goes out.
        Click(send);
        Assert.False(send.interactable);
        Assert.DoesNotContain(Received, p => p.Kind == 42);

        // Role value 2 makes the host Husband once the offer is accepted.
        rows[1].value = 2;
        Click(send);
        BedPacket offer = Received.Last(p => p.Kind == 42);
        peer.SendAsPeer(new BedPacket { Kind = 43, World = offer.World, Id = offer.Id, Flag = true });
        for (int i = 0; i < 20; i++) StandIn.Step();
        Assert.Equal("Husband", BedRuntime.Instance.GetLifeUi().OwnRole);
        Button end = partners.GetComponentsInChildren<Button>(true).First(b => b.GetComponentInChildren<TMP_Text>(true)?.text == "End partnership");
        // The first click only replaces the panel's first text with a confirmation question; the
        // second click ends the pairing.
        Click(end);
        Assert.StartsWith("End partnership with Robin?", partners.GetComponentsInChildren<TMP_Text>(true)[0].text);
        Click(end);
        Assert.False(BedRuntime.Instance.GetLifeUi().Paired);
    }
}
