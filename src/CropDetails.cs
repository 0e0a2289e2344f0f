using Wish;

namespace MelveLin;

internal static class CropDetails
{
    /// <summary>
    /// The days a crop still needs: its seed's growing time less the days it has grown, in the
    /// tree wording ("Fully grown", "Growth time unknown" when the seed or its data is missing).
    /// </summary>
    internal static string Read(Crop crop)
    {
        if (crop == null || crop.data == null || crop.SeedData == null || crop.SeedData.daysToGrow <= 0)
            return "Growth time unknown";
        int left = crop.SeedData.daysToGrow - crop.data.daysGrown;
        return left <= 0 ? "Fully grown" : left + " in-game " + (left == 1 ? "day" : "days") + " to mature";
    }
}
