// Stand-in for the game itself, which the launcher starts through GameVersion.Launch. It plays
// nothing: it writes the arguments it got into args.txt beside itself and exits.
using System;
using System.IO;

namespace CalmeFen.Stubs.Game
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "args.txt"), string.Join(" ", args));
        }
    }
}
