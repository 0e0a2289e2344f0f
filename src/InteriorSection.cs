/*
 * Flag set of interior parts; All (7) is walls, floors and furniture.
 */
using System;

namespace MelveLin;

[Flags]
internal enum InteriorSection
{
    None = 0,
    Walls = 1,
    Floors = 2,
    Furniture = 4,
    All = 7,
}
