// Stand-in for the game's non-player characters (Entity, AI, NPCAI, NPCManager, schedules); not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

namespace Wish
{
    public enum AIState { Idle, Walking, Pathing, Talking }

    public class Entity : MonoBehaviour
    {
        public Transform Graphics;
        public Renderer Renderer;

        protected virtual void Awake()
        {
            if (Graphics == null) Graphics = transform;
            if (Renderer == null) Renderer = GetComponentInChildren<Renderer>();
        }
    }

    // Moves toward a target or along a queued path at targetVelocity.
    public class AI : Entity
    {
        public Vector2 targetVelocity;
        public bool OverrideFacingDirection;
        public float moveSpeed = 2f;
        public List<Vector2> queuedPath;
        public UnityAction onFinishedQueuedPath;
        public List<Vector2> currentpath;
        protected Vector2? _target;
        protected Direction _facing = Direction.Down;

        protected virtual void Update()
        {
            HandleAI();
            Move();
            UpdateDepth();
        }

        // Path following: aims targetVelocity at the next point; reaching the last one ends the path.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleAI()
        {
            if (currentpath == null && queuedPath != null) { currentpath = queuedPath; queuedPath = null; }
            if (_target == null && currentpath != null && currentpath.Count > 0) { _target = currentpath[0]; currentpath.RemoveAt(0); }
            if (_target == null) return;
            Vector2 delta = _target.Value - (Vector2)transform.position;
            float speed = moveSpeed * SpeedMultiplier();
            if (delta.magnitude > speed * Time.deltaTime) { targetVelocity = delta.normalized * speed; return; }
            transform.position = new Vector3(_target.Value.x, _target.Value.y, transform.position.z);
            _target = null;
            targetVelocity = Vector2.zero;
            if (currentpath != null && currentpath.Count > 0) return;
            currentpath = null;
            UnityAction done = onFinishedQueuedPath; onFinishedQueuedPath = null;
            done?.Invoke();
            ReachedDestination();
        }

        // Applies targetVelocity and turns to face the way it moves.
        void Move()
        {
            if (targetVelocity == Vector2.zero) return;
            transform.position = transform.position + (Vector3)(targetVelocity * Time.deltaTime);
            if (!OverrideFacingDirection) UpdateFacingDirection(targetVelocity);
        }

        protected virtual float SpeedMultiplier() => 1f;
        protected virtual void ReachedDestination() { }

        // Depth follows height: lower on screen is drawn in front.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateDepth()
        {
            Vector3 p = transform.position;
            transform.position = new Vector3(p.x, p.y, p.y * 0.01f);
        }

        private void UpdateFacingDirection(Vector2 direction)
        {
            if (direction == Vector2.zero) return;
            _facing = Mathf.Abs(direction.x) > Mathf.Abs(direction.y) ? (direction.x > 0 ? Direction.Right : Direction.Left) : (direction.y > 0 ? Direction.Up : Direction.Down);
        }
    }

    public class PathDescription
    {
        public Vector2 location;
        public string sceneToLoadString;
        public bool teleport;
        public UnityAction action;
    }

    public class NPCPathDescription
    {
        public float hour;
        public List<PathDescription> path = new List<PathDescription>();
        public Direction endFacingDirection = Direction.Down;
        public int endAnimatorLayer;
    }

    public class NPCPath : ScriptableObject
    {
        public int priority;
        public List<NPCPathDescription> paths = new List<NPCPathDescription>();
        public List<Progress> characterProgressTokens = new List<Progress>();
        public List<Progress> worldProgressTokens = new List<Progress>();
    }

    // An NPC's schedules; the qualifying one is the highest-priority path whose progress tokens are all set.
    public class NPCWalkCycle : MonoBehaviour
    {
        public List<NPCPath> npcPaths = new List<NPCPath>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NPCPath GetQualifyingNPCPath()
        {
            NPCPath best = null;
            GameSave save = SingletonBehaviour<GameSave>.Instance;
            foreach (NPCPath path in npcPaths)
            {
                if (path == null || best != null && path.priority < best.priority) continue;
                bool ok = true;
                if (save != null)
                {
                    foreach (Progress p in path.characterProgressTokens) if (p != null && !save.GetProgressBoolCharacter(p.progressID)) ok = false;
                    foreach (Progress p in path.worldProgressTokens) if (p != null && !save.GetProgressBoolWorld(p.progressID)) ok = false;
                }
                if (ok) best = path;
            }
            return best;
        }
    }

    public class NPCQuestIcons : MonoBehaviour
    {
        private GameObject questReadyIcon;
        private GameObject questCompleteIcon;

        void Awake()
        {
            questReadyIcon = new GameObject("QuestReady"); questReadyIcon.transform.SetParent(transform, false); questReadyIcon.SetActive(false);
            questCompleteIcon = new GameObject("QuestComplete"); questCompleteIcon.transform.SetParent(transform, false); questCompleteIcon.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NoQuest() { Show(false, false); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QuestReady() { Show(true, false); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QuestComplete() { Show(false, true); }

        void Show(bool ready, bool complete)
        {
            if (questReadyIcon != null) questReadyIcon.SetActive(ready);
            if (questCompleteIcon != null) questCompleteIcon.SetActive(complete);
        }
    }

    public class NPCAI : AI, IInteractable
    {
        private NPCQuestIcons questIcons;
        private NPCWalkCycle _walkCycle;
        private RuntimeAnimatorController _defaultController;
        private RuntimeAnimatorController _seasonController;
        private RuntimeAnimatorController _weddingController;
        private int _originalLayer;
        private bool _oneLinersOnly;
        private bool _animationPermanent;

        public string NPCName;
        public string KeyNPCName;
        public string OriginalName;
        public string ActualNPCName;
        public string Scene;
        public Sprite Bust;
        public Vector2 _bustOffset;
        public float _moveSpeedMultiplier = 1f;
        public int _pathMoveSpeed = 2;
        public bool _talking;
        public bool _walkingTalk;
        public bool temporary;
        public bool Romanceable;
        public bool canInteract = true;
        public bool CanMove = true;
        public bool CanTurnInQuests = true;
        public bool freezeMovementAnimation;
        public bool watchingPlayer;
        public int animation;
        public int layer;
        public Animator animator;
        public NPCPath NPCPath;
        public UnityAction onDestinationReached;
        public LocalizedDialogueTree dialogueTree;
        public bool Active => gameObject.activeInHierarchy && enabled;
        public AIState AIState { get; private set; } = AIState.Idle;
        public string LocalizedActualNPCName => LocalizeText.TranslateText("NPCName_" + (ActualNPCName ?? NPCName), ActualNPCName ?? NPCName);
        public Direction FacingDirection { get => _facing; set => _facing = value; }
        private List<string> _interactionText = new List<string> { "Talk" };

        protected override void Awake()
        {
            base.Awake();
            if (OriginalName == null) OriginalName = NPCName ?? name;
            if (NPCName == null) NPCName = OriginalName;
            if (ActualNPCName == null) ActualNPCName = NPCName;
            if (animator == null) animator = GetComponentInChildren<Animator>();
            if (animator != null) _defaultController = animator.runtimeAnimatorController;
            questIcons = GetComponentInChildren<NPCQuestIcons>();
            _walkCycle = GetComponent<NPCWalkCycle>();
            _originalLayer = layer;
        }

        public virtual InteractionInfo InteractionPoint
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => new InteractionInfo { transform = transform, interactionPoint = transform.position + new Vector3(0f, 1f, 0f), canInteract = canInteract && !_talking, interactionText = new List<string>(_interactionText) };
        }

        // Talking: the NPC stops, its dialogue tree is read in and opens at the greeting node "00".
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interact(int interactType)
        {
            if (!canInteract || _talking) return;
            _talking = true;
            targetVelocity = Vector2.zero;
            SetAIState(AIState.Talking);
            if (dialogueTree == null) return;
            dialogueTree.ParseTextAsset(_oneLinersOnly ? DialogueDataType.OneLiner : DialogueDataType.Default);
            dialogueTree.Talk("00", false, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndInteract(int interactType)
        {
            if (!_talking) return;
            _talking = false;
            _walkingTalk = false;
            SetAIState(AIState.Idle);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdateOLD()
        {
            if (questIcons == null) return;
            if (dialogueTree != null && dialogueTree.readyToTurnInQuest) questIcons.QuestComplete();
            else questIcons.NoQuest();
        }

        protected override void Update()
        {
            FixedUpdateOLD();
            if (!CanMove || _talking) { targetVelocity = Vector2.zero; return; }
            base.Update();
        }

        protected override float SpeedMultiplier() => _moveSpeedMultiplier * _pathMoveSpeed / 2f;
        protected override void ReachedDestination()
        {
            SetAIState(AIState.Idle);
            UnityAction reached = onDestinationReached;
            onDestinationReached = null;
            reached?.Invoke();
        }

        public void SetAIState(AIState state) { AIState = state; if (state == AIState.Idle) targetVelocity = Vector2.zero; }

        public void SetTarget(Vector2 target, float delay)
        {
            currentpath = null; queuedPath = null;
            _target = target;
            SetAIState(AIState.Walking);
        }

        public void CancelPath()
        {
            currentpath = null; queuedPath = null; onFinishedQueuedPath = null; _target = null;
            SetAIState(AIState.Idle);
        }

        // Walks the path's locations in order; onComplete runs at the last one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFullPath(List<PathDescription> path, UnityAction onComplete, float startTime, bool teleportToStart)
        {
            CancelPath();
            if (path == null || path.Count == 0) { onComplete?.Invoke(); return; }
            if (teleportToStart) transform.position = new Vector3(path[0].location.x, path[0].location.y, transform.position.z);
            currentpath = new List<Vector2>();
            foreach (PathDescription p in path) if (p != null) currentpath.Add(p.location);
            Scene = path[path.Count - 1].sceneToLoadString ?? Scene;
            onFinishedQueuedPath = onComplete;
            SetAIState(AIState.Pathing);
        }

        public void GeneratePath()
        {
            if (_walkCycle != null) NPCPath = _walkCycle.GetQualifyingNPCPath();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GenerateRandomQuest(bool force)
        {
            return dialogueTree != null && (force || CanTurnInQuests) && dialogueTree.questToTurnIn != null;
        }

        public void QuestNotReadyToTurnIn() { if (dialogueTree != null) dialogueTree.QuestNotReadyToTurnIn(); }

        public void SetAnimationStatePermanent(int state, Direction direction)
        {
            animation = state;
            _facing = direction;
            _animationPermanent = true;
            if (animator != null) animator.SetInteger("State", state);
        }

        public void SetLayer(int newLayer, bool permanent) { layer = newLayer; if (permanent) _originalLayer = newLayer; }
        public void SetToOriginalLayer() { layer = _originalLayer; }
        public void SetOneLinersOnly() { _oneLinersOnly = true; }

        public void GetSeasonalControllers() { _seasonController = _defaultController; }
        public void LoadSeasonAnimators() { if (animator != null && _seasonController != null) animator.runtimeAnimatorController = _seasonController; }
        public void GetWeddingAnimator() { if (animator != null && _weddingController != null) animator.runtimeAnimatorController = _weddingController; }
    }

    public class NPCInteractable : Entity
    {
        public string NPCName;
        public string KeyNPCName;
    }

    public class Inspectable : Entity
    {
        public bool isNPC;
    }

    public class NPCManager : SingletonBehaviour<NPCManager>
    {
        private List<NPCAI> _npcPrefabs = new List<NPCAI>();
        public Dictionary<string, NPCAI> _npcs = new Dictionary<string, NPCAI>();
        public List<NPCAI> _npcsList = new List<NPCAI>();
        private readonly List<NPCAI> _priority = new List<NPCAI>();
        public bool ShowNPCs = true;

        // Host/test helper: lists an NPC prefab, as the game's NPC catalogue holds it.
        public void AddPrefab(NPCAI prefab) { if (prefab != null && !_npcPrefabs.Contains(prefab)) _npcPrefabs.Add(prefab); }

        // Host/test helper: registers a spawned NPC under its original name.
        public void AddNPC(NPCAI npc)
        {
            if (npc == null) return;
            if (!npc.temporary) _npcs[npc.OriginalName ?? npc.name] = npc;
            if (!_npcsList.Contains(npc)) _npcsList.Add(npc);
        }

        public NPCAI GetNPC(string name)
        {
            if (name == null) return null;
            foreach (NPCAI npc in _npcsList) if (npc != null && (npc.NPCName == name || npc.OriginalName == name)) return npc;
            return null;
        }

        public void DestroyTemporaryNPC(NPCAI npc)
        {
            if (npc == null || !npc.temporary) return;
            _npcsList.Remove(npc);
            _priority.Remove(npc);
            Destroy(npc.gameObject);
        }

        public NPCAI GetRealNPC(string name) => name != null && _npcs.TryGetValue(name, out NPCAI npc) ? npc : null;

        public void PrioritizeNPCUpdate(NPCAI npc) { if (npc != null && !_priority.Contains(npc)) _priority.Insert(0, npc); }

        public void StartNPCPath(NPCAI npc)
        {
            if (npc == null || npc.NPCPath == null) return;
            float hour = CurrentHour();
            NPCPathDescription current = null;
            foreach (NPCPathDescription d in npc.NPCPath.paths) if (d != null && d.hour <= hour) current = d;
            if (current != null) SetNPCPath(npc, current, hour);
        }

        static float CurrentHour() { DayCycle day = DayCycle.Instance; return day != null ? day.Time.Hour + day.Time.Minute / 60f : 6f; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetNPCPath(NPCAI npc, NPCPathDescription path, float hour)
        {
            if (npc == null || path == null) return;
            npc.SetFullPath(path.path, () => { npc.SetAnimationStatePermanent(npc.animation, path.endFacingDirection); npc.SetLayer(path.endAnimatorLayer, false); }, hour, false);
        }

        public void ManageGraphicsForAllNormalNPC()
        {
            string scene = ScenePortalManager.ActiveSceneName;
            foreach (NPCAI npc in _npcs.Values) if (npc != null) ManageGraphicsForNPC(npc, scene, HouseRomanceRooms.GetMarriedNPCFromHouse());
        }

        // An NPC is shown only in the scene it is in (and only while NPCs are shown).
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ManageGraphicsForNPC(NPCAI npc, string activeSceneName, string marriedNPCInHouse)
        {
            if (npc == null || npc.Graphics == null) return;
            npc.Graphics.gameObject.SetActive(ShowNPCs && (npc.Scene == null || npc.Scene == activeSceneName));
        }
    }
}
