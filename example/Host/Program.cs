using System;

namespace MelveLin.Host;

// Does the loader's part: stands up the stand-in game and loads the plug-in (body comes with the start).
public static class Program
{
    public static int Main()
    {
        Console.WriteLine("Host: the start is not in the build yet.");
        return 0;
    }
}
