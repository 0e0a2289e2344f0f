/*
 * Runs the property and privacy system on both the host and the clients, and also the spouse
 * bedtime scene and the spouse time-off state. On the host, ServerProperty checks each property
 * request against the saved _properties book and the peer identities. It then answers through
 * _wire with grant, offer, notice, state or remove packets. On a client, ClientProperty folds
 * those packets into _propertyView and into door and request flags. TickPropertyState later acts
 * on those flags, and on the host it expires reads, entries, knocks, permits and passes. The
 * spouse methods run a staged scene and then a bedside stay, and the time-off methods load, save
 * and publish the spouse plan book.
 */
using Mirror;
using QFSW.QC;
using System;
using System.Collections.Generic;
using UnityEngine;
using Wish;
using I2.Loc;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MelveLin
{
    public sealed partial class BedRuntime : MonoBehaviour
    {
        /// <summary>
        /// Returns false only when the packet kind falls outside the property range, so other
        /// handlers can take it. Every property packet is consumed, and any exception raised while
        /// handling one goes back to the sender as a notice tagged with the packet id.
        /// </summary>
        private bool ServerProperty(int actor, BedPacket packet)
        {
            if (packet.Kind < PropertyState || packet.Kind > PropertyConfigure) return false;
            // Once a tick failure has set _propertyError, the host answers every property request
            // with that message instead of handling it.
            if (_propertyError != null) { PropertyTell(actor, _propertyError, packet.Id); return true; }
            string owner = _wire.PeerOwner(actor);
            // A null owner always drops the request. An actor of -1 skips the player lookup,
            // because -1 is treated as the host's own call here and in the host check below.
            if (owner == null || actor != -1 && _wire.PlayerFor(actor) == null) return true;
            try
            {
                if (packet.Kind == PropertyConfigure)
                {
                    NetworkConnectionToClient connection;
                    // Only the host may toggle the mode. That means either the actor -1 or the
                    // server connection that is the very object NetworkServer.localConnection.
                    if (!(actor == -1 || NetworkServer.connections.TryGetValue(actor, out connection) && ReferenceEquals(connection, NetworkServer.localConnection))) throw new InvalidOperationException("Only the host can change Privacy and Ownership Mode.");
                    _properties.Enabled = packet.Flag;
                    SaveProperties();
                    // Knocks, one-time permits and pending reads depend on the old mode, so they
                    // are dropped before the new mode goes out to clients.
                    _knocks.Clear(); _permits.Clear(); _propertyReads.Clear();
                    PublishPropertyMode();
                    PropertyTell(actor, "Privacy and Ownership Mode " + (packet.Flag ? "enabled." : "disabled."), null);
                    return true;
                }
                if (!_properties.Enabled) throw new InvalidOperationException("Privacy and Ownership Mode is disabled by the host.");
                if (packet.Kind == PropertyClaim || packet.Kind == PropertyKnock || packet.Kind == PropertyEnter)
                {
                    int requester = actor;
                    BedPacket request = packet;
                    // PropertyRead resolves the home and door for the request and then runs this
                    // callback. Errors thrown inside it are expected to come back to the requester
                    // as notices.
                    PropertyRead(requester, request, delegate (PropertyRecord home, PropertyDoor door)
                    {
                        if (request.Kind == PropertyClaim)
                        {
                            if (home.Owner != "")
                            {
                                // A repeat claim by the current owner with Flag set is a quiet
                                // no-op, not an error.
                                if (home.Owns(owner) && request.Flag) return;
                                throw new InvalidOperationException("This property has already been claimed by " + home.OwnerName + ".");
                            }
                            // For a kind 1 record, which the message calls a house, a Flag claim
                            // is refused when a placer account is recorded and it is not the
                            // requester's.
                            if (home.Kind == 1 && request.Flag && home.Placer != 0UL && home.Placer != PropertyAccount(requester))
                                throw new InvalidOperationException("This house belongs to the player who placed it.");
                            if (!_properties.Claim(home, owner, PropertyActorName(requester))) throw new InvalidOperationException("This property has already been claimed.");
                            SaveProperties(); PublishProperty(home); PropertyTell(requester, "You now own " + home.Label + ".", null);
                            // A claim without Flag also sends a grant with Slots 1. The client
                            // reads this as approval and comes back with PropertyEnter once the
                            // player is at the door.
                            if (!request.Flag) _wire.Send(requester, new BedPacket { Kind = PropertyGrant, World = _session, Id = request.Id, Source = home.Source, Slots = 1 });
                            return;
                        }
                        // The record is published to the requester before the ownership check, so
                        // a rejected knock or entry still refreshes the client's copy.
                        PublishProperty(home, requester);
                        if (home.Owner == "") throw new InvalidOperationException("Claim this property before entering.");
                        // A permit matches only for this guest identity and home, and only while
                        // it has not expired. It comes from an "allow once" answer.
                        Permit permit = _permits.Find(p => p.Guest == owner && p.Home == home.Id && p.Until >= Time.unscaledTime);
                        if (request.Kind == PropertyEnter || _properties.CanEnter(home, owner, PropertyDay) || permit != null)
                        {
                            // PropertyEnter always reaches this branch, and here it needs standing
                            // access or a live permit. A knock reaches it only when access already
                            // exists, so it skips asking the owner.
                            if (!_properties.CanEnter(home, owner, PropertyDay) && permit == null) throw new InvalidOperationException("This door is locked. Knock to request entry.");
                            // The requester plus request id key suppresses duplicate grants for 35
                            // seconds. The host sweep deletes the key after that.
                            string entryKey = requester + ":" + request.Id;
                            if (_propertyEntries.ContainsKey(entryKey)) return;
                            _propertyEntries[entryKey] = Time.unscaledTime + 35f;
                            // A permit allows one entry, so it is used up when the grant is sent.
                            if (permit != null) _permits.Remove(permit);
                            // Slots 2 tells the client to open the door portal directly.
                            _wire.Send(requester, new BedPacket { Kind = PropertyGrant, World = _session, Id = request.Id, Source = home.Source, Slots = 2 });
                            return;
                        }
                        // Each requester must wait 5 seconds between knocks.
                        float until; if (_knockCooldown.TryGetValue(requester, out until) && until > Time.unscaledTime) throw new InvalidOperationException("Wait a moment before knocking again.");
                        int? host = _wire.ActorForOwner(home.Owner);
                        if (host == null) throw new InvalidOperationException(home.OwnerName + " is offline. No entry permission is available.");
                        // At most 32 knocks may be open. A host may have only one pending knock,
                        // and so may a guest.
                        if (_knocks.Count >= 32 || new List<Knock>(_knocks.Values).Exists(k => k.Host == host.Value || k.Guest == requester))
                            throw new InvalidOperationException("Another knock is awaiting a reply. Try again shortly.");
                        Knock knock = new Knock { Id = request.Id, Guest = requester, Host = host.Value, GuestOwner = owner, Home = home.Id, Until = Time.unscaledTime + 30f };
                        _knocks.Add(knock.Id, knock); _knockCooldown[requester] = Time.unscaledTime + 5f;
                        _wire.Send(host.Value, new BedPacket { Kind = PropertyOffer, World = _session, Id = knock.Id, Source = home.Source, Name = PropertyActorName(requester) + " is knocking at " + home.Label + ". Allow entry?" });
                        PropertyTell(requester, "Knocked at " + home.Label + ". Waiting for the owner.", null);
                    });
                    return true;
                }
                if (packet.Kind == PropertyAnswer)
                {
                    Knock knock;
                    // Only the host the knock was sent to may answer it. Unknown or foreign ids
                    // are ignored without a reply.
                    if (!_knocks.TryGetValue(packet.Id, out knock) || knock.Host != actor) return true;
                    PropertyRecord home = _properties.Find(knock.Home);
                    // The answer is dropped silently if the home is gone, the answerer no longer
                    // owns it, the knock has expired, or the guest connection now belongs to a
                    // different identity.
                    if (home == null || !home.Owns(owner) || knock.Until < Time.unscaledTime || _wire.PeerOwner(knock.Guest) != knock.GuestOwner) return true;
                    _knocks.Remove(knock.Id);
                    // Answer codes match the prompt choices: 0 allows once, 1 declines, 2 grants a
                    // day pass.
                    if (packet.Slots == 1)
                    {
                        PropertyTell(knock.Guest, home.OwnerName + " declined your entry request.", knock.Id);
                        return true;
                    }
                    if (packet.Slots != 0 && packet.Slots != 2) return true;
                    // A day pass is saved and published. Allow once only creates a permit in
                    // memory that lasts 15 seconds. For example, an answer at time 100 allows
                    // entry until 115.
                    if (packet.Slots == 2) { _properties.DayPass(home, knock.GuestOwner, PropertyDay); SaveProperties(); PublishProperty(home); }
                    else _permits.Add(new Permit { Guest = knock.GuestOwner, Home = home.Id, Until = Time.unscaledTime + 15f });
                    // The guest gets Slots 1 either way. Its client then sends PropertyEnter,
                    // which finds the pass or the permit at the entry check and receives Slots 2.
                    _wire.Send(knock.Guest, new BedPacket { Kind = PropertyGrant, World = _session, Id = knock.Id, Source = home.Source, Slots = 1, Name = packet.Slots == 2 ? "Day pass granted." : "Entry allowed once." });
                    return true;
                }
                if (packet.Kind == PropertyEdit)
                {
                    PropertyRecord home = _properties.Find(packet.Id);
                    if (home == null || !home.Owns(owner)) throw new InvalidOperationException("Only this property's owner can change its settings.");
                    // Edit actions by Slots: 0 renames, 1 sets the lock, 2 adds an online player
                    // to the allowed list, 3 removes a person, 4 clears every day pass for this
                    // home. Any other value changes nothing and sends no reply.
                    if (packet.Slots == 0) home.Name = PropertyRecord.Clean(packet.Name);
                    else if (packet.Slots == 1) home.Locked = packet.Flag;
                    else if (packet.Slots == 2)
                    {
                        LifePlayerRow person = _lifeRoster.Find(row => row.Owner == packet.Name);
                        // The person must be in the current life roster and must not be the owner.
                        // Adding someone already listed does nothing, and the list holds at most
                        // 32 people.
                        if (person == null || person.Owner == owner) throw new InvalidOperationException("Select an online player.");
                        if (!home.Allowed.Exists(p => p.Owner == person.Owner))
                        {
                            if (home.Allowed.Count >= 32) throw new InvalidOperationException("Permission list is full.");
                            home.Allowed.Add(new PropertyPerson { Owner = person.Owner, Name = person.Name });
                        }
                    }
                    else if (packet.Slots == 3) home.Allowed.RemoveAll(p => p.Owner == packet.Name);
                    else if (packet.Slots == 4) _properties.Passes.RemoveAll(p => p.Home == home.Id);
                    else return true;
                    SaveProperties(); PublishProperty(home);
                    PropertyTell(actor, "Property settings updated.", null);
                }
            }
            catch (Exception error) { PropertyTell(actor, error.Message, packet.Id); }
            return true;
        }
        /// <summary>
        /// Uses the same kind range as ServerProperty and returns false for packets outside it. A
        /// decode failure throws to the caller.
        /// </summary>
        private bool ClientProperty(BedPacket packet)
        {
            if (packet.Kind < PropertyState || packet.Kind > PropertyConfigure) return false;
            // Turning the mode off also cancels any door request in progress on this client.
            if (packet.Kind == PropertyMode) { _propertyView.Enabled = packet.Flag; InvalidateHousing(); if (!packet.Flag) CancelPropertyDoor(); }
            else if (packet.Kind == PropertyState)
            {
                PropertyBook book = PropertyBook.Decode(packet.Data);
                // Each state packet carries exactly one home together with that home's passes.
                if (book.Homes.Count != 1) throw new InvalidOperationException("Invalid property state page.");
                PropertyRecord home = book.Homes[0];
                // Any older copy is replaced when it matches either the id or the source, so a
                // re-claimed property never shows twice.
                _propertyView.Homes.RemoveAll(p => p.Id == home.Id || p.Source.Equals(home.Source));
                _propertyView.Homes.Add(home);
                _propertyView.Passes.RemoveAll(p => p.Home == home.Id);
                _propertyView.Passes.AddRange(book.Passes);
                InvalidateHousing();
            }
            else if (packet.Kind == PropertyRemove)
            {
                _propertyView.Homes.RemoveAll(p => p.Id == packet.Id);
                _propertyView.Expire(PropertyDay);
                InvalidateHousing();
            }
            else if (packet.Kind == PropertyOffer)
            {
                // Only one incoming knock offer is held at a time. Later offers that arrive while
                // one is pending are ignored.
                if (PropertyModeActive && _propertyOffer == null) { _propertyOffer = packet; PropertyMessage(packet.Name); }
            }
            else if (packet.Kind == PropertyGrant && PropertyModeActive && packet.Id == _propertyRequest && _propertyDoor != null && packet.Source.Equals(_propertyDoor.Record.Source))
            { if (!string.IsNullOrEmpty(packet.Name)) PropertyMessage(packet.Name); if (packet.Slots == 1) _propertyApprovalReady = true; else if (packet.Slots == 2) _propertyEnterReady = true; }
            else if (packet.Kind == PropertyNotice)
            {
                PropertyMessage(packet.Name);
                // A notice for the current request ends it, for example a refusal or an expired
                // knock.
                if (packet.Id == _propertyRequest) { _propertyRequest = null; _propertyDoor = null; _propertyEnterReady = _propertyApprovalReady = false; }
                if (_propertyOffer != null && _propertyOffer.Value.Id == packet.Id)
                { if (_propertyPrompt != null) _propertyPrompt.Dispose(); _propertyPrompt = null; _propertyOffer = null; }
            }
            return true;
        }
        /// <summary>
        /// Any exception from the tick disables the whole feature by setting _propertyError, and it
        /// clears prompt and offer state so no dialog is left behind.
        /// </summary>
        private void TickProperties()
        {
            try { TickPropertyState(); }
            catch (Exception error)
            {
                _propertyError = "Properties unavailable: " + error.Message;
                if (_propertyPrompt != null) _propertyPrompt.Dispose(); _propertyPrompt = null; _propertyOffer = null; _propertyEnterReady = _propertyApprovalReady = false;
            }
        }
        private void TickPropertyState()
        {
            if (!PropertyModeActive) return;
            // If the player closes the prompt without choosing, the pending offer is answered as a
            // decline (Slots 1).
            if (_propertyPrompt != null && !_propertyPrompt.Open)
            {
                _propertyPrompt.Dispose(); _propertyPrompt = null;
                if (_propertyOffer != null)
                {
                    BedPacket offer = _propertyOffer.Value;
                    _propertyOffer = null;
                    RequestProperty(new BedPacket { Kind = PropertyAnswer, World = _session, Id = offer.Id, Slots = 1 });
                }
            }
            // The host sweep runs at most once every half second, and it iterates over copies so
            // entries can be removed during the loop.
            if (_wire.IsHost && Time.unscaledTime >= _nextPropertySweep)
            {
                _nextPropertySweep = Time.unscaledTime + 0.5f;
                foreach (string read in new List<string>(_propertyReads.Keys)) if (_propertyReads[read] < Time.unscaledTime) _propertyReads.Remove(read);
                foreach (string entry in new List<string>(_propertyEntries.Keys)) if (_propertyEntries[entry] < Time.unscaledTime) _propertyEntries.Remove(entry);
                // A home is removed when AutomationNative.Saved returns null for its source.
                // Passes are expired, the book is saved, and every client is told to drop the
                // record.
                foreach (PropertyRecord home in _properties.Homes.ToArray())
                    if (AutomationNative.Saved(home.Source) == null) { _properties.Homes.Remove(home); _properties.Expire(PropertyDay); SaveProperties(); _wire.Broadcast(new BedPacket { Kind = PropertyRemove, World = _session, Id = home.Id }); }
                // When expiry changed any pass, all homes are republished so clients see the new
                // pass lists.
                if (_properties.Expire(PropertyDay)) { SaveProperties(); foreach (PropertyRecord home in _properties.Homes) PublishProperty(home); }
                // A knock ends when it times out, when the guest connection changes identity, or
                // when the host connection no longer belongs to the home's owner. The last check
                // compares with null if the home was removed.
                foreach (Knock knock in new List<Knock>(_knocks.Values))
                    if (knock.Until < Time.unscaledTime || _wire.PeerOwner(knock.Guest) != knock.GuestOwner || _wire.PeerOwner(knock.Host) != (_properties.Find(knock.Home) == null ? null : _properties.Find(knock.Home).Owner))
                    { _knocks.Remove(knock.Id); PropertyTell(knock.Guest, "The knock request expired.", knock.Id); PropertyTell(knock.Host, "The knock request expired.", knock.Id); }
                _permits.RemoveAll(p => p.Until < Time.unscaledTime);
            }
            // A client door request that outlives _propertyUntil is abandoned, and the player is
            // asked to use the door again.
            if (_propertyRequest != null && Time.unscaledTime > _propertyUntil) { _propertyRequest = null; _propertyDoor = null; _propertyEnterReady = _propertyApprovalReady = false; PropertyMessage("Door request expired. Use the door again."); }
            // Approval is acted on only once the player can control the character and nothing
            // blocks it. At that point the flag is cleared, so it fires once.
            if (_propertyApprovalReady && GameplayGate.CanControl(Player.Instance))
            {
                if (_blocked == null || !_blocked())
                {
                    _propertyApprovalReady = false;
                    PropertyDoor door = _propertyDoor;
                    // Entry is requested straight away only if the player is still in the door's
                    // scene and near it. Otherwise the door is forgotten and the player must
                    // return to it.
                    if (door != null && door.Record.Source.Scene == ScenePortalManager.ActiveSceneIndex && PropertyNative.Near(Player.Instance, door.At))
                    { _propertyRequest = null; RequestPropertyDoor(door, PropertyEnter); }
                    else { _propertyRequest = null; _propertyDoor = null; PropertyMessage("Entry approved. Return to the door to enter."); }
                }
            }
            if (_propertyEnterReady && GameplayGate.CanControl(Player.Instance))
            {
                if (_blocked == null || !_blocked())
                {
                    _propertyEnterReady = false;
                    PropertyDoor door = _propertyDoor; _propertyDoor = null; _propertyRequest = null;
                    if (door != null && door.Portal != null && door.Record.Source.Scene == ScenePortalManager.ActiveSceneIndex && PropertyNative.Near(Player.Instance, door.At) && GameplayGate.CanControl(Player.Instance))
                    { try { _propertyBypass = door.Portal; door.Portal.InteractWithPortal(null); } finally { _propertyBypass = null; } }
                    else PropertyMessage("Entry approved. Use the door again when ready.");
                }
            }
            // Suspending only disposes the prompt and keeps the offer, so the next block shows the
            // prompt again once other UI has closed.
            SuspendPropertyPrompt();
            if (_propertyOffer != null && _propertyPrompt == null && PreviewCanControl() && !GameplayGate.GameUiOpen)
            {
                BedPacket offer = _propertyOffer.Value;
                // Choice indexes 0, 1 and 2 are sent unchanged as Slots 0, 1 and 2. A negative
                // answer is sent as 1, a decline.
                _propertyPrompt = new GoodnightPrompt(offer.Name, new[] { "Allow once", "Decline", "Day pass until morning" }, answer =>
                { _propertyPrompt = null; _propertyOffer = null; RequestProperty(new BedPacket { Kind = PropertyAnswer, World = _session, Id = offer.Id, Slots = answer < 0 ? 1 : answer }); });
            }
        }
        /// <summary>
        /// The prompt is closed while the inventory, another UI or the end-of-day screen is open.
        /// </summary>
        private void SuspendPropertyPrompt()
        {
            var ui = UIHandler.Instance;
            if (_propertyPrompt != null && _propertyPrompt.Open && (UIHandler.InventoryOpen || ui != null && (ui.AnotherUIOpen || ui.IsEndofDayScreenOpen)))
            { _propertyPrompt.Dispose(); _propertyPrompt = null; }
        }
        internal PropertyUi GetPropertyUi()
        {
            // The status text takes _propertyError first, then the current status while the mode
            // is on, then a default hint.
            PropertyUi result = new PropertyUi
            {
                Ready = _world != null && _wire != null && _wire.Ready && _propertyError == null,
                Enabled = PropertyModeActive,
                IsHost = _wire != null && _wire.IsHost,
                Status = _propertyError ?? (PropertyModeActive ? _propertyStatus ?? "Claim unowned properties at their front door." : "Privacy and Ownership Mode is off. Only the host can enable it.")
            };
            if (_wire == null) return result;
            // Only homes owned by the local identity are listed, and NpcHomes keeps the kind 1
            // records that PropertyNative.Tier rates as 3.
            result.Homes = _propertyView.Homes.FindAll(p => p.Owns(_wire.Owner)).ToArray();
            result.NpcHomes = Array.FindAll(result.Homes, p => p.Kind == 1 && PropertyNative.Tier(p) == 3);
            PropertyHousingEntry selected = _housingView.For(_wire.Owner);
            if (selected != null) { result.NpcHome = selected.Home; result.NpcSpouse = selected.Spouse; }
            // The live spouse lookup replaces the spouse from the housing entry when it succeeds.
            // If it throws, the value from the entry stays.
            if (result.Ready) try { result.NpcSpouse = PropertyHousingNative.LocalSpouse(); } catch { }
            result.HousingReady = result.Ready && PropertyHousingActive;
            result.HousingStatus = PropertyHousingUi.Status(result.Ready, result.Enabled,
                _housingError != null || _propertyError != null, result.NpcSpouse, result.NpcHomes.Length, result.NpcHome);
            // Candidates are the online roster other than the local player, plus people already
            // allowed on owned homes who are not online. Roster entries win when an owner appears
            // in both.
            Dictionary<string, PropertyPerson> people = new Dictionary<string, PropertyPerson>();
            foreach (LifePlayerRow row in _lifeRoster) if (row.Owner != _wire.Owner) people[row.Owner] = new PropertyPerson { Owner = row.Owner, Name = row.Name };
            foreach (PropertyRecord home in result.Homes) foreach (PropertyPerson person in home.Allowed) if (!people.ContainsKey(person.Owner)) people[person.Owner] = person;
            result.Players = new List<PropertyPerson>(people.Values).ToArray();
            return result;
        }
        /// <summary>
        /// The request is sent only when the wire is ready. Otherwise it is silently dropped.
        /// </summary>
        internal void EditProperty(string id, int action, string value = null, bool flag = false)
        {
            if (_wire != null && _wire.Ready) RequestProperty(new BedPacket { Kind = PropertyEdit, World = _session, Id = id, Slots = action, Name = value, Flag = flag });
        }
        internal void SetPropertyMode(bool enabled)
        {
            if (_wire != null && _wire.Ready) RequestProperty(new BedPacket { Kind = PropertyConfigure, World = _session, Flag = enabled });
        }
        private bool SpouseStaging { get { return _spouseStage != null; } }
        /// <summary>
        /// Runs only at night, with no preview active, for the current spouse and a non-null
        /// layout. The layout is fixed to the active scene so BeginSpouse can check that the bed is
        /// unchanged.
        /// </summary>
        private void RequestSpouse(GoodnightNative layout, string spouse)
        {
            if (!PreviewCanControl() || _previewId != null || layout == null || spouse == "" || SpouseGoodnightNative.Spouse() != spouse || !BedNative.Night()) return;
            if (!SpouseGoodnightNative.Ready(spouse)) { PreviewMessage("Your spouse's native character is unavailable. Try again after the room finishes loading."); return; }
            _spouseName = spouse;
            _spouseLayout = layout.Scene(ScenePortalManager.ActiveSceneIndex);
            Request(Player.Instance, layout.Bed, false, true, "LifeSpouse", null, 0);
            // If Request produced neither a pending request nor an owned bed, the spouse selection
            // is undone at once.
            if (_pending == null && _own == null) ClearSpouse();
        }
        /// <summary>
        /// Requests of any other kind always pass. A LifeSpouse grant needs the same spouse, a bed
        /// whose layout still matches, a ready spouse character and no preview.
        /// </summary>
        private bool SpouseGrantValid()
        {
            return _pendingLifeKind != "LifeSpouse" || _spouseName != "" && SpouseGoodnightNative.Spouse() == _spouseName
                && _spouseLayout != null && GoodnightNative.Read(_bed as Bed) != null && GoodnightNative.Read(_bed as Bed).Matches(_spouseLayout)
                && SpouseGoodnightNative.Ready(_spouseName) && _previewId == null;
        }
        private void BeginSpouse()
        {
            GoodnightNative layout = GoodnightNative.Read(_bed as Bed);
            if (layout == null || !layout.Matches(_spouseLayout)) throw new InvalidOperationException("The selected double bed changed.");
            // The stage is timed from NetworkTime.time, and the scene's start is later used for
            // the 90 second limit in TickSpouse.
            _spouseStage = new SpouseGoodnightStage(layout, _player, _spouseName, NetworkTime.time);
            _nextPulse = 0f;
        }
        private void TickSpouse()
        {
            if (_spouseStage == null) return;
            Player player = _player; bool ownDialogue = _spouseStage.OwnDialogue;
            // Each frame the scene is ended if the world, bed, spouse, night, focus, input or UI
            // state changes. It also ends if the player moves more than 0.5 units, since the check
            // compares a squared distance above 0.25, or if 90 seconds pass after the scene
            // starts.
            HashSet<string> pauses = player == null ? null : Pauses.GetValue(player) as HashSet<string>;
            if (!PreviewWorld() || _wire == null || !_wire.Ready || player != Player.Instance || _own == null
                || _spouseName != SpouseGoodnightNative.Spouse()
                || !BedNative.Night() || !BedNative.CanBegin(player) || Input.GetKeyDown(KeyCode.Escape)
                || !Application.isFocused || Cutscene.Active || _blocked != null && _blocked()
                || player.Mounted || !_spouseStage.LayoutValid || (_spouseStage.Started && !_spouseStage.Available)
                || !ownDialogue && (GameplayGate.GameUiOpen || GameplayGate.TextInput)
                || pauses == null || !pauses.Contains("MelveLin.SpouseGoodnight")
                || pauses.Count > (ownDialogue && pauses.Contains("dialogue") ? 2 : 1)
                || (player.transform.position - _requestedAt).sqrMagnitude > 0.25f
                || NetworkTime.time > _spouseStage.Scene.Starts + 90d)
            { End(); return; }
            try
            {
                if (_spouseStage.Scene.Finished(NetworkTime.time))
                {
                    // The NPC is taken from the stage so that ClearSpouse does not dispose it. If
                    // building the stay fails, the NPC is disposed here and the error is rethrown
                    // to the outer handler, which ends the scene.
                    SpouseGoodnightNative npc = _spouseStage.TakeNpc(); _bypass = true;
                    try
                    {
                        string token = _own.Token; ClearSpouseStay();
                        // The token is captured now, so the return callback still carries this
                        // bed's token after _own changes.
                        _spouseStay = new SpouseBedStay(npc, player, _bed, _own.Geometry, _requestedAt,
                            (actor, furniture) => ShareNpcReturn(actor, furniture, token));
                        ClearSpouse(); BedNative.StartSleeping(player, _bed);
                        player.transform.position = _own.Spot;
                    }
                    catch { if (npc != null) npc.Dispose(); throw; }
                    finally { _bypass = false; }
                    return;
                }
                _spouseStage.Tick(NetworkTime.time, _spouseName);
            }
            catch (Exception error) { End(); PreviewMessage("Sleep with spouse: " + error.Message); }
        }
        private void ClearSpouse()
        {
            // Fields are cleared before Dispose runs, so code reached from Dispose sees no active
            // stage.
            SpouseGoodnightStage stage = _spouseStage; _spouseStage = null; _spouseName = null; _spouseLayout = null;
            if (stage != null) stage.Dispose();
        }

        private void ClearSpouseStay()
        {
            SpouseBedStay stay = _spouseStay;
            _spouseStay = null;
            if (stay != null) stay.Dispose();
        }

        private void TickSpouseStay()
        {
            if (_spouseStay == null) return;
            try
            {
                // A false result from Tick ends the stay normally. An exception ends it as well
                // and tells the player normal NPC behaviour is back.
                if (!_spouseStay.Tick(NpcSettingsActive)) ClearSpouseStay();
            }
            catch (Exception error)
            {
                ClearSpouseStay();
                Debug.LogWarning("Spouse bedside presentation: " + error);
                PreviewMessage("Currently unsupported spouse return. Normal NPC behavior restored.");
            }
        }

        /// <summary>
        /// Counts days on a 28-day year. For example, year 2 day 5 gives 5 + 1 × 28 = 33.
        /// </summary>
        private static int TimeOffDay
        {
            get
            {
                DateTime clock = SingletonBehaviour<DayCycle>.Instance.Time;
                return clock.Day + (clock.Year - 1) * 28;
            }
        }
        private void InstallTimeOff()
        {
            try { SpouseTimeOffNative.Install(Hooks); }
            catch (Exception error)
            {
                // A failed install sets both errors. LoadTimeOff copies the adapter error into
                // _timeOffError again, so the failure lasts across loads.
                _timeOffAdapterError = _timeOffError = "Currently unsupported: spouse time off.";
                Debug.LogWarning("Spouse time-off adapter: " + error);
            }
        }
        private void ResetTimeOff(bool restore)
        {
            if (TimeOffNative != null) TimeOffNative.Dispose(restore);
            TimeOffNative = null; _timeOffReady = _timeOffLastReady = false; _timeOffNext = _timeOffSyncAt = 0f; _timeOffRequestAt = 0f;
            _timeOffView = new SpouseTimeOffBook(); _timeOffSnapshots.Clear();
        }
        private void LoadTimeOff(GameSave save)
        {
            // An empty book is set before decoding, so a bad save leaves an empty plan and an
            // error message, not stale data.
            ResetTimeOff(false); _timeOff = new SpouseTimeOffBook(); _timeOffError = _timeOffAdapterError;
            try
            {
                string state = save.GetProgressStringWorld(TimeOffKey);
                _timeOff = SpouseTimeOffBook.Decode(string.IsNullOrEmpty(state) ? null : Convert.FromBase64String(state));
            }
            catch (Exception error) { _timeOffError = "Currently unsupported: saved spouse plan."; Debug.LogWarning("Spouse plan load: " + error); }
        }
        private void SaveTimeOff()
        {
            GameSave save = SingletonBehaviour<GameSave>.Instance;
            string old = save.GetProgressStringWorld(TimeOffKey);
            // If writing fails, _timeOff is rebuilt from the last saved string and the error is
            // rethrown, so memory matches what is saved.
            try { save.SetProgressStringWorld(TimeOffKey, Convert.ToBase64String(_timeOff.Encode()), false); }
            catch { _timeOff = SpouseTimeOffBook.Decode(string.IsNullOrEmpty(old) ? null : Convert.FromBase64String(old)); throw; }
        }
        private void PublishTimeOff(int? actor = null)
        {
            // Flag is true only when time off has no error and every peer reports the
            // SpouseTimeOff feature.
            BedPacket packet = new BedPacket { Kind = TimeOffState, World = _session, Flag = _timeOffError == null && _wire.AllFeatures(GameplayFeatures.SpouseTimeOff), Data = _timeOff.Encode() };
            if (actor == null) _wire.Broadcast(packet); else _wire.Send(actor.Value, packet);
        }
        private void TimeOffHello(int actor, string known, byte[] nonce)
        {
            // The signature joins the peer's owner identity and its nonce. An unchanged hello for
            // this session is not answered again.
            string signature = _wire.PeerOwner(actor) + ":" + (nonce == null ? "" : Convert.ToBase64String(nonce));
            string old;
            if (known == _session && _timeOffSnapshots.TryGetValue(actor, out old) && old == signature) return;
            _timeOffSnapshots[actor] = signature; PublishTimeOff(actor);
        }
        /// <summary>
        /// The server side reads the saved housing and property books, and clients read their
        /// views. The plan is valid only if it names this spouse and home and the owner still holds
        /// a kind 1, tier 3 home.
        /// </summary>
        private PropertyRecord TimeOffHome(string owner, string spouse, string id, bool server)
        {
            if (!PropertyHousingActive) return null;
            PropertyHousingEntry planned = (server ? _housing : _housingView).For(owner);
            PropertyRecord home = (server ? _properties : _propertyView).Find(id);
            if (planned == null || planned.Spouse != spouse || planned.Home != id || home == null || !home.Owns(owner)
                || home.Kind != 1 || PropertyNative.Tier(home) != 3) return null;
            return home;
        }
        internal string TimeOffLabel(string name)
        {
            // Returns null unless NPC settings are active, this component is running, and the name
            // is the local spouse.
            if (!NpcSettingsActive || _disposed || _failed || !isActiveAndEnabled || _timeOffAdapterError != null || _wire == null
                || name != PropertyHousingNative.LocalSpouse() || string.IsNullOrEmpty(name)) return null;
            SpouseTimeOffPlan plan = _timeOffView.For(_wire.Owner);
            PropertyHousingEntry selected = _housingView.For(_wire.Owner);
            // The default label is returned when there is no plan for this spouse or the plan's
            // home differs from the selected housing entry.
            if (plan == null || plan.Spouse != name || selected == null || selected.Home != plan.Home) return "Spend time off";
            return plan.Label;
        }
    }
}
