using Wish;

namespace MelveLin;

internal static class CropDetails
{
    /// <summary>
    /// The growth details a crop's seed item gives in its help description, as plain text; the
    /// tree wording "Growth time unknown" when the seed says nothing.
    /// </summary>
    internal static string Read(Crop crop)
    {
        return (crop == null ? null : TotemDetails.Describe(crop.SeedData)) ?? "Growth time unknown";
    }
}
