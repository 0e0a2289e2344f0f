/*
 * Walks the active scene's transform hierarchy a little at a time across frames and records what
 * it finds. Entities go into the typed lists, and renderers, decoration building names and
 * entrances go to SceneWorldReader. Tick is meant to be called every frame. It does nothing on a
 * second call in the same frame, then prunes destroyed entries. If no pass is running and the
 * two-second cooldown has passed, it snapshots the scene roots. It then calls Step until the step
 * or time budget runs out. Each Cursor on the explicit stack carries context (owner, source,
 * building, skip flag) that children inherit. InvalidateCache resets all of this state and the
 * dependent caches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MelveLin
{
    internal static class SceneTargets
    {
        // Upper bounds for a single frame so inspecting geometry keeps its
        // frame budget.
        internal const int MaxStepsPerFrame = 128;

        /// <summary>
        /// Measured by Timer from the start of Tick, so pruning time also counts against this
        /// budget.
        /// </summary>
        private const double BudgetMilliseconds = 0.35;

        /// <summary>
        /// Snapshot of the active scene's roots taken when a pass starts; _nextRoot is the index of
        /// the next root to push.
        /// </summary>
        private static readonly List<UnityEngine.GameObject> Roots = new List<UnityEngine.GameObject>(64);
        /// <summary>
        /// Shared buffer refilled by GetComponents for each visited node; its contents only hold
        /// for the Step call that filled it.
        /// </summary>
        private static readonly List<UnityEngine.Component> Components = new List<UnityEngine.Component>(16);
        /// <summary>
        /// Depth-first traversal state; the last element is the node currently being worked on.
        /// </summary>
        private static readonly List<Cursor> Stack = new List<Cursor>(64);
        /// <summary>
        /// Guards against adding the same entity again on later passes; Prune removes destroyed
        /// entities so the set does not keep them.
        /// </summary>
        private static readonly HashSet<Wish.Entity> Known = new HashSet<Wish.Entity>();
        private static readonly Stopwatch Timer = new Stopwatch();

        /// <summary>
        /// Decorations are added to both Decorations and Props, so Props is a superset of
        /// Decorations.
        /// </summary>
        internal static readonly List<Wish.Decoration> Decorations = new List<Wish.Decoration>(256);
        internal static readonly List<Wish.Entity> Props = new List<Wish.Entity>(256);
        internal static readonly List<Wish.NPCAI> Walkers = new List<Wish.NPCAI>(32);
        internal static readonly List<Wish.NPCInteractable> Stationary = new List<Wish.NPCInteractable>(32);

        private static int _nextRoot;
        private static bool _running;
        private static float _nextPass;
        private static int _lastFrame = -1;
        /// <summary>
        /// Round-robin positions for Prune, one per list, kept between frames so each frame resumes
        /// where the last one stopped.
        /// </summary>
        private static int _pruneDecoration, _pruneProp, _pruneWalker, _pruneStationary;

        internal static int LastStepCount { get; private set; }

        /// <summary>
        /// Clears every list, the stack and the pass state, so the next Tick starts a fresh pass at
        /// once (_nextPass = 0).
        /// </summary>
        internal static void InvalidateCache()
        {
            Roots.Clear(); Stack.Clear(); Components.Clear(); Known.Clear();
            Decorations.Clear(); Props.Clear(); Walkers.Clear(); Stationary.Clear();
            SceneWorldReader.InvalidateCache();
            BuildingNames.InvalidateCache();
            EnvironmentNames.InvalidateCache();
            FlooringNames.InvalidateCache();
            InteriorNames.InvalidateCache();
            InteriorContext.InvalidateCache();
            _nextRoot = 0; _lastFrame = -1; _running = false; _nextPass = 0;
            _pruneDecoration = _pruneProp = _pruneWalker = _pruneStationary = 0;
            LastStepCount = 0;
        }

        internal static void Tick()
        {
            // Makes extra calls within one frame no-ops, so the step budget is spent at most once
            // per frame.
            if (_lastFrame == UnityEngine.Time.frameCount)
                return;

            _lastFrame = UnityEngine.Time.frameCount;
            LastStepCount = 0;
            Timer.Restart();

            // Each Prune call looks at no more than 8 entries, which keeps removal cost bounded
            // however long the lists grow.
            Prune(Decorations, ref _pruneDecoration);
            Prune(Props, ref _pruneProp);
            Prune(Walkers, ref _pruneWalker);
            Prune(Stationary, ref _pruneStationary);
            SceneWorldReader.Prune();

            // A new pass begins only after the previous one finished and its cooldown ended; a
            // running pass resumes from the saved stack.
            if (!_running)
            {
                if (UnityEngine.Time.unscaledTime < _nextPass)
                    return;

                var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                Roots.Clear();
                if (Roots.Capacity < scene.rootCount)
                    Roots.Capacity = scene.rootCount;
                scene.GetRootGameObjects(Roots);
                _nextRoot = 0; _running = true;
            }

            // LastStepCount also counts the final step that reports the pass is over, so it can
            // reach 128 even when the pass ends exactly on that step.
            while (LastStepCount < MaxStepsPerFrame && Timer.Elapsed.TotalMilliseconds < BudgetMilliseconds)
            {
                LastStepCount++;
                if (!Step())
                {
                    _running = false;
                    // Cooldown uses unscaled time, so pausing or changing the time scale does not
                    // stretch the wait between passes.
                    _nextPass = UnityEngine.Time.unscaledTime + 2f;
                    break;
                }
            }
        }

        /// <summary>
        /// Does one unit of work per call. It either pushes the next root, makes the first visit to
        /// the top node (Child == -1), pushes the top node's next child, or pops a finished node.
        /// It returns false only when the stack is empty and every root has been taken.
        /// </summary>
        private static bool Step()
        {
            if (Stack.Count == 0)
            {
                if (_nextRoot >= Roots.Count)
                    return false;

                var root = Roots[_nextRoot++];
                if (root != null)
                    Stack.Add(new Cursor(root.transform));
                return true;
            }

            int top = Stack.Count - 1;
            var c = Stack[top];
            // A destroyed node is popped along with everything beneath it that was not visited
            // yet.
            if (c.Node == null) { Stack.RemoveAt(top); return true; }

            // First visit: the components are read once, and then Child moves to 0 so later steps
            // walk the children.
            if (c.Child < 0)
            {
                c.Node.GetComponents(Components);
                string spriteName = null;
                UnityEngine.Collider2D interactionZone = null;
                Wish.ScenePortalSpot entrance = null;
                for (int index = 0; index < Components.Count; index++)
                {
                    var component = Components[index];
                    var entity = component as Wish.Entity;
                    // A node's own entity replaces the inherited Owner; with several entities on
                    // one node, the last one in component order wins.
                    if (entity != null) { Add(entity); c.Owner = entity; }
                    if (component is Wish.IInteractable || component is Wish.Inspectable ||
                        component is Wish.ScenePortalSpot || component is Wish.Sign || component is Wish.Building)
                        c.Source = component;
                    // Once set, SkipVisuals stays true for this node and is copied to every
                    // descendant, so their renderers are never observed.
                    if (component is UnityEngine.Canvas || component is Wish.Player || component is Wish.Placeable ||
                        component is Wish.NPCAI || component is Wish.NPCInteractable)
                        c.SkipVisuals = true;
                    // Both sprite checks overwrite spriteName, so the last component in the list
                    // that carries a sprite decides the name.
                    var mesh = component as Wish.MeshGenerator;
                    if (mesh != null && mesh.sprite != null)
                        spriteName = mesh.sprite.name;
                    var spriteRenderer = component as UnityEngine.SpriteRenderer;
                    if (spriteRenderer != null && spriteRenderer.sprite != null)
                        spriteName = spriteRenderer.sprite.name;
                    if (component is UnityEngine.Collider2D)
                        interactionZone = (UnityEngine.Collider2D)component;
                    if (component is Wish.ScenePortalSpot)
                        entrance = (Wish.ScenePortalSpot)component;
                }
                if (!c.SkipVisuals)
                {
                    // A name that maps to a building replaces the inherited Building; a null
                    // result keeps the value inherited from the parent.
                    string building = BuildingNames.FromRoot(c.Node.gameObject.name);
                    if (building != null)
                        c.Building = building;
                    // Runs before the renderers are observed. A null c.Building makes
                    // SceneWorldReader drop any mapping this decoration had from an earlier pass.
                    for (int index = 0; index < Components.Count; index++)
                    {
                        var decoration = Components[index] as Wish.Decoration;
                        if (decoration != null)
                            SceneWorldReader.ObserveBuildingOwner(decoration, c.Building);
                    }
                    for (int index = 0; index < Components.Count; index++)
                    {
                        var renderer = Components[index] as UnityEngine.Renderer;
                        if (renderer != null)
                            SceneWorldReader.Observe(renderer, c.Owner, c.Source, spriteName, c.Building);
                    }
                    if (entrance != null)
                        SceneWorldReader.ObserveEntrance(entrance, interactionZone);
                }
                // Cursor is a struct, so the changed copy must be written back; otherwise the node
                // would keep Child == -1 and be visited again forever.
                c.Child = 0; Stack[top] = c;
            }
            else if (c.Child < c.Node.childCount)
            {
                // Child is advanced and stored before pushing, so the same child is not pushed
                // twice when this node is on top again.
                var child = c.Node.GetChild(c.Child++);
                Stack[top] = c;
                Stack.Add(new Cursor(child)
                {
                    Owner = c.Owner, Source = c.Source, Building = c.Building, SkipVisuals = c.SkipVisuals
                });
            }
            else Stack.RemoveAt(top);
            return true;
        }

        /// <summary>
        /// Value type held in Stack. Child is -1 before the first visit, then the index of the next
        /// child to push; the node pops once Child reaches childCount.
        /// </summary>
        private struct Cursor
        {
            internal UnityEngine.Transform Node;
            internal int Child;
            internal Wish.Entity Owner;
            internal UnityEngine.Component Source;
            internal string Building;
            internal bool SkipVisuals;
            internal Cursor(UnityEngine.Transform node)
            {
                Node = node; Child = -1;
                Owner = null; Source = null; Building = null; SkipVisuals = false;
            }
        }

        /// <summary>
        /// Tracks only Decoration, NPCAI and NPCInteractable instances and objects whose exact type
        /// is Entity; other Entity subclasses are ignored. Known.Add returning false rejects
        /// duplicates.
        /// </summary>
        private static void Add(Wish.Entity entity)
        {
            if (entity == null ||
                (!(entity is Wish.Decoration) && !(entity is Wish.NPCAI) && !(entity is Wish.NPCInteractable) &&
                 entity.GetType() != typeof(Wish.Entity)) || !Known.Add(entity))
                return;

            var decoration = entity as Wish.Decoration;
            if (decoration != null)
            {
                Decorations.Add(decoration);
                Props.Add(decoration);
            }
            else if (entity is Wish.NPCAI)
                Walkers.Add((Wish.NPCAI)entity);
            else if (entity is Wish.NPCInteractable)
                Stationary.Add((Wish.NPCInteractable)entity);
            else
                Props.Add(entity);
        }

        /// <summary>
        /// Checks up to 8 slots per call, wrapping index to 0. A destroyed entry is replaced by the
        /// last element and index stays put, so the moved element is checked next. Example: [A,B,C]
        /// at index 1 with B destroyed becomes [A,C], and C is checked on the next iteration. List
        /// order is not preserved.
        /// </summary>
        private static void Prune<T>(List<T> targets, ref int index) where T : Wish.Entity
        {
            for (int n = 0; n < 8 && targets.Count > 0; n++)
            {
                if (index >= targets.Count) index = 0;
                // Unity's == reports destroyed objects as null, but the managed reference remains.
                // That is why the cast still yields an object and ReferenceEquals tests the real
                // reference.
                if (targets[index] == null)
                {
                    var decoration = targets[index] as Wish.Decoration;
                    if (!ReferenceEquals(decoration, null))
                        SceneWorldReader.ForgetBuildingOwner(decoration);
                    Known.Remove(targets[index]);
                    int last = targets.Count - 1;
                    targets[index] = targets[last]; targets.RemoveAt(last);
                }
                else index++;
            }
        }
    }
}
