/*
 * Maps three NPC names to the animation layer and state used when they sit, and decides which
 * facing values each one may sit with.
 */
namespace MelveLin { internal sealed class NpcSeatProfile { private static readonly NpcSeatProfile Lynn = new NpcSeatProfile("Sitting", "Lynn_SittingEastIdle", true); private static readonly NpcSeatProfile Claude = new NpcSeatProfile("Sitting Wine", "Claude_Sitting_Wine", false); private static readonly NpcSeatProfile Wornhardt = new NpcSeatProfile("Sitting", "Wornhardt_Sitting", false);
    internal readonly string Layer; internal readonly string State; internal readonly bool Side;
    /// <summary>
    /// State joins layer and state with a dot, for example "Sitting.Wornhardt_Sitting".
    /// </summary>
    private NpcSeatProfile(string layer, string state, bool side) { Layer = layer; State = layer + "." + state; Side = side; }
    /// <summary>
    /// Names other than the three listed return null.
    /// </summary>
    internal static NpcSeatProfile For(string name) { switch (name) { case "Lynn": return Lynn; case "Claude": return Claude; case "Wornhardt": return Wornhardt; default: return null; } }
    /// <summary>
    /// Side-facing profiles accept facing 1 or 3, and the others only facing 0. For example, Lynn
    /// with facing 3 is supported, Claude with facing 1 is not, and unknown names never are.
    /// </summary>
    internal static bool Supports(string name, byte facing) { NpcSeatProfile p = For(name); return p != null && (p.Side ? facing == 1 || facing == 3 : facing == 0); } } }
