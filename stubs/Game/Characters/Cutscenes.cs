// Stand-in for the game's cutscenes and events (Cutscene, wedding and birthday scenes, cameras); not the game's code.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Wish
{
    public class CinematicCamera : MonoBehaviour { }

    // A scripted scene: Begin runs SceneRoutine as a coroutine; Active while it runs.
    public class Cutscene : MonoBehaviour
    {
        public static bool Active;
        public static bool DelayedStart;
        public static bool InInstancedCustcene;
        public static bool WithinMultipartCutscene;
        private uint _continue;
        private Coroutine _routine;

        public bool Running => _routine != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Begin()
        {
            Active = true;
            _continue = 0;
            _routine = StartCoroutine(Run());
        }

        IEnumerator Run()
        {
            IEnumerator scene = SceneRoutine();
            while (scene != null && scene.MoveNext()) yield return scene.Current;
            _routine = null;
            End();
        }

        protected virtual IEnumerator SceneRoutine() { yield break; }

        // Host/test helper: the player's "continue" press that a waiting scene counts.
        public void ContinueScene() { _continue++; }
        protected bool ContinuePressed() { if (_continue == 0) return false; _continue--; return true; }

        protected virtual void End() { Active = false; }
    }

    // The wedding: the couple at their marks, guests' one-liners, then Complete.
    public class MarriageCutscene : Cutscene
    {
        private GameObject weddingObjects;
        private CinematicCamera cinCam01;
        private CinematicCamera cinCam02;
        private PathDescription playerLocation = new PathDescription();
        private PathDescription marriedNPCLocation = new PathDescription();
        private NPCAI bernard;
        private NPCAI marriedNPC;
        private string npcToMarry;
        private string marriageQuest;
        private bool acceptedMarriage;
        private string npcTitle;
        private string npcSpeech;
        private string npcVows;
        // The villagers standing in the set (its NPC children), one field each as the scene holds them.
        private NPCAI villager1, villager2, villager3, villager4;
        private readonly List<NPCAI> _guests = new List<NPCAI>();

        public bool Completed { get; private set; }

        // The set, the cameras and the villagers standing in it are objects of the event room, there from its start.
        void Awake()
        {
            BuildSet();
            NPCAI[] villagers = GetComponentsInChildren<NPCAI>(true);
            villager1 = villagers.Length > 0 ? villagers[0] : null; villager2 = villagers.Length > 1 ? villagers[1] : null;
            villager3 = villagers.Length > 2 ? villagers[2] : null; villager4 = villagers.Length > 3 ? villagers[3] : null;
        }

        // Host/test helper: who is being married and where the two stand (marks in this cutscene's scene).
        public void Setup(string npcName, Vector2 playerSpot, Vector2 npcSpot)
        {
            npcToMarry = npcName;
            marriageQuest = npcName + "MarriageQuest";
            playerLocation.location = playerSpot;
            marriedNPCLocation.location = npcSpot;
            playerLocation.sceneToLoadString = marriedNPCLocation.sceneToLoadString = gameObject.scene.name;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            if (weddingObjects == null) BuildSet();
            NPCManager manager = NPCManager.Instance;
            if (manager != null && npcToMarry != null) marriedNPC = manager.GetRealNPC(npcToMarry);
            if (manager != null) bernard = manager.GetRealNPC("Bernard");
            _guests.Clear();
            foreach (NPCAI guest in GetComponentsInChildren<NPCAI>(true)) if (guest != marriedNPC && guest != bernard) _guests.Add(guest);
            Begin();
        }

        // The set (shown while the ceremony plays) and its two cameras.
        void BuildSet()
        {
            weddingObjects = new GameObject("WeddingObjects"); weddingObjects.transform.SetParent(transform, false); weddingObjects.SetActive(false);
            cinCam01 = MakeCamera("cinCam01");
            cinCam02 = MakeCamera("cinCam02");
        }

        CinematicCamera MakeCamera(string name)
        {
            GameObject o = new GameObject(name);
            o.transform.SetParent(transform, false);
            o.AddComponent<UnityEngine.Camera>();
            o.SetActive(false);
            return o.AddComponent<CinematicCamera>();
        }

        protected override IEnumerator SceneRoutine()
        {
            weddingObjects.SetActive(true);
            // The spouse is the set's villager of that name when the set holds one.
            foreach (NPCAI villager in new[] { villager1, villager2, villager3, villager4 }) if (villager != null && villager.OriginalName == npcToMarry) marriedNPC = villager;
            if (Player.Instance != null) Player.Instance.SetPosition(playerLocation.location, true);
            if (marriedNPC != null) marriedNPC.transform.position = new Vector3(marriedNPCLocation.location.x, marriedNPCLocation.location.y, 0f);
            SetNPCOneLiners();
            while (!ContinuePressed()) yield return null;
            acceptedMarriage = true;
            // The kiss: the spouse's kiss animation (7), the player's kiss emote (5) and a heart between the two.
            if (marriedNPC != null) marriedNPC.animation = 7;
            if (Player.Instance != null) Player.Instance.Emote(5);
            if (ParticleManager.Instance != null && Prefabs.Instance != null) ParticleManager.Instance.InstantiateAnimation(Prefabs.Instance.WeddingHeart, (playerLocation.location + marriedNPCLocation.location) / 2f);
            yield return new WaitForSeconds(1f);
            HideNPCS();
            Complete();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetNPCOneLiners()
        {
            foreach (NPCAI guest in _guests) if (guest != null) guest.SetOneLinersOnly();
        }

        private void HideNPCS()
        {
            foreach (NPCAI guest in _guests) if (guest != null) guest.gameObject.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Complete()
        {
            Completed = true;
            if (acceptedMarriage && npcToMarry != null && GameSave.Instance != null) {
                GameSave.Instance.SetProgressStringCharacter("MarriedWith", npcToMarry);
                GameSave.Instance.SetProgressBoolCharacter("Married", true);
                GameSave.Instance.SetProgressBoolCharacter("MarriedTo" + npcToMarry, true);
            }
            if (weddingObjects != null) weddingObjects.SetActive(false);
            Active = false;
        }
    }

    // The married couple's night: both walk to bed and the spouse says a one-liner.
    public class MarriageOvernightCutscene : Cutscene
    {
        private CinematicCamera cinCam1;
        private List<PathDescription> playerPath = new List<PathDescription>();
        private List<PathDescription> npcPath = new List<PathDescription>();
        private string spouseName;

        // Whose night it is (the bed sets it when a married player goes to sleep).
        internal void SetSpouse(string name) { spouseName = name; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string PickOneLiner()
        {
            if (spouseName == null) return "";
            string key = "MarriageOvernight." + spouseName + ".OL0" + Random.Range(1, 4);
            return LocalizeText.TranslateText(key, "Goodnight.");
        }

        protected override IEnumerator SceneRoutine()
        {
            NPCAI spouse = NPCManager.Instance != null ? NPCManager.Instance.GetRealNPC(spouseName) : null;
            if (spouse != null && npcPath.Count > 0) spouse.SetFullPath(npcPath, null, 0f, false);
            string line = PickOneLiner();
            if (DialogueController.Instance != null)
                DialogueController.Instance.PushDialogue(new DialogueNode { dialogueText = new List<string> { line } }, null, true, false);
            yield return null;
        }
    }

    // The birthday surprise: the player is taken to the tavern, where the party is set up, and is greeted there.
    public class PlayerBirthdaySurpriseCutscene : Cutscene
    {
        private CinematicCamera cinCam1;
        private CinematicCamera cinCam2;
        private PlayerBirthdayController party;
        private NPCAI lucia;

        protected override IEnumerator SceneRoutine()
        {
            bool arrived = false;
            if (cinCam1 == null)
            {
                GameObject o = new GameObject("cinCam1");
                o.transform.position = new Vector3(271.38f, 327f, -10f);
                o.AddComponent<UnityEngine.Camera>().depth = 1f;
                cinCam1 = o.AddComponent<CinematicCamera>();
                o.SetActive(false);
            }
            yield return null;
            ScenePortalManager.Instance.ChangeScene(new Vector2(271.38f, 325.92f), "BirthdayTavern", () => arrived = true, null, () =>
            {
                if (party == null) party = new GameObject("BirthdayParty").AddComponent<PlayerBirthdayController>();
                party.Initialize();
                if (lucia == null) { lucia = new GameObject("Lucia").AddComponent<NPCAI>(); lucia.Scene = "BirthdayTavern"; }
                lucia.transform.position = new Vector3(272f, 326.5f, 0f);
            }, SceneFadeType.Fade, 1f);
            while (!arrived) yield return null;
            // The greeting is seen through the scene's camera, over the room.
            cinCam1.gameObject.SetActive(true);
            DialogueController dialogue = DialogueController.Instance;
            if (dialogue != null)
            {
                dialogue.PushDialogue(new DialogueNode { dialogueText = new List<string> { "Surprise! Happy birthday!" } });
                while (dialogue.DialogueOnGoing) yield return null;
            }
            cinCam1.gameObject.SetActive(false);
        }
    }

    // The birthday party at the tavern.
    public class PlayerBirthdayController : MonoBehaviour
    {
        public static PlayerBirthdayController Instance;
        public GameObject npcsSurpriseGO;
        public GameObject npcsPreCakeGO;
        public GameObject npcsDuringCakeGO;
        public GameObject npcsDuringPinataGO;
        private Animator cakeAnim;
        private Transform pinata;
        private int _stage;
        private bool _presentGiven;

        public int Stage => _stage;
        public bool PresentGiven => _presentGiven;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            Instance = this;
            _stage = 0;
            if (npcsSurpriseGO == null) npcsSurpriseGO = Group("Surprise");
            if (npcsPreCakeGO == null) npcsPreCakeGO = Group("PreCake");
            if (npcsDuringCakeGO == null) npcsDuringCakeGO = Group("DuringCake");
            if (npcsDuringPinataGO == null) npcsDuringPinataGO = Group("DuringPinata");
            if (cakeAnim == null) { GameObject cake = new GameObject("Cake"); cake.transform.SetParent(transform, false); cakeAnim = cake.AddComponent<Animator>(); }
            if (pinata == null) { GameObject p = new GameObject("Pinata"); p.transform.SetParent(transform, false); p.SetActive(false); pinata = p.transform; }
            ShowStage();
        }

        GameObject Group(string name)
        {
            GameObject o = new GameObject(name);
            o.transform.SetParent(transform, false);
            return o;
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        void ShowStage()
        {
            if (npcsSurpriseGO != null) npcsSurpriseGO.SetActive(_stage == 0);
            if (npcsPreCakeGO != null) npcsPreCakeGO.SetActive(_stage == 1);
            if (npcsDuringCakeGO != null) npcsDuringCakeGO.SetActive(_stage == 2);
            if (npcsDuringPinataGO != null) npcsDuringPinataGO.SetActive(_stage == 3);
            if (pinata != null) pinata.gameObject.SetActive(_stage == 3);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (Instance != this || _stage >= 3) return;
            if (PlayerInput.GetButtonDown(Button.Interact, false)) { _stage++; ShowStage(); if (_stage == 3) StartGame(); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartGame()
        {
            _stage = 3;
            ShowStage();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GivePresent()
        {
            _presentGiven = true;
        }
    }

    // The trigger at the party room's door.
    public class PlayerBirthdayExitEvent : MonoBehaviour
    {
        public bool Exited { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnTriggerEnter2D(Collider2D collider)
        {
            Player p = collider != null ? collider.GetComponent<Player>() : null;
            if (p != null && p.IsOwner) ExitEvent();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ExitEvent()
        {
            Exited = true;
            if (PlayerBirthdayController.Instance != null) PlayerBirthdayController.Instance.enabled = false;
        }
    }

    // The statue of the town's founder that appears for a wedding.
    public class SunHavenTownQuestManager : MonoBehaviour
    {
        private NPCAI bernardWedding;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SpawnBernardWedding(int x, int y)
        {
            GameObject o = new GameObject("Bernard");
            o.transform.position = new Vector3(x, y, 0f);
            bernardWedding = o.AddComponent<NPCAI>();
            bernardWedding.NPCName = bernardWedding.OriginalName = "Bernard";
            bernardWedding.temporary = true;
            if (NPCManager.Instance != null) NPCManager.Instance.AddNPC(bernardWedding);
        }

        // Host/test helper: places the statue.
        public void Spawn(int x, int y) { SpawnBernardWedding(x, y); }
    }
}
