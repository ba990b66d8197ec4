// Stand-in for the game engine's TaleWorlds.MountAndBlade: the module host that loads and ticks
// submodules, and a mission with agents that does the plain work AutoBlocker's calls need.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad()
        {
        }

        protected internal virtual void OnBeforeInitialModuleScreenSetAsRoot()
        {
        }

        protected internal virtual void OnApplicationTick(float dt)
        {
        }

        public virtual void OnMissionBehaviourInitialize(Mission mission)
        {
        }
    }

    public class InitialStateOption
    {
        private readonly Action _action;

        public InitialStateOption(string id, TextObject name, int orderIndex, Action action, bool isDisabled)
        {
            this.Id = id;
            this.Name = name;
            this.OrderIndex = orderIndex;
            this._action = action;
        }

        public string Id { get; }

        public TextObject Name { get; }

        public int OrderIndex { get; }

        public void DoAction() => this._action();
    }

    public class Module
    {
        private readonly List<MBSubModuleBase> _subModules = new List<MBSubModuleBase>();

        private readonly List<InitialStateOption> _initialStateOptions = new List<InitialStateOption>();

        public Module()
        {
            CurrentModule = this;
        }

        public static Module CurrentModule { get; private set; }

        public IEnumerable<InitialStateOption> InitialStateOptions => this._initialStateOptions.OrderBy(option => option.OrderIndex);

        public void AddInitialStateOption(InitialStateOption option) => this._initialStateOptions.Add(option);

        /// <summary>
        /// Creates the submodule class that each Modules/*/SubModule.xml names, from the DLL in that
        /// module's bin/Win64_Shipping_Client, then loads them all and readies them for the main
        /// menu.
        /// </summary>
        public void LoadSubModules(string gamePath)
        {
            foreach (string modulePath in Directory.GetDirectories(Path.Combine(gamePath, "Modules")))
            {
                string descriptorPath = Path.Combine(modulePath, "SubModule.xml");
                if (!File.Exists(descriptorPath))
                {
                    continue;
                }

                foreach (XElement subModule in XElement.Load(descriptorPath).Descendants("SubModule"))
                {
                    string dllName = (string)subModule.Element("DLLName").Attribute("value");
                    Assembly assembly = Assembly.LoadFrom(Path.Combine(modulePath, "bin", "Win64_Shipping_Client", dllName));
                    Type type = assembly.GetType((string)subModule.Element("SubModuleClassType").Attribute("value"), true);
                    this._subModules.Add((MBSubModuleBase)Activator.CreateInstance(type, true));
                }
            }

            this._subModules.ForEach(subModule => subModule.OnSubModuleLoad());
            this._subModules.ForEach(subModule => subModule.OnBeforeInitialModuleScreenSetAsRoot());
        }

        /// <summary>
        /// The submodules see the mission before its main agent is set.
        /// </summary>
        public void StartMission()
        {
            Mission mission = new Mission();
            Mission.Current = mission;
            this._subModules.ForEach(subModule => subModule.OnMissionBehaviourInitialize(mission));
            mission.MainAgent = new Agent("player", mission.PlayerTeam, new Vec3(0, 0, 0));
        }

        public void Tick(float dt)
        {
            Mission.Current?.Tick();
            this._subModules.ForEach(subModule => subModule.OnApplicationTick(dt));
        }
    }

    public class Team
    {
    }

    public class Mission
    {
        private readonly List<Agent> _agents = new List<Agent>();

        private Agent _mainAgent;

        public static Mission Current { get; set; }

        public event PropertyChangedEventHandler OnMainAgentChanged;

        public Team PlayerTeam { get; } = new Team();

        public Team EnemyTeam { get; } = new Team();

        public Agent MainAgent
        {
            get
            {
                return this._mainAgent;
            }
            set
            {
                this._mainAgent = value;
                this.AddAgent(value);
                this.OnMainAgentChanged?.Invoke(this, new PropertyChangedEventArgs("MainAgent"));
            }
        }

        public void AddAgent(Agent agent)
        {
            lock (this._agents)
            {
                this._agents.Add(agent);
            }
        }

        public Agent GetAgent(string name)
        {
            lock (this._agents)
            {
                return this._agents.FirstOrDefault(agent => agent.Name == name);
            }
        }

        /// <summary>
        /// The agents of every other team within the radius of the point.
        /// </summary>
        public IEnumerable<Agent> GetNearbyEnemyAgents(Vec2 center, float radius, Team team)
        {
            lock (this._agents)
            {
                return this._agents.Where(agent => agent.Team != team && Math.Sqrt(Math.Pow(agent.Position.x - center.x, 2) + Math.Pow(agent.Position.y - center.y, 2)) <= radius).ToList();
            }
        }

        /// <summary>
        /// The main agent's guard follows the defend flag in its movement flags. Its block loop
        /// writes the flags under a lock on the agent, so the tick takes the same lock.
        /// </summary>
        internal void Tick()
        {
            Agent main = this._mainAgent;
            lock (main)
            {
                main.FollowDefendFlag();
            }
        }
    }
}
