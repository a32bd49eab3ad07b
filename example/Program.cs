/*
 * The example plays the host's part: the game with its plugin loader, on the stand-in in stubs/.
 * Its command line and steps are those of ../shared/JOBS.md; they come with the start issue.
 */
using System;

namespace MadaraMod.Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            Console.WriteLine("usage: dotnet run --project example -- [options] [steps]");
            return 0;
        }
    }
}
