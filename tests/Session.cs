using System;
using System.IO;
using System.Linq;
using ShadowFiend.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShadowFiend.Tests
{
    /// <summary>
    /// One run of the example host: a fresh config folder (with the given "Section.Key = value"
    /// lines written first), the plug-in loaded, and everything it prints captured.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _console = Console.Out;
        private bool _quit;

        public Session(params string[] config)
        {
            Folder = Directory.CreateTempSubdirectory("shadowfiend").FullName;
            var lines = config.Select(c => (Section: c.Substring(0, c.LastIndexOf('.', c.IndexOf('='))), Entry: c.Substring(c.LastIndexOf('.', c.IndexOf('=')) + 1)))
                .GroupBy(c => c.Section).SelectMany(g => new[] { "[" + g.Key + "]" }.Concat(g.Select(c => c.Entry)));
            File.WriteAllLines(ConfigPath, lines);
            Console.SetOut(_output);
            Host = GameHost.Start(Folder);
        }

        public GameHost Host { get; }
        public string Folder { get; }
        public string ConfigPath => Path.Combine(Folder, "com.ShadowFiend.mod.cfg");
        public string Output => _output.ToString();

        /// <summary>Runs the commands and returns what they printed.</summary>
        public string Run(params string[] commands)
        {
            var start = _output.GetStringBuilder().Length;
            foreach (var command in commands)
                _quit |= !Host.Execute(command);
            return _output.ToString().Substring(start);
        }

        public void Dispose()
        {
            if (!_quit)
                Host.Quit();
            Console.SetOut(_console);
            Directory.Delete(Folder, true);
        }
    }
}
