// Stand-in for the game that loads AutoBlocker: it registers the combat hot keys, loads the
// modules of <game>/Modules from <game>/bin/Win64_Shipping_Client as the game does, shows the main
// menu and takes the typed commands of the README in place of the game's screens, battles and
// input.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Engine.Screens;
using TaleWorlds.GauntletUI.Data;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using static TaleWorlds.MountAndBlade.Agent;

namespace Game
{
    public class Game
    {
        private const int TickMilliseconds = 10;

        private readonly GameKey _defendKey = new GameKey("Defend", InputKey.RightMouseButton, InputKey.ControllerLTrigger);

        private readonly TextWriter _output;

        private readonly Module _module;

        /// <summary>
        /// The hot keys are registered before the modules are created, as their constructors may
        /// look them up.
        /// </summary>
        public Game(TextWriter output)
        {
            this._output = output;
            HotKeyManager.RegisterContext(new GameKeyContext("CombatHotKeyCategory", this._defendKey));
            this._module = new Module();
            this._module.LoadSubModules(Path.Combine(Directory.GetCurrentDirectory(), "..", ".."));
            this.Execute("menu");
        }

        public static void Main()
        {
            Game game = new Game(Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    game.Execute(line);
                }
                catch (Exception exception)
                {
                    Console.WriteLine("error: " + (exception.InnerException ?? exception).Message);
                }
            }
        }

        public void Execute(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string command = words.FirstOrDefault();
            Agent main = Agent.Main;
            if (main == null && new[] { "enemy", "hold", "shield", "move", "flags" }.Contains(command))
            {
                this._output.WriteLine("no battle: start one with battle");
                return;
            }

            switch (command)
            {
                case null:
                    break;
                case "menu":
                    foreach (InitialStateOption option in this._module.InitialStateOptions)
                    {
                        this._output.WriteLine(option.Id + " \"" + option.Name + "\" " + option.OrderIndex);
                    }
                    break;
                case "open":
                    string name = string.Join(" ", words.Skip(1));
                    this._module.InitialStateOptions.First(option => option.Id == name || option.Name.ToString() == name).DoAction();
                    this.Execute("screen");
                    break;
                case "screen":
                    if (ScreenManager.TopScreen == null)
                    {
                        this._output.WriteLine("main menu");
                    }
                    foreach (GauntletMovie movie in Movies())
                    {
                        movie.Print(this._output);
                    }
                    break;
                case "set":
                    FocusedMovie().SetValue(words[1], words[2]);
                    break;
                case "click":
                    FocusedMovie().Click(words[1]);
                    break;
                case "battle":
                    this._module.StartMission();
                    break;
                case "enemy":
                    Agent enemy = Mission.Current.GetAgent(words[1]);
                    if (enemy == null)
                    {
                        enemy = new Agent(words[1], Mission.Current.EnemyTeam, default(Vec3));
                        Mission.Current.AddAgent(enemy);
                    }
                    enemy.Position = new Vec3(Number(words[2]), Number(words[3]), 0);
                    enemy.SetCurrentAction(ActionCodeType.Other, Parse<ActionStage>(words[5]), Parse<UsageDirection>(words[4]), Number(words[6]));
                    break;
                case "hold":
                    MovementControlFlag guard = Parse<MovementControlFlag>("Defend" + words[1]);
                    main.DefendMovementFlag = guard;
                    if (!Input.IsKeyDown(this._defendKey.PrimaryKey.InputKey))
                    {
                        lock (main)
                        {
                            Input.SetKeyDown(this._defendKey.PrimaryKey.InputKey, true);
                            main.MovementFlags = guard;
                        }
                    }
                    break;
                case "release":
                    Input.SetKeyDown(this._defendKey.PrimaryKey.InputKey, false);
                    if (main != null)
                    {
                        lock (main)
                        {
                            main.MovementFlags = MovementControlFlag.None;
                            main.SetCurrentAction(ActionCodeType.Other, ActionStage.None, UsageDirection.None, 0);
                        }
                    }
                    break;
                case "shield":
                    main.BlocksWithShield = words[1] == "on";
                    break;
                case "move":
                    main.MovementInputVector = new Vec2(Number(words[1]), Number(words[2]));
                    break;
                case "mouse":
                    Input.MouseMoveX = Number(words[1]);
                    Input.MouseMoveY = Number(words[2]);
                    break;
                case "wait":
                    Stopwatch clock = Stopwatch.StartNew();
                    while (clock.ElapsedMilliseconds < Number(words[1]))
                    {
                        Thread.Sleep(TickMilliseconds);
                        this._module.Tick(TickMilliseconds / 1000f);
                    }
                    break;
                case "flags":
                    lock (main)
                    {
                        this._output.WriteLine(main.MovementFlags);
                    }
                    break;
                case "end":
                    Mission.Current = null;
                    break;
                default:
                    this._output.WriteLine("unknown command: " + command);
                    break;
            }
        }

        private static GauntletMovie[] Movies()
        {
            return ScreenManager.TopScreen?.Layers.OfType<GauntletLayer>().SelectMany(layer => layer.Movies).ToArray() ?? new GauntletMovie[0];
        }

        /// <summary>
        /// Input reaches only the layer that holds the focus, as in the game.
        /// </summary>
        private static GauntletMovie FocusedMovie()
        {
            return (ScreenManager.FocusedLayer as GauntletLayer)?.Movies.Single() ?? throw new InvalidOperationException("no layer has the input focus");
        }

        private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

        private static T Parse<T>(string word) => (T)Enum.Parse(typeof(T), word, true);
    }
}
