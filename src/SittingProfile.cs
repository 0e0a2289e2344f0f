/*
 * Holds one seat setup with offsets, seat count, side, art, north flag, approach height and an
 * optional couch layout; fields are read-only after construction, and unset arguments mean one
 * seat, side 0 and no art or layout.
 */
using Wish;

namespace MelveLin
{
  internal sealed class SittingProfile
  {
    internal readonly float X;
    internal readonly float Y;
    internal readonly int Seats;
    internal readonly int Side;
    internal readonly bool North;
    internal readonly float ApproachY;
    internal readonly string Art;
    internal readonly SittingCouchLayout Layout;

    internal SittingProfile(float x, float y, int seats = 1,
      int side = 0, string art = null, bool north = false, float approachY = 0f,
      SittingCouchLayout layout = null)
    {
      X = x;
      Y = y;
      Seats = seats;
      Side = side;
      Art = art;
      North = north;
      ApproachY = approachY;
      Layout = layout;
    }
  }
}
