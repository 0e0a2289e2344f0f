/*
 * Runs property ownership and NPC spouse housing for a multiplayer session. Clients send requests
 * through RequestProperty to the host over _wire. On the host, ServerHousing and PropertyRead
 * check each request, change _properties or _housing, save to the world save and publish
 * one-record state packets. Clients merge those packets into _propertyView and _housingView.
 * Harmony hooks route door labels, door use, door triggers and decoration placement into this
 * flow, and TickHousingSafe uses unscaled-time deadlines to throttle profile sends and visual
 * refreshes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Wish;

namespace MelveLin
{
    public sealed partial class BedRuntime : MonoBehaviour
    {
        /// <summary>
        /// Host handler for housing packets. It returns false only when the kind falls outside the
        /// housing range, so the caller can try other handlers. Every in-range kind is consumed
        /// with true, even when it is ignored, and any exception becomes a notice to the sender
        /// instead of propagating.
        /// </summary>
        private bool ServerHousing(int actor, BedPacket packet)
        {
            // Treats the housing kinds as one contiguous numeric range from HousingProfile to
            // HousingChoose.
            if (packet.Kind < HousingProfile || packet.Kind > HousingChoose) return false;
            // HousingState goes from host to client, so a copy arriving here is dropped.
            if (packet.Kind == HousingState) return true;
            try
            {
                if (!PropertyHousingActive || !_wire.AllReady) return true;
                var owner = _wire.PeerOwner(actor);
                // Requests from a peer whose owner id fails the LifePair.GuidId check are silently
                // dropped.
                if (!LifePair.GuidId(owner)) return true;
                if (packet.Kind == HousingProfile)
                {
                    if (!PropertyHousingBook.SpouseName(packet.Name)) return true;
                    // A new housing entry is only created for a player who already has one or owns
                    // at least one home.
                    if (_housing.For(owner) == null && !_properties.Homes.Exists(h => h.Owns(owner))) return true;
                    var entry = _housing.Get(owner);
                    // TickHousingSafe resends the profile every 2 seconds, so an unchanged name
                    // must return here to avoid a save and publish on each resend.
                    if (entry.Spouse == packet.Name) return true;
                    entry.Spouse = packet.Name;
                    SaveHousing();
                    PublishHousing(_housing.For(owner));
                    return true;
                }
                // An empty id clears the spouse home instead of selecting one.
                var home = string.IsNullOrEmpty(packet.Id) ? null : _properties.Find(packet.Id);
                // A non-empty id must name a house (Kind 1) that the sender owns and that is tier
                // 3; the thrown message reaches the player through the catch below.
                if (!string.IsNullOrEmpty(packet.Id) && (home == null || !home.Owns(owner) || home.Kind != 1 || PropertyNative.Tier(home) != 3))
                    throw new InvalidOperationException("Select one of your claimed Tier 3 houses for your NPC spouse.");
                var profile = _housing.Get(owner);
                var id = home == null ? "" : home.Id;
                if (profile.Home == id) return true;
                profile.Home = id;
                SaveHousing();
                PublishHousing(_housing.For(owner));
                // Only a home change is confirmed to the player; profile updates are applied
                // quietly.
                PropertyTell(actor, home == null ? "NPC spouse home cleared." : "NPC spouse home: " + home.Label + ".");
                return true;
            }
            catch (Exception ex) { PropertyTell(actor, "NPC housing: " + ex.Message); return true; }
        }

        /// <summary>
        /// Client handler for housing packets. Only HousingState changes anything; the other
        /// in-range kinds are consumed with no effect.
        /// </summary>
        private bool ClientHousing(BedPacket packet)
        {
            if (packet.Kind < HousingProfile || packet.Kind > HousingChoose) return false;
            if (packet.Kind == HousingState)
            {
                try
                {
                    var book = PropertyHousingBook.Decode(packet.Data);
                    // Snapshots that do not hold exactly one entry are ignored.
                    if (book.Entries.Count != 1) return true;
                    var entry = book.Entries[0];
                    // Replaces by owner so the view keeps at most one entry per owner.
                    _housingView.Entries.RemoveAll(e => e.Owner == entry.Owner);
                    _housingView.Entries.Add(entry);
                    InvalidateHousing();
                }
                catch (Exception ex) { _housingError = "NPC housing unavailable: " + ex.Message; Debug.LogWarning("NPC housing snapshot: " + ex); }
            }
            return true;
        }

        /// <summary>
        /// Returns false when housing is inactive or the scene has no house number. Otherwise it
        /// returns true, and an empty spouse means a property house with no assigned resident. The
        /// answer is cached per scene for 0.5 s of unscaled time, so a second call for the same
        /// scene 0.3 s later returns the cached spouse without searching.
        /// </summary>
        internal bool TryPropertyResident(string scene, out string spouse)
        {
            spouse = "";
            int number = PropertyHousingBook.HouseNumber(scene);
            if (!PropertyHousingActive || number < 0) return false;
            if (_housingLookupScene == scene && Time.unscaledTime < _housingLookupUntil)
            {
                spouse = _housingLookupSpouse;
                return true;
            }
            var home = _propertyView.Homes.Find(h => h.Kind == 1 && h.Number == number);
            // Only owned tier 3 houses can host a spouse, and only when the owner's housing entry
            // points at this exact home id.
            if (home != null && home.Owner != "" && PropertyNative.Tier(home) == 3)
            {
                var entry = _housingView.For(home.Owner);
                if (entry != null && entry.Home == home.Id) spouse = entry.Spouse;
            }
            _housingLookupScene = scene;
            _housingLookupSpouse = spouse;
            _housingLookupUntil = Time.unscaledTime + 0.5f;
            return true;
        }

        /// <summary>
        /// Client request to set or clear (empty id) the spouse home; nothing is sent while the
        /// wire is not ready.
        /// </summary>
        internal void ChooseNpcSpouseHome(string id)
        {
            if (_wire != null && _wire.Ready) RequestProperty(new BedPacket { Kind = HousingChoose, World = _session, Id = id });
        }

        /// <summary>
        /// Maps an NPC spouse name to a Tier3House scene name, or returns "" when none applies. A
        /// matching home in the active scene wins; otherwise the lowest house number does. With
        /// homes 4 and 2 both listing the NPC, the result is Tier3House4 while the player is in
        /// that scene and Tier3House2 elsewhere.
        /// </summary>
        internal string PropertyHomeForNpc(string name)
        {
            if (!PropertyHousingActive || string.IsNullOrEmpty(name)) return "";
            PropertyRecord fallback = null;
            foreach (var entry in _housingView.Entries)
            {
                if (entry.Spouse != name) continue;
                var home = _propertyView.Find(entry.Home);
                // Rechecks ownership, kind and tier against the current property view, because an
                // entry can outlive the home it names.
                if (home == null || !home.Owns(entry.Owner) || home.Kind != 1 || PropertyNative.Tier(home) != 3) continue;
                string scene = "Tier3House" + home.Number;
                if (scene == ScenePortalManager.ActiveSceneName) return scene;
                if (fallback == null || home.Number < fallback.Number) fallback = home;
            }
            return fallback == null ? "" : "Tier3House" + fallback.Number;
        }

        private void TickHousingSafe()
        {
            try
            {
                if (PropertyHousingActive && _wire.Ready)
                {
                    // The key combines session, owner and local spouse name. Any change sends the
                    // profile at once; otherwise it is resent every 2 seconds.
                    string profile = (_session ?? "") + "|" + _wire.Owner + "|" + PropertyHousingNative.LocalSpouse();
                    if (profile != _housingLastProfile || Time.unscaledTime >= _housingNextProfile)
                    {
                        _housingLastProfile = profile;
                        _housingNextProfile = Time.unscaledTime + 2f;
                        RequestProperty(new BedPacket { Kind = HousingProfile, World = _session, Name = PropertyHousingNative.LocalSpouse() });
                    }
                }
                // Visual state is checked at most every 0.5 s.
                if (Time.unscaledTime >= _housingNextVisual)
                {
                    _housingNextVisual = Time.unscaledTime + 0.5f;
                    string spouse;
                    bool controlled = TryPropertyResident(ScenePortalManager.ActiveSceneName, out spouse);
                    string visual = ScenePortalManager.ActiveSceneName + "|" + controlled + "|" + spouse;
                    if (visual != _housingVisualKey)
                    {
                        // Rooms are refreshed only if the current or previous scene was
                        // controlled, so moving between two uncontrolled scenes leaves rooms
                        // untouched.
                        bool changed = controlled || _housingVisualControlled;
                        _housingVisualKey = visual;
                        _housingVisualControlled = controlled;
                        if (changed) PropertyHousingNative.RefreshRooms();
                    }
                    // Schedules refresh on every 0.5 s tick, whether or not the key changed.
                    PropertyHousingNative.RefreshSchedules();
                }
            }
            catch (Exception ex) { Debug.LogWarning("NPC housing update: " + ex.Message); _housingNextProfile = _housingNextVisual = Time.unscaledTime + 3f; }
        }
        /// <summary>
        /// Current game date as ticks, or 0 when no DayCycle exists; used as the day for entry
        /// permission checks and pass expiry.
        /// </summary>
        static long PropertyDay { get { var c = SingletonBehaviour<DayCycle>.Instance; return c == null ? 0 : c.Time.Date.Ticks; } }
        /// <summary>
        /// Installs a postfix on the InteractionPoint getter to rewrite the door label and prefixes
        /// on InteractWithPortal and OnTriggerEnter2D to intercept door use. A postfix on
        /// Decoration.OnPlaced auto-claims placed properties. A Harmony prefix returning false
        /// skips the game's original method.
        /// </summary>
        void InstallPropertyHooks()
        {
            var p = typeof(ScenePortalSpot).GetProperty("InteractionPoint");
            Hooks.Patch(p.GetGetMethod(), null, new HarmonyMethod(typeof(BedRuntime), "PropertyDoorLabel"));
            Hooks.Patch(typeof(ScenePortalSpot).GetMethod("InteractWithPortal"), new HarmonyMethod(typeof(BedRuntime), "PropertyDoorUse"));
            var trigger = typeof(ScenePortalSpot).GetMethod("OnTriggerEnter2D", BindingFlags.Instance | BindingFlags.NonPublic);
            Hooks.Patch(trigger, new HarmonyMethod(typeof(BedRuntime), "PropertyDoorTrigger"));
            Hooks.Patch(typeof(Decoration).GetMethod("OnPlaced", Type.EmptyTypes), null, new HarmonyMethod(typeof(BedRuntime), "PropertyPlaced"));
        }
        /// <summary>
        /// Drops any pending door prompt and request, disposing the prompt first, so a new door
        /// interaction can start.
        /// </summary>
        void CancelPropertyDoor()
        {
            if (_propertyPrompt != null) _propertyPrompt.Dispose();
            _propertyPrompt = null;
            _propertyOffer = null;
            _propertyRequest = null;
            _propertyDoor = null;
            _propertyEnterReady = _propertyApprovalReady = false;
            _propertyBypass = null;
        }
        /// <summary>
        /// Clears host-side and client-side property and housing state, caches and read
        /// bookkeeping, and also forgets native spouse schedules.
        /// </summary>
        void ResetProperties()
        {
            CancelPropertyDoor();
            _properties = new PropertyBook();
            _propertyView = new PropertyBook();
            _knocks.Clear();
            _permits.Clear();
            _knockCooldown.Clear();
            _propertyReads.Clear();
            _propertyEntries.Clear();
            _propertySnapshots.Clear();
            _propertyError = _propertyStatus = null;
            _housing = new PropertyHousingBook();
            _housingView = new PropertyHousingBook();
            _housingSnapshots.Clear();
            _housingLastProfile = _housingVisualKey = null;
            InvalidateHousing();
            PropertyHousingNative.ForgetSchedules();
        }
        /// <summary>
        /// Resets first, so a failed decode leaves an empty book rather than data from the previous
        /// world.
        /// </summary>
        void LoadProperties(GameSave save)
        {
            ResetProperties();
            byte[] packed = null;
            try
            {
                string text = save.GetProgressStringWorld(PropertyKey);
                packed = string.IsNullOrEmpty(text) ? null : Convert.FromBase64String(text);
                _properties = PropertyBook.Decode(packed);
            }
            catch (Exception ex)
            {
                // On a decode failure the enabled flag is kept only if the raw bytes start with
                // the expected header values. Setting _propertyError then blocks door use and
                // property reads.
                _properties.Enabled = packed != null && packed.Length > 1 && packed[0] == 2 && packed[1] == 1;
                _propertyError = "Property data needs attention: " + ex.Message;
            }
        }
        /// <summary>
        /// If writing fails, the in-memory book is rebuilt from the previously stored string before
        /// rethrowing, so memory matches what is saved; PropertyRead turns the rethrown error into
        /// a notice.
        /// </summary>
        void SaveProperties()
        {
            var save = SingletonBehaviour<GameSave>.Instance;
            string old = save.GetProgressStringWorld(PropertyKey);
            try { save.SetProgressStringWorld(PropertyKey, Convert.ToBase64String(_properties.Encode()), false); }
            catch { _properties = PropertyBook.Decode(string.IsNullOrEmpty(old) ? null : Convert.FromBase64String(old)); throw; }
        }
        /// <summary>
        /// Sends one home together with its passes, to a single peer when actor is given and
        /// otherwise to everyone.
        /// </summary>
        void PublishProperty(PropertyRecord home, int? actor = null)
        {
            var send = new PropertyBook();
            send.Homes.Add(home);
            send.Passes.AddRange(_properties.Passes.FindAll(p => p.Home == home.Id));
            var packet = new BedPacket { Kind = PropertyState, World = _session, Data = send.Encode() };
            if (actor.HasValue) _wire.Send(actor.Value, packet); else _wire.Broadcast(packet);
        }
        /// <summary>
        /// Resends mode and all homes to a peer unless the same session and the same owner:nonce
        /// fingerprint were already served.
        /// </summary>
        void PropertyHello(int actor, string known, byte[] nonce)
        {
            // The nonce is decoded as ASCII only to build the comparison key.
            string fingerprint = _wire.PeerOwner(actor) + ":" + (nonce == null ? "" : Encoding.ASCII.GetString(nonce));
            string old;
            if (known == _session && _propertySnapshots.TryGetValue(actor, out old) && old == fingerprint) return;
            _propertySnapshots[actor] = fingerprint;
            PublishPropertyMode(actor);
            foreach (var home in _properties.Homes) PublishProperty(home, actor);
        }
        void PublishPropertyMode(int? actor = null)
        {
            var packet = new BedPacket { Kind = PropertyMode, World = _session, Flag = _properties.Enabled };
            if (actor.HasValue) _wire.Send(actor.Value, packet); else _wire.Broadcast(packet);
        }
        /// <summary>
        /// The host reads its authoritative book, while clients read the published view.
        /// </summary>
        bool PropertyModeActive { get { return _wire != null && (_wire.IsHost ? _properties.Enabled : _propertyView.Enabled); } }
        /// <summary>
        /// Gives a display name and ownership line for the house or shed a component belongs to. It
        /// returns false whenever the session is not live for the current world and character, or
        /// when property data has an error.
        /// </summary>
        internal bool TryReadProperty(UnityEngine.Component target, out string name, out string details)
        {
            name = details = null;
            var save = SingletonBehaviour<GameSave>.Instance;
            if (target == null || _disposed || _failed || !PropertyModeActive || !_wire.Ready || _propertyError != null ||
                save == null || !ReferenceEquals(save.CurrentWorld, _world) || !ReferenceEquals(GameSave.CurrentCharacter, _character)) return false;
            var decoration = target as Decoration;
            // A portal spot resolves to its property root. Any other non-decoration component
            // resolves to a parent PlayerHouse, or to a Shed when there is none.
            if (target is ScenePortalSpot) decoration = PropertyNative.Root((ScenePortalSpot)target);
            else if (decoration == null) decoration = target.GetComponentInParent<PlayerHouse>() ?? (Decoration)target.GetComponentInParent<Shed>();
            var kind = PropertyNative.Kind(decoration);
            // Kind 0 means the decoration is not a property; it must also be in the active scene.
            if (kind == 0 || decoration.sceneID != ScenePortalManager.ActiveSceneIndex) return false;
            var record = _propertyView.At(AutomationNative.Anchor(decoration));
            bool claimed = record != null && !string.IsNullOrEmpty(record.Owner);
            name = claimed ? record.Label : (kind == 1 ? "House" : "Shed");
            details = claimed ? "Owned by " + (string.IsNullOrEmpty(record.OwnerName) ? "Unknown player" : record.OwnerName) : "Unowned property";
            return true;
        }
        /// <summary>
        /// Records the status and shows a notification; notification failures are swallowed so
        /// status text still updates.
        /// </summary>
        void PropertyMessage(string text)
        {
            _propertyStatus = text;
            try { var stack = SingletonBehaviour<NotificationStack>.Instance; if (stack != null) stack.SendNotification("Properties: " + text, 0, 0, false, false); }
            catch { }
        }
        void PropertyTell(int actor, string text, string request = null)
        {
            _wire.Send(actor, new BedPacket { Kind = PropertyNotice, World = _session, Id = request, Name = text });
        }
        /// <summary>
        /// Postfix that replaces a property door's prompt with one of three actions: claim when
        /// unowned, enter when permitted today, otherwise knock.
        /// </summary>
        static void PropertyDoorLabel(ScenePortalSpot __instance, InteractionInfo __result)
        {
            var owner = Instance; if (owner == null || !owner.PropertyModeActive || __result == null) return;
            PropertyDoor door; try { door = PropertyNative.Door(__instance); } catch { return; }
            if (door == null) return;
            var record = owner._propertyView.At(door.Record.Source);
            string action = record == null || record.Owner == "" ? "Claim Property" :
                (owner._propertyView.CanEnter(record, owner._wire.Owner, PropertyDay) ? "Enter " + record.Label : "Knock: " + record.Label);
            __result.interactionText = new List<string> { action };
        }
        /// <summary>
        /// Prefix that returns true to let the game's portal run when property mode is off, when
        /// the spot is the bypass door, or when it has no property root. Otherwise it returns false
        /// and handles the door here, or reports that it is still loading.
        /// </summary>
        static bool PropertyDoorUse(ScenePortalSpot __instance)
        {
            var owner = Instance; if (owner == null || !owner.PropertyModeActive || owner._propertyBypass == __instance) return true;
            try
            {
                if (PropertyNative.Root(__instance) == null) return true;
                var door = PropertyNative.Door(__instance);
                if (door == null) owner.PropertyMessage("This door is still loading. Try again shortly."); else owner.UsePropertyDoor(door);
            }
            catch (Exception ex) { owner.PropertyMessage(ex.Message); }
            return false;
        }
        /// <summary>
        /// Colliders without a Player, or with a player this client does not own, pass straight to
        /// the original trigger; the local player goes through PropertyDoorUse.
        /// </summary>
        static bool PropertyDoorTrigger(ScenePortalSpot __instance, Collider2D collider)
        {
            var player = collider.GetComponent<Player>();
            return player == null || !player.IsOwner || PropertyDoorUse(__instance);
        }
        /// <summary>
        /// When the local owner places a house or shed, it sends a claim with Flag set, which lets
        /// PropertyRead accept a distance of 12 instead of 3.
        /// </summary>
        static void PropertyPlaced(Decoration __instance)
        {
            var owner = Instance; if (owner == null || !owner.PropertyModeActive || PropertyNative.Kind(__instance) == 0 ||
                Player.Instance == null || !Player.Instance.IsOwner) return;
            try
            {
                var portal = PropertyNative.Portal(__instance);
                var door = PropertyNative.Door(portal);
                if (door != null && owner._wire.Ready) owner.RequestProperty(new BedPacket { Kind = PropertyClaim, World = owner._session, Id = Guid.NewGuid().ToString("N"), Source = door.Record.Source, Flag = true });
            }
            catch (Exception ex) { owner.PropertyMessage("Placement ownership pending: " + ex.Message); }
        }
        /// <summary>
        /// Client entry point for a property door. It needs a ready, error-free session, a player
        /// in control and within 3 units of the door, and no other request or prompt outstanding.
        /// </summary>
        void UsePropertyDoor(PropertyDoor door)
        {
            if (_disposed || _failed || _wire == null || !_wire.Ready || _propertyError != null)
            { PropertyMessage(_propertyError ?? "Waiting for compatible players."); return; }
            if (!GameplayGate.CanControl(Player.Instance, false) || (_blocked != null && _blocked()) || !PropertyNative.Near(Player.Instance, door.At, 3f)) return;
            if (_propertyRequest != null || _propertyPrompt != null) return;
            var home = _propertyView.At(door.Record.Source);
            // An unowned property asks for confirmation first; the prompt clears itself before the
            // claim is sent.
            if (home == null || home.Owner == "")
            {
                _propertyDoor = door;
                _propertyPrompt = new GoodnightPrompt("Claim this property?",
                    new[] { "Claim ownership", "Cancel" }, choice =>
                    {
                        _propertyPrompt = null;
                        if (choice == 0) RequestPropertyDoor(door, PropertyClaim);
                    }, null, -1, null);
                return;
            }
            // An owned property sends enter when today's permission allows it and knock otherwise.
            RequestPropertyDoor(door, _propertyView.CanEnter(home, _wire.Owner, PropertyDay) ? PropertyEnter : PropertyKnock);
        }
        /// <summary>
        /// Sends only when the save's world matches this runtime's world; the wire is ticked first
        /// so readiness is current.
        /// </summary>
        void RequestProperty(BedPacket packet)
        {
            var save = SingletonBehaviour<GameSave>.Instance;
            if (save == null || !ReferenceEquals(save.CurrentWorld, _world)) return;
            _wire.Tick(save);
            if (_wire.Ready) _wire.Request(packet);
        }
        /// <summary>
        /// Rechecks distance, then records the door, a fresh request id and a 35-second deadline
        /// before sending.
        /// </summary>
        void RequestPropertyDoor(PropertyDoor door, byte kind)
        {
            if (!PropertyNative.Near(Player.Instance, door.At, 3f)) return;
            _propertyDoor = door;
            _propertyRequest = Guid.NewGuid().ToString("N");
            _propertyUntil = Time.unscaledTime + 35f;
            RequestProperty(new BedPacket { Kind = kind, World = _session, Id = _propertyRequest, Source = door.Record.Source });
        }
        /// <summary>
        /// Actor -1 and the local connection map to the local lobby id. Other connections parse
        /// their address as a plain decimal ulong (NumberStyles.None allows no sign or spaces), and
        /// 0 is returned for unknown actors or unparsable addresses.
        /// </summary>
        ulong PropertyAccount(int actor)
        {
            if (actor == -1) return LobbySettings.MyID;
            Mirror.NetworkConnectionToClient connection;
            if (!Mirror.NetworkServer.connections.TryGetValue(actor, out connection)) return 0UL;
            if (ReferenceEquals(connection, Mirror.NetworkServer.localConnection)) return LobbySettings.MyID;
            ulong id; return ulong.TryParse(connection.address, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out id) ? id : 0UL;
        }
        /// <summary>
        /// Cleans the character or participant name and uses "Player" when it is missing or empty
        /// after cleaning.
        /// </summary>
        string PropertyActorName(int actor)
        {
            var participant = _wire.PlayerFor(actor);
            string name = PropertyRecord.Clean(actor == -1 ? GameSave.CurrentCharacter.characterName : participant == null ? "Player" : participant.playerName);
            return name.Length == 0 ? "Player" : name;
        }
        /// <summary>
        /// Host-side gate for door requests. It checks readiness, request id and reported area,
        /// keeps at most 32 reads pending, and ignores a duplicate actor:id key. It then reads the
        /// door asynchronously and calls action with the stored or newly registered home.
        /// </summary>
        void PropertyRead(int actor, BedPacket packet, Action<PropertyRecord, PropertyDoor> action)
        {
            if (!_wire.AllReady || !LifePair.GuidId(packet.Id)) { PropertyTell(actor, "Waiting for compatible players.", packet.Id); return; }
            // Session, world and peer are captured so the callback can detect that any of them
            // changed while the read was pending.
            string peer = _wire.PeerOwner(actor), session = _session; var world = _world;
            if (peer == null || !_wire.InReportedArea(actor, packet.Source.Scene)) return;
            if (_propertyReads.Count >= 32) return;
            string key = actor + ":" + packet.Id;
            if (_propertyReads.ContainsKey(key)) return;
            // Stores a 10-second deadline; a callback whose key was already removed is ignored.
            _propertyReads[key] = Time.unscaledTime + 10f;
            PropertyNative.Read(packet.Source, door =>
            {
                if (!_propertyReads.Remove(key)) return;
                try
                {
                    if (_disposed || _failed || !ReferenceEquals(_world, world) || _session != session || _wire.PeerOwner(actor) != peer) return;
                    var participant = _wire.PlayerFor(actor);
                    var actorPlayer = actor == -1 ? Player.Instance : participant == null ? null : participant.player;
                    // Placement claims allow 12 units from the door; every other request requires
                    // 3.
                    if (door == null || !_wire.InReportedArea(actor, packet.Source.Scene) || !PropertyNative.Near(actorPlayer, door.At, packet.Kind == PropertyClaim && packet.Flag ? 12 : 3))
                        throw new InvalidOperationException("Move close to the property's front door and try again.");
                    var home = _properties.At(packet.Source);
                    // A stored record at the same source but with a different kind or number is
                    // discarded and passes are expired, so the door's current record replaces it.
                    if (home != null && (home.Kind != door.Record.Kind || home.Number != door.Record.Number))
                    {
                        _properties.Homes.Remove(home); _properties.Expire(PropertyDay); home = null;
                    }
                    if (home == null)
                    {
                        // New homes stop at 128 records; the error reaches the requester as a
                        // notice.
                        if (_properties.Homes.Count >= 128) throw new InvalidOperationException("Property limit reached.");
                        home = door.Record;
                        _properties.Homes.Add(home);
                        SaveProperties();
                    }
                    action(home, door);
                }
                catch (Exception ex) { PropertyTell(actor, ex.Message, packet.Id); }
            });
        }
    }
}
