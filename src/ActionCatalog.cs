/*
 * Classifies HotkeyAction values for the rest of the runtime: which count as shortcuts, which are
 * actions, which repeat while held, which bit each movement-capable action uses, and what label
 * each one shows. The arrays give fixed orders for listing and scanning the groups. ActionRuntime
 * scans All in order and starts at most one action per frame, so earlier entries take priority
 * when several keys are pressed together.
 */
namespace MelveLin
{
    internal static class ActionCatalog
    {
        /// <summary>
        /// Equals 1|2|4|8|16|32, the OR of every non-zero MovementBit, so it is the mask with all
        /// six movement-capable actions set.
        /// </summary>
        internal const int AllMovementActions = 63;

        /// <summary>
        /// True for every action plus the two planner and two automation entries, the same set as
        /// the Shortcuts array.
        /// </summary>
        internal static bool IsShortcut(HotkeyAction action) { return IsAction(action) || action == HotkeyAction.PlannerPoint || action == HotkeyAction.PlannerClear || action == HotkeyAction.AutomationLink || action == HotkeyAction.AutomationUnlink; }
        /// <summary>
        /// Depends on the enum order: every value from Mine through Mount counts as an action, and
        /// Attack, which comes after Mount, so reordering HotkeyAction changes this test.
        /// </summary>
        internal static bool IsAction(HotkeyAction action) { return (action >= HotkeyAction.Mine && action <= HotkeyAction.Mount) || action == HotkeyAction.Attack; }
        /// <summary>
        /// Fishing and Mount run once per press; every other action keeps repeating while its key
        /// is held.
        /// </summary>
        internal static bool Repeats(HotkeyAction action) { return IsAction(action) && action != HotkeyAction.Fishing && action != HotkeyAction.Mount; }
        /// <summary>
        /// Gives each of the six movement-capable actions its own power of two so they can be
        /// combined into one mask, for example Hoe|Attack = 4|32 = 36. Fishing, Mount and
        /// non-actions return 0 and can never appear in that mask.
        /// </summary>
        internal static int MovementBit(HotkeyAction action)
        {
            switch (action)
            {
                case HotkeyAction.Mine: return 1;
                case HotkeyAction.Axe: return 2;
                case HotkeyAction.Hoe: return 4;
                case HotkeyAction.WateringCan: return 8;
                case HotkeyAction.Scythe: return 16;
                case HotkeyAction.Attack: return 32;
                default: return 0;
            }
        }

        /// <summary>
        /// Display labels for the settings UI; any value not listed falls back to its enum name.
        /// </summary>
        internal static string Name(HotkeyAction action)
        {
            switch (action)
            {
                case HotkeyAction.Mine: return "Mine";
                case HotkeyAction.Axe: return "Axe";
                case HotkeyAction.Hoe: return "Hoe";
                case HotkeyAction.WateringCan: return "Watering Can";
                case HotkeyAction.Scythe: return "Scythe";
                case HotkeyAction.Attack: return "Attack";
                case HotkeyAction.Fishing: return "Fishing";
                case HotkeyAction.Mount: return "Mount";
                case HotkeyAction.PlannerPoint: return "Start/Add Point";
                case HotkeyAction.PlannerClear: return "Clear/Reset";
                case HotkeyAction.AutomationLink: return "Link";
                case HotkeyAction.AutomationUnlink: return "Unlink station";
                default: return action.ToString();
            }
        }

        /// <summary>
        /// The eight actions in scan order.
        /// </summary>
        internal static readonly HotkeyAction[] All = new HotkeyAction[]
        {
            HotkeyAction.Mine, HotkeyAction.Axe, HotkeyAction.Hoe,
            HotkeyAction.WateringCan, HotkeyAction.Scythe, HotkeyAction.Attack,
            HotkeyAction.Fishing, HotkeyAction.Mount
        };

        internal static readonly HotkeyAction[] Planner = new HotkeyAction[]
        {
            HotkeyAction.PlannerPoint, HotkeyAction.PlannerClear,
        };

        internal static readonly HotkeyAction[] Automation = new HotkeyAction[] { HotkeyAction.AutomationLink, HotkeyAction.AutomationUnlink };
        /// <summary>
        /// All followed by the Planner and Automation entries, in that order.
        /// </summary>
        internal static readonly HotkeyAction[] Shortcuts = new HotkeyAction[]
        {
            HotkeyAction.Mine, HotkeyAction.Axe, HotkeyAction.Hoe,
            HotkeyAction.WateringCan, HotkeyAction.Scythe, HotkeyAction.Attack,
            HotkeyAction.Fishing, HotkeyAction.Mount,
            HotkeyAction.PlannerPoint, HotkeyAction.PlannerClear,
            HotkeyAction.AutomationLink, HotkeyAction.AutomationUnlink
        };
    }
}
