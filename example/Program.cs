// Starts the example host: the config folder is the first argument (example-config by default),
// and commands come one a line from standard input (see README.md and sample-input.txt).
using System;

namespace ShadowFiend.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = GameHost.Start(args.Length > 0 ? args[0] : "example-config");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                if (!host.Execute(line))
                    return;
            }
            host.Quit();
        }
    }
}
