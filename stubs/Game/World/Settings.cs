// Stand-in for the game's play settings that the plug-in reads (day speed); not the game's code.
namespace Wish
{
    public static class Settings
    {
        // How much faster than normal the game clock runs; DayCycle advances by it.
        public static float DaySpeedMultiplier = 1f;
    }
}
