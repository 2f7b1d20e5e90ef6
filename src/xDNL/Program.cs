/*
 * Prints one line for each load path Solution gives for the solution or project named by the first
 * argument, or for none.
 */
using Managed;

namespace xDNL;

class Program
{
    static void Main(string[] args)
    {
        var solution = args.Length > 0 ? new Solution(args[0]) : null;
        foreach (string path in Solution.LoadPaths(solution))
        {
            Console.WriteLine(path);
        }
    }
}
