// Stand-in for the game engine's agent (TaleWorlds.MountAndBlade.Agent): the members AutoBlocker
// reads and writes, kept as plain values that the game stand-in sets from its typed commands.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Library;

namespace TaleWorlds.MountAndBlade
{
    public class Agent
    {
        /// <summary>
        /// Each usage direction that is a guard, with the movement flag that raises it.
        /// </summary>
        private static readonly Dictionary<UsageDirection, MovementControlFlag> _defendFlags = new Dictionary<UsageDirection, MovementControlFlag>
        {
            { UsageDirection.DefendUp, MovementControlFlag.DefendUp },
            { UsageDirection.DefendDown, MovementControlFlag.DefendDown },
            { UsageDirection.DefendLeft, MovementControlFlag.DefendLeft },
            { UsageDirection.DefendRight, MovementControlFlag.DefendRight }
        };

        private ActionCodeType _actionType;

        private ActionStage _actionStage;

        private UsageDirection _actionDirection;

        private float _actionProgress;

        public Agent(string name, Team team, Vec3 position)
        {
            this.Name = name;
            this.Team = team;
            this.Position = position;
            this.LookDirection = new Vec3(0, 1, 0);
        }

        [Flags]
        public enum MovementControlFlag : uint
        {
            None = 0,
            TurnLeft = 1,
            TurnRight = 2,
            DefendUp = 4,
            DefendDown = 8,
            DefendLeft = 16,
            DefendRight = 32
        }

        public enum UsageDirection
        {
            None = 0,
            AttackUp = 1,
            AttackDown = 2,
            AttackLeft = 4,
            AttackRight = 8,
            DefendUp = 16,
            DefendDown = 32,
            DefendLeft = 64,
            DefendRight = 128
        }

        public enum ActionStage
        {
            None,
            AttackReady,
            AttackRelease
        }

        public enum ActionCodeType
        {
            Other,
            DefendWeapon,
            DefendShield
        }

        public enum EventControlFlag
        {
            None
        }

        public static Agent Main => Mission.Current?.MainAgent;

        public string Name { get; }

        public Team Team { get; }

        public Vec3 Position { get; set; }

        public Vec3 LookDirection { get; set; }

        public Vec2 MovementInputVector { get; set; }

        public MovementControlFlag MovementFlags { get; set; }

        public EventControlFlag EventControlFlags { get; set; }

        /// <summary>
        /// The guard that the player's mouse asks for.
        /// </summary>
        public MovementControlFlag DefendMovementFlag { get; set; }

        public bool BlocksWithShield { get; set; }

        public UsageDirection AttackDirection => this._actionDirection;

        /// <summary>
        /// Only channel 1, the one AutoBlocker reads, is kept: the other getters give its values
        /// whatever channel is asked for.
        /// </summary>
        public void SetCurrentAction(ActionCodeType type, ActionStage stage, UsageDirection direction, float progress)
        {
            this._actionType = type;
            this._actionStage = stage;
            this._actionDirection = direction;
            this._actionProgress = progress;
        }

        public ActionCodeType GetCurrentActionType(int channel) => this._actionType;

        public ActionStage GetCurrentActionStage(int channel) => this._actionStage;

        public UsageDirection GetCurrentActionDirection(int channel) => this._actionDirection;

        public float GetCurrentActionProgress(int channel) => this._actionProgress;

        public MovementControlFlag GetDefendMovementFlag() => this.DefendMovementFlag;

        /// <summary>
        /// Any usage direction that is not a guard, defined or not, gives no flag.
        /// </summary>
        public MovementControlFlag DefendDirectionToMovementFlag(UsageDirection direction)
        {
            return _defendFlags.TryGetValue(direction, out MovementControlFlag flag) ? flag : MovementControlFlag.None;
        }

        /// <summary>
        /// As the engine does each tick: the agent guards the way its movement flags defend, and
        /// with no defend flag it does not guard.
        /// </summary>
        internal void FollowDefendFlag()
        {
            UsageDirection guard = _defendFlags.FirstOrDefault(pair => this.MovementFlags.HasFlag(pair.Value)).Key;
            ActionCodeType type = guard == UsageDirection.None ? ActionCodeType.Other : this.BlocksWithShield ? ActionCodeType.DefendShield : ActionCodeType.DefendWeapon;
            this.SetCurrentAction(type, ActionStage.None, guard, 0);
        }
    }
}
