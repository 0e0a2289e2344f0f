/*
 * Stages the game's own marriage cutscene as an NPC wedding for a group of players. One stage is
 * the owner, which runs the ceremony, and the others form the audience and follow it. The
 * constructor first saves the native and local state it will change: the set, the guest NPC slots,
 * private cutscene fields, cameras, UI, facing, pause and input. It then puts a temporary clone of
 * the spouse NPC in place and pauses the local player, and if any step fails it disposes and
 * rethrows. The owner calls Start and then Capture to build NpcWeddingFrame snapshots, Apply
 * replays those frames on audience stages, AfterLayers holds the celebrant in the kiss pose, and
 * Dispose restores the saved state once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Wish;

namespace MelveLin {
	internal sealed class NpcWeddingStage : IDisposable {
		/// <summary>
		/// Input and the player pause object are both keyed by this name, so Dispose can release
		/// exactly what the constructor took.
		/// </summary>
		const string Pause = "MelveLin.NpcWedding";
		internal readonly MarriageCutscene Source;
		readonly List<Actor> _actors = new();
		/// <summary>
		/// The cutscene's private NPCAI fields other than marriedNPC, in name order; index i here
		/// and in _slotActors is bit i of the frame's Guests mask.
		/// </summary>
		readonly List<FieldInfo> _slots = new();
		/// <summary>
		/// Filled after the spouse swap, so the spouse slot holds the clone rather than the
		/// original.
		/// </summary>
		readonly List<NPCAI> _slotActors = new();
		/// <summary>
		/// Values of native cutscene fields taken before the ceremony; Dispose writes each one
		/// back.
		/// </summary>
		readonly Dictionary<FieldInfo, object> _nativeFields = new();
		readonly NpcWeddingPlan _plan;
		readonly bool _owner;
		readonly bool _setActive;
		readonly bool _uiVisible;
		readonly bool _cameraEnabled;
		readonly GameObject _set;
		readonly Player _local;
		readonly Player _celebrant;
		readonly PlayerAnimationLayers _layers;
		readonly Vector3 _layersBefore;
		readonly Direction _facing;
		readonly Direction _localFacing;
		readonly Direction _audienceFacing;
		readonly Camera _camera;
		readonly Camera[] _cinemas;
		readonly Vector3 _playerAt;
		readonly Vector3 _npcAt;
		readonly PlayerKissPose _kissPose;
		readonly WeddingCloseup _closeup;
		readonly UIHandler _ui;
		readonly WorldData _world;
		readonly CharacterData _character;
		readonly FieldInfo _spouseSlot;
		readonly NPCAI _original;
		readonly NPCAI _spouse;
		readonly object _continue;
		readonly string _npcBefore;
		readonly bool _cam1;
		readonly bool _cam2;
		Coroutine _routine;
		bool _started;
		/// <summary>
		/// Starts true because the constructor disables input before Start can run.
		/// </summary>
		bool _inputDisabled = true;
		bool _disposed;
		NpcWeddingFrame _view;
		/// <summary>
		/// -1 until the spouse first reaches animation state 7; RunRoutine or KissAmount records
		/// the unscaled time then.
		/// </summary>
		float _kissAt = -1f;
		Vector3 _heartAt;
		internal bool First { get { return _plan.First; } }
		/// <summary>
		/// Audience stages need only the native set, the spouse clone and the celebrant. After
		/// Start, an owner stage stays available only while Cutscene.Active is set or Finished is
		/// true, so anything that clears the cutscene flag cuts it off.
		/// </summary>
		internal bool Available { get { return !_disposed && Source != null && WeddingNative.Here && _spouse != null && _celebrant != null && (!_owner || !_started || Cutscene.Active || Finished); } }
		internal bool Finished;
		internal bool Accepted;
		internal int Hearts;

		internal NpcWeddingStage(NpcWeddingPlan plan, string owner) {
			_plan = plan;
			_owner = plan.Owner == owner;
			Source = WeddingNative.Template;
			_local = Player.Instance;
			if (!_owner)
				_audienceFacing = WeddingAudience.Facing(plan.Members.FindIndex(m => m.Owner == owner) - 1);
			if (Source == null || _local == null)
				throw new InvalidOperationException("Native NPC wedding set is unavailable.");
			// Player 0 stands for the local player; any other value is looked up as a remote
			// avatar.
			_celebrant = plan.Members[0].Player == 0 ? _local : WeddingNative.Avatar(plan.Members[0].Player);
			if (_celebrant == null)
				throw new InvalidOperationException("The married player has not arrived.");
			_world = GameSave.Instance.CurrentWorld;
			_character = GameSave.CurrentCharacter;
			_ui = UIHandler.Instance;
			_uiVisible = _ui != null && !_ui.IsUIHidden;
			_camera = _local.Camera;
			_cameraEnabled = _camera != null && _camera.enabled;
			_localFacing = _local.facingDirection;
			_layers = _celebrant.AnimationLayers;
			_layersBefore = _layers == null ? default : _layers.transform.localPosition;
			_facing = _celebrant.facingDirection;
			_kissPose = new PlayerKissPose(_celebrant);
			// These marks feed the kiss contact points and the closeup; the shifts below move them
			// 0.2 units apart in opposite directions on x.
			_playerAt = WeddingNative.Location(Source, "playerLocation");
			_npcAt = WeddingNative.Location(Source, "marriedNPCLocation");
			_playerAt.x += .2f;
			_npcAt.x -= .2f;
			_set = WeddingNative.Field("weddingObjects").GetValue(Source) as GameObject;
			_setActive = _set != null && _set.activeSelf;
			foreach (FieldInfo slot in typeof(MarriageCutscene).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)) {
				if (slot.FieldType == typeof(NPCAI) && slot.Name != "marriedNPC")
					_slots.Add(slot);
			}
			// Ordinal sorting by name gives every client the same slot order whatever order
			// reflection returns, which keeps the guest bits aligned.
			_slots.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
			foreach (FieldInfo slot in _slots) {
				NPCAI npc = slot.GetValue(Source) as NPCAI;
				if (npc == null)
					continue;
				_actors.Add(new Actor { Npc = npc, Active = npc.gameObject.activeSelf, Interact = npc.canInteract });
				if (npc.OriginalName == plan.Spouse)
					_spouseSlot = slot;
			}
			// Fails when the spouse has no native actor, or when there are more slots than the 64
			// bits of the ulong guest mask.
			if (_spouseSlot == null || _slots.Count > 64)
				throw new InvalidOperationException("This NPC has no native wedding actor.");
			_original = (NPCAI)_spouseSlot.GetValue(Source);
			_npcBefore = (string)WeddingNative.Field("npcToMarry").GetValue(Source);
			_continue = NpcWeddingNative.Continue.GetValue(Source);
			foreach (string name in new[] { "npcTitle", "npcSpeech", "npcVows", "acceptedMarriage",
				"marriedNPC", "marriageQuest" }) {
				FieldInfo field = WeddingNative.Field(name);
				if (field != null)
					_nativeFields[field] = field.GetValue(Source);
			}
			_cam1 = CameraObject("cinCam01").activeSelf;
			_cam2 = CameraObject("cinCam02").activeSelf;
			_cinemas = new[] {
				CameraObject("cinCam01").GetComponent<Camera>(),
				CameraObject("cinCam02").GetComponent<Camera>()
			};
			_closeup = new WeddingCloseup(_cinemas[0], _playerAt, _npcAt);
			try {
				if (_set != null)
					_set.SetActive(true);
				foreach (Actor actor in _actors)
					actor.Npc.canInteract = false;
				if (_owner)
					NpcWeddingNative.HideGuests.Invoke(Source, null);
				// The clone is placed at the native marriedNPCLocation, not the shifted mark, and
				// takes the original's slot. The native routine therefore drives the clone while
				// the original stays hidden until Dispose puts it back.
				_spouse = UnityEngine.Object.Instantiate(_original, WeddingNative.Location(Source, "marriedNPCLocation"), Quaternion.identity);
				_spouse.name = "MelveLin Ceremony " + plan.Spouse;
				_spouse.Scene = "EventCenter";
				_spouse.temporary = true;
				_spouse.CanTurnInQuests = false;
				_spouse.watchingPlayer = false;
				_spouse.canInteract = false;
				_spouse.gameObject.SetActive(true);
				_spouseSlot.SetValue(Source, _spouse);
				_original.gameObject.SetActive(false);
				foreach (FieldInfo slot in _slots)
					_slotActors.Add(slot.GetValue(Source) as NPCAI);
				_spouse.GetWeddingAnimator();
				// Input and movement stay paused from construction. Start gives input back to the
				// owner and clears _inputDisabled so Dispose does not enable it twice.
				PlayerInput.DisableInput(Pause);
				_local.AddPauseObject(Pause);
				if (_uiVisible)
					_ui.HideAllUI(false, true);
				_local.facingDirection = _owner ? Direction.Up : _audienceFacing;
			} catch {
				// Dispose copes with partly built state through its null checks and _disposed
				// guard, then the exception is rethrown.
				Dispose();
				throw;
			}
		}

		GameObject CameraObject(string field) {
			return ((Component)WeddingNative.Field(field).GetValue(Source)).gameObject;
		}

		/// <summary>
		/// Runs only on the owner and only once. It refuses to start if another cutscene or
		/// dialogue is running, or if the pending spouse (first wedding) or current spouse no
		/// longer matches the plan. It then primes the native fields, resets the continue counter
		/// to 0 and registers this stage as the native owner before starting the wrapped routine.
		/// </summary>
		internal void Start() {
			if (!_owner || _started || !Available)
				return;
			if (Cutscene.Active || DialogueController.Instance.DialogueOnGoing)
				throw new InvalidOperationException("Your own event interrupted the ceremony.");
			if ((_plan.First ? NpcWeddingNative.PendingSpouse() : NpcWeddingNative.Spouse()) != _plan.Spouse)
				throw new InvalidOperationException("Your NPC wedding partner changed before the ceremony.");
			if (_plan.First)
				WeddingNative.Field("marriageQuest").SetValue(Source, _plan.Spouse + "MarriageQuest");
			WeddingNative.Field("npcToMarry").SetValue(Source, _plan.Spouse);
			NpcWeddingNative.Continue.SetValue(Source, 0u);
			_started = true;
			NpcWeddingNative.Owner = this;
			Cutscene.Active = true;
			_local.HidePetGraphics();
			PlayerInput.EnableInput(Pause);
			_inputDisabled = false;
			_routine = Source.StartCoroutine(RunRoutine((System.Collections.IEnumerator)NpcWeddingNative.Routine.Invoke(Source, null)));
		}

		/// <summary>
		/// Steps the native coroutine by hand so it can watch each yield. The first WaitForSeconds
		/// yielded during the kiss state (7), once hearts exist, is swapped for a 2-second wait,
		/// and this happens only once. The finally block disposes the native enumerator so its own
		/// cleanup runs when the routine ends or is stopped.
		/// </summary>
		System.Collections.IEnumerator RunRoutine(System.Collections.IEnumerator native) {
			bool extended = false;
			try {
				while (native.MoveNext()) {
					object step = native.Current;
					if (_spouse.animation == 7 && _kissAt < 0)
						_kissAt = Time.unscaledTime;
					if (!extended && _spouse.animation == 7 && Hearts > 0 && step is WaitForSeconds) {
						extended = true;
						step = new WaitForSeconds(2f);
					}
					yield return step;
				}
			} finally {
				IDisposable disposable = native as IDisposable;
				if (disposable != null)
					disposable.Dispose();
			}
		}

		internal bool Celebrant(Player player) {
			return _started && !_disposed && player == _celebrant;
		}

		/// <summary>
		/// Stores the point so the next Capture sends it as HeartAt.
		/// </summary>
		internal Vector3 PlaceHeart() {
			float progress = KissAmount();
			Vector3 own = PlayerKissPose.Contact(_playerAt, _npcAt, progress, true);
			Vector3 partner = PlayerKissPose.Contact(_npcAt, _playerAt, progress, true);
			_heartAt = PlayerKissPose.HeartAt(own, partner, progress, true);
			return _heartAt;
		}

		/// <summary>
		/// Returns null on audience stages, before Start, when unavailable, or when the cinema
		/// capture yields nothing.
		/// </summary>
		internal NpcWeddingFrame Capture() {
			if (!_owner || !_started || !Available)
				return null;
			float kiss = KissAmount();
			if (_kissAt >= 0)
				_closeup.Apply(Time.unscaledTime - _kissAt);
			BirthdayCinema cinema = BirthdayCinemaNative.CaptureWedding(_cinemas);
			if (cinema == null)
				return null;
			// With no animator the default state gives hash 0, which Apply treats as nothing to
			// replay.
			AnimatorStateInfo animation = _spouse.animator == null ? default : _spouse.animator.GetCurrentAnimatorStateInfo(0);
			ulong guests = 0;
			// Bit i is set when slot i's NPC is active; for example, only slots 0 and 2 shown
			// gives 0b101 = 5.
			for (int i = 0; i < _slotActors.Count; i++) {
				NPCAI guest = _slotActors[i];
				if (guest != null && guest.gameObject.activeInHierarchy)
					guests |= 1UL << i;
			}
			Vector3 own = PlayerKissPose.Contact(_playerAt, _npcAt, kiss, true);
			Vector3 partner = PlayerKissPose.Contact(_npcAt, _playerAt, kiss, true);
			return new NpcWeddingFrame {
				Cinema = cinema,
				NpcAt = partner,
				Facing = (byte)_spouse.FacingDirection,
				Animation = animation.fullPathHash,
				AnimationTime = animation.normalizedTime,
				PlayerAt = own,
				PlayerFacing = (byte)_celebrant.facingDirection,
				Guests = guests,
				Hearts = Hearts,
				Kiss = kiss,
				NpcState = _spouse.animation,
				HeartAt = _heartAt
			};
		}

		/// <summary>
		/// Audience only: replays one owner frame on the local copies of the guests, spouse,
		/// celebrant and cameras.
		/// </summary>
		internal void Apply(NpcWeddingFrame frame) {
			if (_owner || !Available)
				return;
			_local.facingDirection = _audienceFacing;
			_view = frame;
			for (int i = 0; i < _slotActors.Count; i++) {
				NPCAI guest = _slotActors[i];
				bool shown = (frame.Guests & (1UL << i)) != 0;
				// Toggles a guest only when its state differs from the mask, so unchanged frames
				// cause no SetActive calls.
				if (guest != null && guest.gameObject.activeSelf != shown)
					guest.gameObject.SetActive(shown);
			}
			_spouse.transform.position = frame.NpcAt;
			_spouse.FacingDirection = (Direction)frame.Facing;
			_spouse.canInteract = false;
			_spouse.animation = frame.NpcState;
			if (_spouse.animator != null && frame.Animation != 0 && _spouse.animator.HasState(0, frame.Animation)) {
				AnimatorStateInfo current = _spouse.animator.GetCurrentAnimatorStateInfo(0);
				// Restarts the animation only when the state differs or the time has drifted by
				// more than 0.25. For example, local 0.5 against frame 0.8 replays, but 0.6
				// against 0.8 keeps playing.
				if (current.fullPathHash != frame.Animation || Math.Abs(current.normalizedTime - frame.AnimationTime) > .25f)
					_spouse.animator.Play(frame.Animation, 0, frame.AnimationTime);
			}
			_celebrant.facingDirection = (Direction)frame.PlayerFacing;
			// Spawns a heart only when the count rises, so frames that repeat the same count add
			// no duplicates.
			if (frame.Hearts > Hearts) {
				Hearts = frame.Hearts;
				ParticleManager.Instance.InstantiateAnimation(SingletonBehaviour<Prefabs>.Instance.WeddingHeart, frame.HeartAt);
			}
			BirthdayCinemaNative.ApplyWedding(frame.Cinema);
		}

		/// <summary>
		/// The owner computes the kiss locally, while the audience uses the last applied frame and
		/// does nothing until one arrives. The layers are shifted by the gap between the contact
		/// point and the celebrant's position.
		/// </summary>
		internal void AfterLayers(PlayerAnimationLayers layers) {
			if (!Available || layers != _layers || !_owner && _view == null)
				return;
			float kiss = _owner ? KissAmount() : _view.Kiss;
			Vector3 own = _owner ? PlayerKissPose.Contact(_playerAt, _npcAt, kiss, true) : _view.PlayerAt;
			_layers.transform.position += own - _celebrant.transform.position;
			_kissPose.Apply(kiss, 1);
			if (_owner) {
				_spouse.transform.position = PlayerKissPose.Contact(_npcAt, _playerAt, kiss, true);
				if (_kissAt >= 0)
					_closeup.Apply(Time.unscaledTime - _kissAt);
			}
		}

		/// <summary>
		/// Returns 0 until the spouse is in state 7; after that, the time since the kiss began is
		/// mapped through WeddingFrame.
		/// </summary>
		float KissAmount() {
			if (_kissAt < 0) {
				if (_spouse.animation != 7)
					return 0f;
				_kissAt = Time.unscaledTime;
			}
			return PlayerKissPose.WeddingFrame(Time.unscaledTime - _kissAt);
		}

		/// <summary>
		/// Runs at most once. current is true only if the same world, character and player are
		/// still loaded, and only then are local view settings, dialogue and the cutscene flag
		/// restored.
		/// </summary>
		public void Dispose() {
			if (_disposed)
				return;
			_disposed = true;
			GameSave save = GameSave.Instance;
			bool current = save != null && ReferenceEquals(save.CurrentWorld, _world)
				&& ReferenceEquals(GameSave.CurrentCharacter, _character) && Player.Instance == _local;
			// Clears the native owner only if this stage is still the one registered.
			bool owner = NpcWeddingNative.Owner == this;
			if (owner)
				NpcWeddingNative.Owner = null;
			if (_routine != null && Source != null)
				Source.StopCoroutine(_routine);
			if (_inputDisabled)
				PlayerInput.EnableInput(Pause);
			if (_local != null)
				_local.RemovePauseObject(Pause);
			if (!_owner)
				BirthdayCinemaNative.Release();
			if (owner && current) {
				DialogueController.Instance.CancelDialogue();
				Cutscene.Active = false;
				_local.ShowPetGraphics();
			}
			if (Source != null) {
				if (_closeup != null)
					_closeup.Dispose();
				if (_spouseSlot != null)
					_spouseSlot.SetValue(Source, _original);
				WeddingNative.Field("npcToMarry").SetValue(Source, _npcBefore);
				NpcWeddingNative.Continue.SetValue(Source, _continue);
				foreach (KeyValuePair<FieldInfo, object> item in _nativeFields)
					item.Key.SetValue(Source, item.Value);
				CameraObject("cinCam01").SetActive(_cam1);
				CameraObject("cinCam02").SetActive(_cam2);
			}
			if (_spouse != null)
				UnityEngine.Object.Destroy(_spouse.gameObject);
			foreach (Actor actor in _actors) {
				if (actor.Npc != null) {
					actor.Npc.gameObject.SetActive(actor.Active);
					actor.Npc.canInteract = actor.Interact;
				}
			}
			if (_set != null)
				_set.SetActive(_setActive);
			if (_kissPose != null)
				_kissPose.Dispose();
			if (_layers != null)
				_layers.transform.localPosition = _layersBefore;
			if (current) {
				if (_celebrant != null)
					_celebrant.facingDirection = _facing;
				_local.facingDirection = _localFacing;
				if (_camera != null)
					_camera.enabled = _cameraEnabled;
				// Shows the UI again only if it was visible before, the handler is the same one,
				// and no other cutscene has taken over.
				if (_uiVisible && UIHandler.Instance == _ui && !Cutscene.Active)
					_ui.ShowAllUI(false);
			}
		}

		/// <summary>
		/// The active and interaction state that each native slot NPC had before the ceremony.
		/// </summary>
		sealed class Actor {
			internal NPCAI Npc;
			internal bool Active;
			internal bool Interact;
		}
	}
}
