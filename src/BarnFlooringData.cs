/*
 * Decodes barn scene names and progress entries into barn numbers 0 to 3 and builds the per-barn
 * flooring key.
 */
namespace MelveLin
{
    internal static class BarnFlooringData
    {
        internal static bool Number(string scene, out int number)
        {
            number = -1;
            // Only exact ten-character names qualify; "Tier1Barn2" gives 2.
            if (scene == null || scene.Length != 10 || !scene.StartsWith("Tier1Barn", System.StringComparison.Ordinal) ||
                scene[9] < '0' || scene[9] > '3') return false;
            number = scene[9] - '0';
            return true;
        }

        internal static string Key(int number)
        {
            if (number < 0 || number > 3) throw new System.ArgumentOutOfRangeException("number");
            return "MelveLin.BarnFloor.v1.SunHaven." + number;
        }

        internal static bool Removed(string progress, int value, out int number)
        {
            number = -1;
            // Only a zero value on "Barn0" to "Barn3" counts; for example, "Barn1" with 0 gives 1.
            if (value != 0 || progress == null || progress.Length != 5 ||
                !progress.StartsWith("Barn", System.StringComparison.Ordinal) ||
                progress[4] < '0' || progress[4] > '3') return false;
            number = progress[4] - '0';
            return true;
        }
    }
}
