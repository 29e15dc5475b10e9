using System;
using System.IO;
using UnityEngine;
using WayfarerRecall.Example;
using Xunit;

// The stand-ins hold static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WayfarerRecall.Tests
{
    /// <summary>One run of the example host on a config folder, with what it prints captured.</summary>
    internal sealed class Session : IDisposable
    {
        public const string Section = "[Character_1234567890_World_987654321]";
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _console = System.Console.Out;

        public Session(string dir = null)
        {
            Dir = dir ?? Directory.CreateTempSubdirectory("wayfarer").FullName;
            System.Console.SetOut(_output);
            Host = new GameHost(Dir);
        }

        public string Dir { get; }
        public GameHost Host { get; }
        public string Output => _output.ToString();
        public string State => File.ReadAllText(Path.Combine(Dir, "ZallaTra.WayfarerRecall.state.cfg"));
        public string Config => File.ReadAllText(Path.Combine(Dir, "ZallaTra.WayfarerRecall.cfg"));

        /// <summary>Runs the example's commands and gives what they printed.</summary>
        public string Run(params string[] commands)
        {
            int start = _output.GetStringBuilder().Length;
            foreach (string command in commands) { Host.Execute(command); }
            return _output.ToString().Substring(start);
        }

        public void AssertAt(float x, float y, float z)
        {
            Vector3 position = Host.LocalPlayer.transform.position;
            Assert.Equal((x, y, z), ((float)Math.Round(position.x, 2), (float)Math.Round(position.y, 2), (float)Math.Round(position.z, 2)));
        }

        public void Dispose()
        {
            Host.Quit();
            System.Console.SetOut(_console);
        }
    }
}
