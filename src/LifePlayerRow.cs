/*
 * Plain data holder pairing a player's identifiers with display and state fields.
 */
namespace MelveLin
{
    internal sealed class LifePlayerRow
    {
        internal string Owner;
        internal string Name;
        internal string Partner;
        internal uint NetId;
        internal int Role;
        internal bool Available;
    }
}
