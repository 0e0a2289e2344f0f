/*
 * Decides whether a bed counts as a double, using a fixed table of bed ids that is built once when
 * the class is first used. Each table row records the footprint that the id is expected to have
 * and whether that bed is a double. Double looks up the bed's id and uses the row only when the
 * bed's current Size matches that footprint exactly. Otherwise it falls back to the bed's own
 * isDoubleBed flag, or to a width of at least 17.
 */
using System.Collections.Generic;
using UnityEngine;
using Wish;

namespace MelveLin;

/// <summary>
/// Bed footprint and single/double catalog, keyed by bed id.
/// </summary>
internal static class BedCatalog {
  /// <summary>
  /// One catalog row: the footprint an id must have for the row to apply, and the answer to give
  /// when it does.
  /// </summary>
  private sealed class Entry {
    /// <summary>
    /// Compared with bed.Size.x and bed.Size.y respectively. Both must be equal, so a bed with the
    /// right id but a different size is treated as unknown.
    /// </summary>
    internal int Width, Height;
    /// <summary>
    /// Returned as is on a match, and it can overrule the width rule either way: it can say single
    /// for a bed 17 or more wide, or double for a narrower one.
    /// </summary>
    internal bool Double;
  }

  /// <summary>
  /// Filled by Build during static initialization and only read afterwards. Dictionary.Add throws
  /// on a repeated key, so an id listed twice in Build would make initialization fail, and every
  /// later call to Double would then throw as well.
  /// </summary>
  private static readonly Dictionary<int, Entry> Entries = Build();

  /// <summary>True when this bed counts as a double: the catalog's answer when the id is known
  /// and the size matches, else native size/isDoubleBed.</summary>
  internal static bool Double(Bed bed) {
    // The id must be present and both sizes must be exactly equal. For example, id 9000 expects 10
    // by 14... no, 10 by 17: a bed with that id and that size uses the row, while the same id with
    // size 18 by 17 skips it.
    if (Entries.TryGetValue(bed.id, out Entry e)
        && bed.Size.x == e.Width && bed.Size.y == e.Height) {
      // The catalog's answer wins over the fallback. Id 21740 at 18 by 18 returns false even
      // though its width of 18 would pass the width test, and id 4155 at 14 by 15 returns true
      // even though 14 is below 17.
      return e.Double;
    }
    // Used for ids that are not listed and for listed ids whose size differs. For example, an
    // unknown bed 16 wide with isDoubleBed false gives false, and the same bed 17 wide gives true.
    // In the earlier 9000 case at 18 by 17, the catalog row is skipped and the width of 18 gives
    // true.
    return bed.isDoubleBed || bed.Size.x >= 17;
  }

  /// <summary>
  /// Builds the table behind Entries. It runs once, from the static field initializer.
  /// </summary>
  private static Dictionary<int, Entry> Build() {
    Dictionary<int, Entry> d = [];
    // The ids are not in sorted order, and the order of the Add calls does not affect lookups.
    // Only repeated ids matter, because Add rejects them.
    d.Add(9000, new Entry { Width = 10, Height = 17, Double = false });
    d.Add(9001, new Entry { Width = 18, Height = 14, Double = true });
    d.Add(10128, new Entry { Width = 11, Height = 17, Double = false });
    d.Add(10220, new Entry { Width = 9, Height = 14, Double = false });
    d.Add(10221, new Entry { Width = 18, Height = 14, Double = true });
    d.Add(10383, new Entry { Width = 18, Height = 15, Double = true });
    d.Add(10392, new Entry { Width = 19, Height = 13, Double = true });
    d.Add(10402, new Entry { Width = 19, Height = 14, Double = true });
    d.Add(10410, new Entry { Width = 18, Height = 16, Double = true });
    d.Add(10439, new Entry { Width = 19, Height = 14, Double = true });
    d.Add(10457, new Entry { Width = 24, Height = 15, Double = true });
    d.Add(10518, new Entry { Width = 10, Height = 17, Double = false });
    d.Add(10820, new Entry { Width = 19, Height = 18, Double = true });
    d.Add(10829, new Entry { Width = 14, Height = 19, Double = true });
    d.Add(10840, new Entry { Width = 20, Height = 18, Double = true });
    d.Add(4571, new Entry { Width = 25, Height = 17, Double = true });
    d.Add(4573, new Entry { Width = 20, Height = 16, Double = true });
    d.Add(4578, new Entry { Width = 26, Height = 17, Double = true });
    d.Add(4584, new Entry { Width = 30, Height = 20, Double = true });
    d.Add(4586, new Entry { Width = 19, Height = 16, Double = true });
    d.Add(4587, new Entry { Width = 19, Height = 16, Double = true });
    d.Add(4588, new Entry { Width = 19, Height = 16, Double = true });
    d.Add(4620, new Entry { Width = 14, Height = 16, Double = false });
    d.Add(31209, new Entry { Width = 19, Height = 15, Double = true });
    d.Add(3815, new Entry { Width = 15, Height = 14, Double = true });
    d.Add(3964, new Entry { Width = 17, Height = 16, Double = true });
    d.Add(3972, new Entry { Width = 20, Height = 14, Double = true });
    d.Add(3981, new Entry { Width = 20, Height = 18, Double = true });
    d.Add(4041, new Entry { Width = 21, Height = 13, Double = true });
    d.Add(4035, new Entry { Width = 20, Height = 13, Double = true });
    d.Add(4044, new Entry { Width = 17, Height = 15, Double = true });
    d.Add(4059, new Entry { Width = 22, Height = 15, Double = true });
    d.Add(4060, new Entry { Width = 20, Height = 14, Double = true });
    d.Add(4067, new Entry { Width = 19, Height = 14, Double = true });
    d.Add(4074, new Entry { Width = 16, Height = 12, Double = true });
    d.Add(4084, new Entry { Width = 22, Height = 16, Double = true });
    d.Add(4139, new Entry { Width = 27, Height = 18, Double = true });
    d.Add(4140, new Entry { Width = 17, Height = 16, Double = true });
    d.Add(4574, new Entry { Width = 19, Height = 16, Double = true });
    d.Add(4577, new Entry { Width = 17, Height = 16, Double = true });
    d.Add(4585, new Entry { Width = 18, Height = 17, Double = true });
    d.Add(4104, new Entry { Width = 18, Height = 15, Double = true });
    d.Add(4115, new Entry { Width = 22, Height = 18, Double = true });
    d.Add(4155, new Entry { Width = 14, Height = 15, Double = true });
    d.Add(4164, new Entry { Width = 19, Height = 14, Double = true });
    d.Add(4172, new Entry { Width = 20, Height = 15, Double = true });
    d.Add(4185, new Entry { Width = 15, Height = 15, Double = true });
    d.Add(4192, new Entry { Width = 21, Height = 14, Double = true });
    d.Add(4215, new Entry { Width = 22, Height = 23, Double = true });
    d.Add(4232, new Entry { Width = 17, Height = 14, Double = true });
    d.Add(4572, new Entry { Width = 23, Height = 19, Double = true });
    d.Add(21366, new Entry { Width = 20, Height = 18, Double = true });
    d.Add(21740, new Entry { Width = 18, Height = 18, Double = false });
    d.Add(21361, new Entry { Width = 18, Height = 18, Double = true });
    d.Add(21375, new Entry { Width = 16, Height = 17, Double = true });
    d.Add(21276, new Entry { Width = 19, Height = 16, Double = true });
    d.Add(21352, new Entry { Width = 14, Height = 16, Double = true });
    d.Add(21431, new Entry { Width = 21, Height = 16, Double = true });
    d.Add(13000, new Entry { Width = 25, Height = 20, Double = true });
    d.Add(21442, new Entry { Width = 18, Height = 16, Double = true });
    d.Add(14076, new Entry { Width = 17, Height = 16, Double = true });
    d.Add(4497, new Entry { Width = 22, Height = 16, Double = true });
    d.Add(21747, new Entry { Width = 16, Height = 15, Double = true });
    d.Add(21287, new Entry { Width = 19, Height = 18, Double = true });
    d.Add(13027, new Entry { Width = 22, Height = 18, Double = true });
    d.Add(21267, new Entry { Width = 15, Height = 15, Double = true });
    d.Add(21326, new Entry { Width = 23, Height = 20, Double = true });
    d.Add(21259, new Entry { Width = 17, Height = 15, Double = true });
    d.Add(21312, new Entry { Width = 20, Height = 17, Double = true });
    d.Add(21407, new Entry { Width = 19, Height = 18, Double = true });
    d.Add(21408, new Entry { Width = 20, Height = 18, Double = true });
    d.Add(21340, new Entry { Width = 26, Height = 22, Double = true });
    d.Add(21316, new Entry { Width = 15, Height = 16, Double = true });
    d.Add(21243, new Entry { Width = 15, Height = 15, Double = false });
    d.Add(50465, new Entry { Width = 25, Height = 20, Double = true });
    d.Add(4234, new Entry { Width = 25, Height = 22, Double = true });
    d.Add(50454, new Entry { Width = 18, Height = 15, Double = true });
    d.Add(4293, new Entry { Width = 25, Height = 19, Double = true });
    d.Add(4260, new Entry { Width = 29, Height = 20, Double = true });
    d.Add(4378, new Entry { Width = 18, Height = 16, Double = false });
    d.Add(4311, new Entry { Width = 25, Height = 19, Double = true });
    d.Add(50435, new Entry { Width = 15, Height = 17, Double = true });
    d.Add(50441, new Entry { Width = 12, Height = 19, Double = false });
    d.Add(50403, new Entry { Width = 25, Height = 18, Double = true });
    d.Add(4357, new Entry { Width = 20, Height = 18, Double = true });
    d.Add(4493, new Entry { Width = 19, Height = 23, Double = true });
    // A wide footprint does not imply a double here. At 23 by 16 this id returns false, although
    // the width rule alone would say true.
    d.Add(14043, new Entry { Width = 23, Height = 16, Double = false });
    d.Add(14052, new Entry { Width = 20, Height = 16, Double = true });
    d.Add(50307, new Entry { Width = 21, Height = 18, Double = true });
    d.Add(21489, new Entry { Width = 20, Height = 18, Double = true });
    d.Add(21504, new Entry { Width = 19, Height = 18, Double = true });
    d.Add(21517, new Entry { Width = 21, Height = 16, Double = true });
    d.Add(21758, new Entry { Width = 20, Height = 15, Double = true });
    d.Add(21519, new Entry { Width = 29, Height = 18, Double = true });
    d.Add(14097, new Entry { Width = 21, Height = 19, Double = true });
    d.Add(21539, new Entry { Width = 24, Height = 28, Double = true });
    d.Add(21550, new Entry { Width = 19, Height = 14, Double = true });
    d.Add(21556, new Entry { Width = 18, Height = 16, Double = true });
    d.Add(21562, new Entry { Width = 21, Height = 16, Double = true });
    d.Add(21581, new Entry { Width = 17, Height = 16, Double = true });
    d.Add(21595, new Entry { Width = 19, Height = 16, Double = true });
    d.Add(21612, new Entry { Width = 20, Height = 16, Double = true });
    d.Add(21614, new Entry { Width = 26, Height = 23, Double = true });
    d.Add(21625, new Entry { Width = 20, Height = 16, Double = true });
    d.Add(21644, new Entry { Width = 25, Height = 16, Double = true });
    d.Add(21656, new Entry { Width = 18, Height = 15, Double = true });
    d.Add(21661, new Entry { Width = 26, Height = 17, Double = true });
    d.Add(14098, new Entry { Width = 21, Height = 18, Double = true });
    d.Add(21674, new Entry { Width = 26, Height = 18, Double = true });
    d.Add(21679, new Entry { Width = 27, Height = 17, Double = true });
    d.Add(21695, new Entry { Width = 24, Height = 20, Double = true });
    d.Add(21710, new Entry { Width = 16, Height = 15, Double = true });
    d.Add(21723, new Entry { Width = 20, Height = 18, Double = true });
    d.Add(21726, new Entry { Width = 18, Height = 15, Double = true });
    d.Add(50234, new Entry { Width = 17, Height = 18, Double = true });
    // Whether a bed is a double depends on its id as well as its size. This id at 18 by 18 returns
    // true, while id 21740 at the same 18 by 18 returns false.
    d.Add(50011, new Entry { Width = 18, Height = 18, Double = true });
    d.Add(50022, new Entry { Width = 16, Height = 18, Double = true });
    return d;
  }
}
