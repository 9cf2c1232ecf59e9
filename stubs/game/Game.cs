// Stand-in for the game client: records its arguments.
using System.IO;

namespace MelveNia
{
    internal static class Game
    {
        private static void Main(string[] args)
        {
            File.AppendAllText("game-args.txt", string.Join(" ", args) + "\n");
        }
    }
}
