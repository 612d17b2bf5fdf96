using System;
using System.IO;
using System.Linq;
using Xunit;

// Harmony patches and the engine's objects are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HazelStakes.Tests
{
    /// <summary>Drives the plug-in through examples/Host as a player types commands, keeping what it printed.</summary>
    internal sealed class Session : IDisposable
    {
        private static readonly TextWriter Terminal = Console.Out;
        private readonly StringWriter _output = new StringWriter();

        public Session(params string[] commands)
        {
            Console.SetOut(_output);
            Host = new Host();
            Run(commands);
        }

        public Host Host { get; }
        public string Log => _output.ToString();

        /// <summary>A loaded world with n stakes crafted by the default recipe, the first in hand.</summary>
        public static Session WithStakes(int n) => new Session(new[]
            {
                "start", $"give Wood {2 * n}", $"give Feathers {n}", $"give LeatherScraps {n}", $"give GreydwarfEye {n}"
            }
            .Concat(Enumerable.Repeat("craft", n)).Append("equip").ToArray());

        public string Run(params string[] commands)
        {
            var from = _output.GetStringBuilder().Length;
            foreach (var command in commands) Host.Run(command);
            return _output.ToString()[from..];
        }

        /// <summary>The status line that starts with the prefix, such as "stake at 0 0" or "pinned".</summary>
        public string Status(string prefix) =>
            Run("status").Split('\n').FirstOrDefault(l => l.StartsWith(prefix))?.Trim() ?? "";

        public void Dispose()
        {
            Host.Dispose();
            Console.SetOut(Terminal);
        }
    }
}
