using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using TaleWorlds.Engine.Screens;
using Xunit;

// The game's statics (the working directory, the screens, the mission, the held keys) are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoBlocker.Tests
{
    /// <summary>
    /// Each test starts the game stand-in in its own copy of the built game folder, as the README's
    /// start command does, so the module is loaded afresh beside its own config file.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        private readonly string _gamePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        private readonly StringWriter _output = new StringWriter();

        private Game.Game _game;

        protected GameTest()
        {
            string builtGamePath = typeof(GameTest).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == "GameDir").Value;
            foreach (string file in Directory.GetFiles(Path.Combine(builtGamePath, "Modules", "AutoBlocker"), "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(this._gamePath, file.Substring(builtGamePath.Length));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }

            File.Delete(this.ConfigPath);
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(this._gamePath, "bin", "Win64_Shipping_Client")).FullName);
        }

        protected string ConfigPath => Path.Combine(this._gamePath, "Modules", "AutoBlocker", "config_DONT_TOUCH.txt");

        /// <summary>
        /// A config given here is written first, as by hand, for the module to read at start.
        /// </summary>
        protected string Start(string config = null)
        {
            if (config != null)
            {
                File.WriteAllText(this.ConfigPath, config);
            }

            this._game = new Game.Game(this._output);
            return this.Run();
        }

        /// <summary>
        /// Returns what the game printed for these commands.
        /// </summary>
        protected string Run(params string[] commands)
        {
            foreach (string command in commands)
            {
                this._game.Execute(command);
            }

            string printed = this._output.ToString();
            this._output.GetStringBuilder().Clear();
            return printed;
        }

        /// <summary>
        /// The block loop and the module's timers run in real time, so the game ticks on until the
        /// guard shows, within a generous bound.
        /// </summary>
        protected void AssertGuardBecomes(string flags)
        {
            Stopwatch clock = Stopwatch.StartNew();
            string seen;
            do
            {
                seen = this.Run("wait 20", "flags").Trim();
            }
            while (seen != flags && clock.Elapsed < TimeSpan.FromSeconds(10));
            Assert.Equal(flags, seen);
        }

        protected void AssertGuardStays(string flags)
        {
            Assert.Equal(flags, this.Run("wait 400", "flags").Trim());
        }

        public void Dispose()
        {
            this._game?.Execute("release");
            this._game?.Execute("end");
            while (ScreenManager.TopScreen != null)
            {
                ScreenManager.PopScreen();
            }

            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(this._gamePath, true);
        }
    }
}
