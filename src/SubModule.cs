/*
 * Blocks automatically for the player's agent while the defend key is held, taking the block
 * direction from a chosen weapon style and shield style. Three threads share state: the game tick
 * starts a background loop when the key goes down and clears blockChecking when it goes up. A 100
 * ms timer, started once the mission has a main agent, picks focusEnemy from nearby enemies, and
 * the loop reads both and writes Main.MovementFlags through SetPlayerMovementFlags. The styles sit
 * in one dictionary keyed by values of both style enums. The chosen styles come from a JSON
 * config, which LoadConfig must read before any style lookup or save.
 */
using TaleWorlds.MountAndBlade;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using System.Threading.Tasks;
using TaleWorlds.Localization;
using System.Collections.Generic;
using System;
using System.Timers;
using static TaleWorlds.MountAndBlade.Agent;
using TaleWorlds.Engine.GauntletUI;
using Newtonsoft.Json;
using System.IO;
using TaleWorlds.Engine.Screens;
using TaleWorlds.MountAndBlade.View.Missions;

namespace AutoBlocker
{
    /// <summary>
    /// Game submodule holding all blocking state. The constructor stores the instance in the static
    /// autoBlocker field, so other code reaches it without passing it around.
    /// </summary>
    class AutoBlocker : MBSubModuleBase
    {
        //Public Properties
        public static AutoBlocker autoBlocker;
        /// <summary>
        /// Keys are boxed values of two enum types. A boxed enum only equals a value of the same
        /// enum type, so WeaponBlockStyles and ShieldBlockStyles members with equal numbers stay
        /// separate keys.
        /// </summary>
        public readonly Dictionary<Enum, AutoBlockerBlockStyle> blockStyles;

        //Private Fields
        private Agent focusEnemy;
        /// <summary>
        /// How many times each SetPlayerMovementFlags call assigns the same value to
        /// Main.MovementFlags.
        /// </summary>
        private const int maxNecessaryMovementFlagSpam = 20;
        /// <summary>
        /// Radius passed to GetNearbyEnemyAgents around the player's position.
        /// </summary>
        private const float maxEnemySearchRadius = 7f;
        /// <summary>
        /// System.Timers intervals are in milliseconds, so enemies are searched about ten times a
        /// second.
        /// </summary>
        private const float enemySearchInterval = 100f;
        /// <summary>
        /// Found by AssignPlayerDefendKey. If no combat key has the id "Defend", it stays
        /// unassigned.
        /// </summary>
        private readonly GameKey playerDefendKey;
        /// <summary>
        /// True while a RunBlockLogic loop is running. OnApplicationTick reads it so only one loop
        /// starts per key press, and clearing it from any thread makes the loop exit on its next
        /// pass.
        /// </summary>
        private bool blockChecking;
        /// <summary>
        /// The direction fixed at the moment of an OnClick press, kept even if the enemy's attack
        /// direction later changes.
        /// </summary>
        private MovementControlFlag blockDirectionForOnClickBlockStyle;
        /// <summary>
        /// Milliseconds without an OnClick pass before the stuck-blocking state ends.
        /// </summary>
        private const float timeBeforeCanClickAgainForOnClickBlockStyle = 300f;
        private Timer timeBeforeCanClickAgainForOnClickBlockStyleTimer;
        private Timer timeBeforeDroppingGuardForOnClickBlockStyleTimer;
        /// <summary>
        /// Minimum dot product between the player's look direction and the unit vector toward an
        /// enemy for that enemy to count as in front.
        /// </summary>
        private const float minPlayerLookDotFromRadarEnemy = 0.88f;
        /// <summary>
        /// blockStyles also holds the shield styles, so the last weapon style is taken from its own
        /// enum.
        /// </summary>
        private static readonly int lastWeaponBlockStyle = Enum.GetValues(typeof(WeaponBlockStyles)).Length - 1;
        /// <summary>
        /// Started in OnHaveMainAgent and stopped by its own handler once no mission is running.
        /// </summary>
        private readonly Timer getFocusEnemyLogicTimer;
        /// <summary>
        /// OnClick state: true from a press until the click-again timer elapses. While it is true,
        /// new presses do not pick a new direction.
        /// </summary>
        private bool playerIsStuckBlockingForOnClickBlockStyle = false;
        /// <summary>
        /// OnClick state: set true by the 400 ms timer after a press. While it is true, the block
        /// is forced down.
        /// </summary>
        private bool playerIsDroppingGuardForOnClickBlockStyle = false;
        /// <summary>
        /// Starts at 1, so ConstantMove blocks up until any movement input is read.
        /// </summary>
        private int playerLastMoveDirectionForConstantMoveBlockStyle = 1;

        /// <summary>
        /// Attacks map to the block on the opposite side from the attacker's view: an AttackLeft is
        /// met with DefendRight, and an AttackRight with DefendLeft.
        /// </summary>
        private readonly Dictionary<UsageDirection, MovementControlFlag> attackToBlockDirections = new Dictionary<UsageDirection, MovementControlFlag>
        {
            { UsageDirection.AttackUp, MovementControlFlag.DefendUp },
            { UsageDirection.AttackDown, MovementControlFlag.DefendDown },
            { UsageDirection.AttackLeft, MovementControlFlag.DefendRight },
            { UsageDirection.AttackRight, MovementControlFlag.DefendLeft }
        };

        /// <summary>
        /// Keys are the codes built in the ConstantMove style: 1 and -1 for forward and back, 2 and
        /// -2 for right and left.
        /// </summary>
        private readonly Dictionary<int, MovementControlFlag> movementToBlockDirections = new Dictionary<int, MovementControlFlag>
        {
            { 1, MovementControlFlag.DefendUp },
            { -1, MovementControlFlag.DefendDown },
            { 2, MovementControlFlag.DefendRight },
            { -2, MovementControlFlag.DefendLeft }
        };

        //Constructor
        AutoBlocker()
        {
            // Set first so the static reference exists before the rest of construction.
            autoBlocker = this;
            // The fields are readonly, so they are filled through ref and out parameters, which C#
            // allows only inside the constructor.
            AssignPlayerDefendKey(ref playerDefendKey);
            CreateBlockStyles(out blockStyles);
            InitializeGetFocusLogicTimer(out getFocusEnemyLogicTimer);
        }

        //Methods
        #region OnFrameMethods
        protected override void OnApplicationTick(float dt)
        {
            // Runs on the game thread each frame. A key press starts the background loop once, and
            // a release clears the flag that loop polls.
            if(IsDefenseKeybindDown())
            {
                // If GetFocusEnemy cleared blockChecking while the key is still down, the next
                // tick lands here and starts a fresh loop.
                if(!blockChecking) RunBlockLogic();
            }
            else if(blockChecking) blockChecking = false;
            base.OnApplicationTick(dt);
        }
        #endregion

        #region OnMissionMethods
        public override void OnMissionBehaviourInitialize(Mission mission)
        {
            // OnHaveMainAgent unsubscribes itself, so this handler fires once per mission to start
            // the focus timer.
            mission.OnMainAgentChanged += OnHaveMainAgent;

            base.OnMissionBehaviourInitialize(mission);
        }
        #endregion

        #region AssemblyMethods
        protected override void OnBeforeInitialModuleScreenSetAsRoot()
        {
            // Must run before any style lookup or SaveConfig, because it sets both
            // AutoBlockerConfigManager.config and the file path.
            AutoBlockerConfigManager.LoadConfig();
            base.OnBeforeInitialModuleScreenSetAsRoot();
        }

        protected override void OnSubModuleLoad()
        {
            // Adds the initial-menu entry that opens the config screen.
            CreateBlockStyleMainMenuButton();
            base.OnSubModuleLoad();
        }

        /// <summary>
        /// Builds the repeating focus-search timer but does not start it.
        /// </summary>
        void InitializeGetFocusLogicTimer(out Timer getFocusEnemyLogicTimer)
        {
            getFocusEnemyLogicTimer = new Timer { Interval = enemySearchInterval, AutoReset = true };
            getFocusEnemyLogicTimer.Elapsed += delegate
            {
                // With no mission left, the timer stops itself instead of searching.
                if (Mission.Current == null && this.getFocusEnemyLogicTimer.Enabled)
                {
                    this.getFocusEnemyLogicTimer.Stop();
                    return;
                }

                // Runs on a thread-pool thread, not on the game thread.
                GetFocusEnemy();
            };
        }

		/// <summary>
		/// Replaces any running click-again timer with a new 300 ms one-shot timer. Calling it on
		/// every OnClick pass keeps pushing the end of the stuck state back, so the state ends
		/// about 300 ms after the last pass, that is, after the key has been released.
		/// </summary>
		private void CreatePlayerIsStuckBlockingForOnClickBlockingStyleTimer()
		{
			if (timeBeforeCanClickAgainForOnClickBlockStyleTimer != null)
			{
				timeBeforeCanClickAgainForOnClickBlockStyleTimer.Stop();
				timeBeforeCanClickAgainForOnClickBlockStyleTimer.Dispose();
			}

			timeBeforeCanClickAgainForOnClickBlockStyleTimer = new Timer { Interval = timeBeforeCanClickAgainForOnClickBlockStyle, AutoReset = false };
			// On elapse, new presses are accepted again and the dropping-guard timer is stopped
			// and disposed.
			timeBeforeCanClickAgainForOnClickBlockStyleTimer.Elapsed += delegate
			{
                playerIsStuckBlockingForOnClickBlockStyle = false;
                timeBeforeDroppingGuardForOnClickBlockStyleTimer.Stop();
                timeBeforeDroppingGuardForOnClickBlockStyleTimer.Dispose();

				if (timeBeforeDroppingGuardForOnClickBlockStyleTimer != null)
				{
					timeBeforeDroppingGuardForOnClickBlockStyleTimer.Stop();
					timeBeforeDroppingGuardForOnClickBlockStyleTimer.Dispose();
				}
			};

			timeBeforeCanClickAgainForOnClickBlockStyleTimer.Start();
		}

        /// <summary>
        /// Replaces any running dropping-guard timer with a 400 ms one-shot timer. When it fires,
        /// OnClick switches to pulling the block down.
        /// </summary>
        private void CreateDroppingGuardForOnClickBlockStyleTimer()
        {
			if (timeBeforeDroppingGuardForOnClickBlockStyleTimer != null)
			{
				timeBeforeDroppingGuardForOnClickBlockStyleTimer.Stop();
				timeBeforeDroppingGuardForOnClickBlockStyleTimer.Dispose();
			}

			// 400 ms after a press the guard drops. Holding the key longer than that does not keep
			// the chosen block.
			timeBeforeDroppingGuardForOnClickBlockStyleTimer = new Timer { Interval = 400, AutoReset = false };
			timeBeforeDroppingGuardForOnClickBlockStyleTimer.Elapsed += delegate
			{
				playerIsDroppingGuardForOnClickBlockStyle = true;
            };

			timeBeforeDroppingGuardForOnClickBlockStyleTimer.Start();
		}

		/// <summary>
		/// Fills the style dictionary. Weapon styles carry the delegate that the block loop invokes
		/// on each pass. Shield styles carry only a description, and RunBlockLogic acts on them
		/// directly.
		/// </summary>
		void CreateBlockStyles(out Dictionary<Enum, AutoBlockerBlockStyle> blockStyles)
        {
            #region weaponBlockStyles
            blockStyles = new Dictionary<Enum, AutoBlockerBlockStyle>
            {
                {
                    WeaponBlockStyles.Constant,
                    new AutoBlockerWeaponBlockStyle(
                        WeaponBlockStyles.Constant,
                        "Constant -- AutoBlocker's original BlockStyle. Removes all the work from having to block, " +
                        "by doing it for you so long as you're holding your block button.",

                            delegate ()
                            {
                                // Blocks only when an enemy is in focus and the player is not
                                // already in the matching block. For example, a focused AttackLeft
                                // sets DefendRight.
                                if (focusEnemy != null && !PlayerIsAlreadyBlockingEnemyAttack(focusEnemy))
                                {
                                    if (attackToBlockDirections.ContainsKey(focusEnemy.AttackDirection))
                                    {
                                        SetPlayerMovementFlags(attackToBlockDirections[focusEnemy.AttackDirection], true);
                                    }
                                }
                            }
                    )
                },
                {
                    WeaponBlockStyles.ConstantDrag,
                    new AutoBlockerWeaponBlockStyle(
                        WeaponBlockStyles.ConstantDrag,
                        "ConstantDrag -- While holding your block button, drag or flick your mouse in the direction " +
                        "you'd like to block. You can change how fast you need to moveyour mouse before your block " +
                        "direction will change, with the two sliders below. The higher the value, the harder you have " +
                        "to flick your mouse to change blocking directions. Lowering either slider to 0 will make you " +
                        "block in that direction instantly, if your mouse moves that way, and even if you move it an inch.",

                            delegate ()
                            {
                                // Three conditions must all hold. The direction the game reads
                                // from the player's input is one of the four defend flags. It
                                // differs from the direction of the player's current action. The
                                // mouse moved at least the dead zone on either axis in this frame.
                                if
                                (
                                    Main.GetDefendMovementFlag().HasAnyFlag(MovementControlFlag.DefendDown | MovementControlFlag.DefendUp | MovementControlFlag.DefendLeft | MovementControlFlag.DefendRight)
                                    && Main.GetDefendMovementFlag() != Main.DefendDirectionToMovementFlag(Main.GetCurrentActionDirection(1))
                                    && (MathF.Abs(Input.MouseMoveX) >= AutoBlockerConfigManager.config.mouseXMovementDeadZoneForConstantDragBlockStyle || MathF.Abs(Input.MouseMoveY) >= AutoBlockerConfigManager.config.mouseYMovementDeadZoneForConstantDragBlockStyle)
                                )
                                {
                                    // Re-applies the direction the game derived from the mouse, so
                                    // the block follows a fast enough drag.
                                    SetPlayerMovementFlags(Main.GetDefendMovementFlag(), true);
                                }
                            }
                    )
                },
                {
                    WeaponBlockStyles.ConstantMove,
                    new AutoBlockerWeaponBlockStyle(
                        WeaponBlockStyles.ConstantMove,
                        "ConstantMove -- Keep your block button held down and move in the direction you want to block. " +
                        "Forward = Up, Backwards = Down, Left = Left, Right = Right",

                            delegate ()
                            {
                                // Example: x = -0.6 and y = 0 gives Round(-0.6) * 2 = -2, which is
                                // DefendLeft. A small y such as 0.3 rounds to 0, which is not a
                                // key, so no flags change and the last direction is not updated.
                                Vec2 movementInput = Main.MovementInputVector;
                                // Forward/back input wins over sideways input. y is rounded to 1
                                // or -1. x is doubled after rounding, so right gives 2 and left
                                // gives -2, and a partial sideways input never reads as forward or
                                // back. With no input, the last direction is reused, so the block
                                // direction holds while the player stands still.
                                int moveDirection = (movementInput.y != 0) ? MathF.Round(movementInput.y) : (movementInput.x != 0) ? MathF.Round(movementInput.x) * 2 : playerLastMoveDirectionForConstantMoveBlockStyle;

                                if(movementToBlockDirections.ContainsKey(moveDirection))
                                {
                                    SetPlayerMovementFlags(movementToBlockDirections[moveDirection], true);
                                    // Stored only when the code matched a direction, so the
                                    // fallback is always a valid key.
                                    playerLastMoveDirectionForConstantMoveBlockStyle = moveDirection;
                                }
                            }
                    )
                },
                {
                    WeaponBlockStyles.OnClick,
                    new AutoBlockerWeaponBlockStyle(
                        WeaponBlockStyles.OnClick,
                        "OnClick -- Pretty much what you'd expect from autoblocking in Warband. You need to click your block key " +
                        "as the enemy is attacking. On top of this changes were made to this system, so that you can't spam" +
                        "(Unlike Warband) or hold the block button. This allows you to stay engaged with blocking, without " +
                        "worrying about the directionof an enemy's attack. The tradeoff here, is that blocking against " +
                        "multiple enemies will be a little harder.",

                            delegate ()
                            {
                                // A new press picks a direction only when not already stuck. It
                                // needs a focused enemy with a mapped attack direction. Otherwise
                                // nothing is fixed and the pass does nothing.
                                if(!playerIsStuckBlockingForOnClickBlockStyle)
                                {
                                    if (focusEnemy != null && attackToBlockDirections.ContainsKey(focusEnemy.AttackDirection))
                                    {
                                        blockDirectionForOnClickBlockStyle = attackToBlockDirections[focusEnemy.AttackDirection];

                                        // Both timers are created only here, at the moment of the
                                        // press. The click-again timer is also recreated on every
                                        // later pass below.
                                        playerIsStuckBlockingForOnClickBlockStyle = true;
                                        playerIsDroppingGuardForOnClickBlockStyle = false;
                                        CreatePlayerIsStuckBlockingForOnClickBlockingStyleTimer();
                                        CreateDroppingGuardForOnClickBlockStyleTimer();
                                    }
                                }
                                else if (playerIsDroppingGuardForOnClickBlockStyle) SetPlayerMovementFlags(MovementControlFlag.DefendDown, true); //pull back, drop guard

                                if (playerIsStuckBlockingForOnClickBlockStyle)
                                {
                                    // Restarting here on each pass means the stuck state lasts as
                                    // long as the key is held, plus 300 ms.
                                    CreatePlayerIsStuckBlockingForOnClickBlockingStyleTimer();
                                }

                                // Before the guard drops, holds the direction fixed at the press,
                                // unless the player already blocks the focused enemy's attack.
                                if (playerIsStuckBlockingForOnClickBlockStyle && !playerIsDroppingGuardForOnClickBlockStyle)
                                {
                                    if (focusEnemy != null)
                                    {
                                        if (!PlayerIsAlreadyBlockingEnemyAttack(focusEnemy)) SetPlayerMovementFlags(blockDirectionForOnClickBlockStyle, true);
                                    }
                                }
                            }
                    )
                },
                {
                    WeaponBlockStyles.Off,
                    new AutoBlockerWeaponBlockStyle(
                        WeaponBlockStyles.Off,
                        "Off - This option turns AutoBlocker off altogether. You have complete control over " +
                        "your blocking, just like in the base game.",

                            delegate()
                            {
                            }
                    )
                }
            };
            #endregion

            #region shieldBlockStyles
            // Shield styles are added to the same dictionary. Add throws on a duplicate key, which
            // cannot happen here because the keys are of a different enum type.
            foreach (KeyValuePair<Enum, AutoBlockerBlockStyle> kvp in new Dictionary<Enum, AutoBlockerBlockStyle>
            {
                {
                    ShieldBlockStyles.Default,
                    new AutoBlockerShieldBlockStyle(
                        ShieldBlockStyles.Default,
                        "Default -- AutoBlocker's original ShieldBlockStyle. When defending with a shield, AutoBlocker " +
                        "will handle the blocking the same way it does weapons."
                    )
                },
                {
                    ShieldBlockStyles.AlwaysBlockDown,
                    new AutoBlockerShieldBlockStyle(
                        ShieldBlockStyles.AlwaysBlockDown,
                        "Always Block Down -- Whenever you defend with a shield, it will always put the block " +
                        "direction down."
                    )
                },
                {
                    ShieldBlockStyles.BlockDownWhenNoFocusEnemy,
                    new AutoBlockerShieldBlockStyle(
                        ShieldBlockStyles.BlockDownWhenNoFocusEnemy,
                        "Block Down When No Focus Enemy -- As the name suggests, when there is no assigned " +
                        "'focus enemy', any blocks that you do with a shield will be down. A focus enemy is " +
                        "simply an enemy that you're facing in the direction of, and AutoBlocker thinks is an " +
                        "immediate threat."
                    )
                }
            }) blockStyles.Add(kvp.Key, kvp.Value);
            #endregion
        }

        void CreateBlockStyleMainMenuButton()
        {
            // The 9990 value is the option's order among the initial-menu entries.
            Module.CurrentModule.AddInitialStateOption
            (
                    new InitialStateOption
                    (
                        "AutoBlocker_BlockStyle",
                        new TextObject("AutoBlocker"),
                        9990,
                        delegate ()
                        {
                            // Opens the AutoBlocker config screen on top of the current screen.
                            ScreenManager.PushScreen
                            (
                                ViewCreatorManager.CreateScreenView<AutoBlockerConfigScreenBase>()
                            );
                        },
                        false
                    )
            );
        }

        /// <summary>
        /// Needs to run only once per mission. Removing itself first keeps later main-agent changes
        /// from calling Start again on the timer.
        /// </summary>
        void OnHaveMainAgent(object mission, System.ComponentModel.PropertyChangedEventArgs eventArgs)
        {
            ((Mission)mission).OnMainAgentChanged -= OnHaveMainAgent;

            getFocusEnemyLogicTimer.Start();
        }

        /// <summary>
        /// Scans every registered combat key. If several have the id "Defend", the last one wins.
        /// </summary>
        void AssignPlayerDefendKey(ref GameKey playerDefendKey)
        {
            MBReadOnlyList<GameKey> gameKeys = HotKeyManager.GetCategory("CombatHotKeyCategory").RegisteredGameKeys;

            for(int i = 0; i < gameKeys.Count; i++)
            {
                GameKey gameKey = gameKeys[i];

                if(gameKey != null)
                {
                    if(gameKey.StringId == "Defend")
                    {
                        playerDefendKey = gameKey;
                    }
                }
            }
        }
        #endregion

        #region AutoBlockerMethods
        bool IsDefenseKeybindDown()
        {
            // Either the primary key or the controller key counts as pressed.
            return Input.IsKeyDown(playerDefendKey.PrimaryKey.InputKey) || Input.IsKeyDown(playerDefendKey.ControllerKey.InputKey);
        }

        /// <summary>
        /// Wraps past either end of the range from 0 to lastWeaponBlockStyle. Going beyond the top
        /// gives 0, and going below 0 gives lastWeaponBlockStyle.
        /// </summary>
        internal void ShuffleBlockStyle(int direction)
        {
            // A direction larger than 1 does not wrap by modulo. For example, with
            // lastWeaponBlockStyle 4 and current style 3, a direction of +3 gives 6 > 4, so the
            // result is 0, not 1.
            if ((int)AutoBlockerConfigManager.config.currentWeaponBlockStyle + direction > lastWeaponBlockStyle) SetBlockStyle(0);
            else if ((int)AutoBlockerConfigManager.config.currentWeaponBlockStyle + direction < 0) SetBlockStyle(lastWeaponBlockStyle);
            else SetBlockStyle((int)AutoBlockerConfigManager.config.currentWeaponBlockStyle + direction);
        }

        internal void SetBlockStyle(int blockStyle)
        {
            // The value is clamped to the range from 0 to lastWeaponBlockStyle and saved to disk at
            // once.
            AutoBlockerConfigManager.config.currentWeaponBlockStyle = (WeaponBlockStyles)MathF.Clamp(blockStyle, 0, lastWeaponBlockStyle);
            AutoBlockerConfigManager.SaveConfig();
        }

        /// <summary>
        /// Gets the best candidate to block from the player's facing direction
        /// </summary>
        void GetFocusEnemy()
        {
            // Main is Agent.Main through the static using. Nothing is searched while the player
            // has no agent.
            if (Main != null)
            {
                // Mission.Current?. gives null when no mission exists, and the enumerator checks
                // below then skip the search.
                IEnumerable<Agent> nearbyAgents = Mission.Current?.GetNearbyEnemyAgents(Main.Position.AsVec2, maxEnemySearchRadius, Mission.Current.PlayerTeam);
                IEnumerator<Agent> nearbyAgentsEnumerator = null;
                Agent nearestPlayerLookingAtEnemy = null;

                if (nearbyAgents != null) nearbyAgentsEnumerator = nearbyAgents.GetEnumerator();

                if (nearbyAgentsEnumerator != null)
                    while (nearbyAgentsEnumerator.MoveNext())
                    {
                        Agent mainAgent = Main;
                        Agent mayBeNearestPlayerLookingAtEnemy = nearbyAgentsEnumerator.Current;

                        // Agents whose dot product between the look direction and the normalized
                        // direction to them falls under 0.88 (about 28 degrees off the look) are
                        // treated as outside the facing cone and never become the focus.
                        if (Vec3.DotProduct(mainAgent.LookDirection, (mayBeNearestPlayerLookingAtEnemy.Position - mainAgent.Position).NormalizedCopy()) < minPlayerLookDotFromRadarEnemy) continue; //if agent is way to the right or left, skip

                        // The first agent inside the cone is taken with no check of what it is
                        // doing. Only later agents face the attack tests.
                        if (nearestPlayerLookingAtEnemy == null) nearestPlayerLookingAtEnemy = mayBeNearestPlayerLookingAtEnemy;
                        else
                        {
                            ActionStage mayBeNearestPlayerLookingAtEnemyActionStage = mayBeNearestPlayerLookingAtEnemy.GetCurrentActionStage(1);
                            ActionStage nearestPlayerLookingAtEnemyActionStage = nearestPlayerLookingAtEnemy.GetCurrentActionStage(1);

                            // A later candidate is kept only while it is in AttackRelease. It is
                            // dropped if it swings left, right or up and is at 0.8 or more of its
                            // action progress.
                            if (!(
                                mayBeNearestPlayerLookingAtEnemyActionStage == ActionStage.AttackRelease//theyre attacking
                                &&
                                !(
                                    (mayBeNearestPlayerLookingAtEnemy.GetCurrentActionDirection(1).HasAnyFlag(UsageDirection.AttackLeft | UsageDirection.AttackRight) || mayBeNearestPlayerLookingAtEnemy.GetCurrentActionDirection(1) == UsageDirection.AttackUp)//and theyre attacking in one of these directions
                                    && mayBeNearestPlayerLookingAtEnemy.GetCurrentActionProgress(1) >= 0.8f //and theyre already far into the attack
                                )
                            )) continue; //only evaluate agents that are attacking and not yet far into their attack

                            int mayBeNearestPlayerLookingAtEnemyModifier = 0;
                            int nearestPlayerLookingAtEnemyModifier = 0;

                            //agent priority
                            if (mayBeNearestPlayerLookingAtEnemyActionStage == ActionStage.AttackRelease && nearestPlayerLookingAtEnemyActionStage != ActionStage.AttackRelease) mayBeNearestPlayerLookingAtEnemyModifier++;
                            else if (mayBeNearestPlayerLookingAtEnemyActionStage != ActionStage.AttackRelease && nearestPlayerLookingAtEnemyActionStage == ActionStage.AttackRelease) nearestPlayerLookingAtEnemyModifier++;
                            else if (mayBeNearestPlayerLookingAtEnemyActionStage == ActionStage.AttackRelease && nearestPlayerLookingAtEnemyActionStage == ActionStage.AttackRelease) //if both agents attacking, the one further into the attack takes priority
                            {
                                if (mayBeNearestPlayerLookingAtEnemy.GetCurrentActionProgress(1) > nearestPlayerLookingAtEnemy.GetCurrentActionProgress(1)) mayBeNearestPlayerLookingAtEnemyModifier += 2;
                                else nearestPlayerLookingAtEnemyModifier += 2;
                            }

                            if (mayBeNearestPlayerLookingAtEnemyModifier > nearestPlayerLookingAtEnemyModifier) nearestPlayerLookingAtEnemy = mayBeNearestPlayerLookingAtEnemy;
                        }
                    }

                // A found agent replaces the focus. If nothing is found and a focus existed, the
                // focus is cleared.
                if (nearestPlayerLookingAtEnemy != null)
                {
                    focusEnemy = nearestPlayerLookingAtEnemy; //found enemy
                }

                else if (focusEnemy != null)
                {
                    focusEnemy = null;

                    // For Constant and OnClick, losing the focus also ends the block loop.
                    // OnApplicationTick restarts it on the next frame if the key is still down.
                    switch (((AutoBlockerWeaponBlockStyle)blockStyles[AutoBlockerConfigManager.config.currentWeaponBlockStyle]).weaponBlockStyle)
                    {
                        case WeaponBlockStyles.Constant:
                        case WeaponBlockStyles.OnClick:
                            blockChecking = false;
                            return;
                    }
                }
            }
        }

        /// <summary>
        /// Starts the background block loop and sets blockChecking before the task runs, so the
        /// next tick cannot start a second loop.
        /// </summary>
        void RunBlockLogic()
        {
            blockChecking = true;

            Task.Run(async delegate ()
            {
                await Task.Run(delegate ()
                {
                    while(true)
                    { 
                        // Exits when the mission ends or when another thread has cleared
                        // blockChecking. The flag is set false on the way out, so
                        // OnApplicationTick can start a new loop.
                        if (Mission.Current == null || !blockChecking)
                        {
                            blockChecking = false;
                            return;
                        }

                        if (Main != null)
                        {
                            lock (Main)
                            {
                                // The config is read again on each pass, so a style change takes
                                // effect without restarting the loop.
                                AutoBlockerShieldBlockStyle shieldBlockStyle = (AutoBlockerShieldBlockStyle)blockStyles[AutoBlockerConfigManager.config.currentShieldBlockStyle];
                                // When shield logic does not apply, or the shield style is
                                // Default, control falls through to the weapon style.
                                if (ShouldRunShieldBlockLogic(shieldBlockStyle))
                                {
                                    switch (shieldBlockStyle.shieldBlockStyle)
                                    {
                                        case ShieldBlockStyles.AlwaysBlockDown:
                                            SetPlayerMovementFlags(MovementControlFlag.DefendDown, true);
                                            // continue restarts the while loop, so the weapon
                                            // style and the Sleep call are both skipped on this
                                            // pass.
                                            continue;

                                        case ShieldBlockStyles.BlockDownWhenNoFocusEnemy:
                                            if (focusEnemy == null)
                                            {
                                                SetPlayerMovementFlags(MovementControlFlag.DefendDown, true);
                                                // A focused enemy sends control through to the
                                                // weapon style, as with Default.
                                                continue;
                                            }
                                            break;
                                    }
                                }

                                AutoBlockerWeaponBlockStyle weaponBlockStyle = (AutoBlockerWeaponBlockStyle)blockStyles[AutoBlockerConfigManager.config.currentWeaponBlockStyle];
                                // The key is checked again because it may have been released since
                                // the loop started.
                                if (IsDefenseKeybindDown()) weaponBlockStyle.blockLogic.Invoke();
                            }
                        }
                        
                        // Sleeping for zero time gives up the rest of the thread's time slice
                        // between passes.
                        System.Threading.Thread.Sleep(TimeSpan.Zero);
                    }
                });
            });
        }

        /// <summary>
        /// The expression reduces to: the player is defending with a shield, and ignoreShield is
        /// set or the shield style is not Default.
        /// </summary>
        bool ShouldRunShieldBlockLogic(AutoBlockerShieldBlockStyle shieldBlockStyle)
        {
            return PlayerIsDefendingWithShield() && ((!AutoBlockerConfigManager.config.ignoreShield && shieldBlockStyle.shieldBlockStyle != ShieldBlockStyles.Default) || AutoBlockerConfigManager.config.ignoreShield);
        }

        /// <summary>
        /// Returns true when the player need not change the block. That is the case when the
        /// current action direction matches the flags and those flags equal the block for the
        /// enemy's attack, or when the flags, turns aside, are None. It also returns true when the
        /// enemy is null or its attack direction has no mapping.
        /// </summary>
        bool PlayerIsAlreadyBlockingEnemyAttack(Agent enemy)
        {
            bool retVal = true;

            // Locks on the focusEnemy object shared with the focus timer's thread, not on the
            // enemy parameter.
            lock (focusEnemy)
            {
                if (enemy != null && attackToBlockDirections.ContainsKey(enemy.AttackDirection))
                {
                    // Turn flags are masked out so that turning while blocking still compares
                    // equal to the wanted defend flag.
                    MovementControlFlag movementFlagsWithoutTurnFlags = Main.MovementFlags & ~(MovementControlFlag.TurnLeft) & ~(MovementControlFlag.TurnRight);
                    retVal = ((Main.DefendDirectionToMovementFlag(Main.GetCurrentActionDirection(1)) == movementFlagsWithoutTurnFlags) && (movementFlagsWithoutTurnFlags == attackToBlockDirections[enemy.AttackDirection])) || movementFlagsWithoutTurnFlags == MovementControlFlag.None;
                }
            }

            return retVal;
        }

        void ResetBlockPosition()
        {
            // The unchecked cast turns -1 into a UsageDirection value that names no member.
            UsageDirection newDefaultUsageDirection = unchecked((UsageDirection)(-1)); //set block to a non-existant usageDirection
            // The UsageDirection overload is called only when the flags differ from the ones
            // derived from that value. It runs with resetBlockPosition false, so this does not
            // recurse.
            if (!CurrentMovementIsEqualTo(GetNewMovement(Main.DefendDirectionToMovementFlag(newDefaultUsageDirection))))
            {
                SetPlayerMovementFlags(newDefaultUsageDirection);
            }
        }

        /// <summary>
        /// Converts the direction to movement flags, keeping any turn flag, and writes them unless
        /// the agent's event control flags hold DefendDown's numeric value.
        /// </summary>
        void SetPlayerMovementFlags(UsageDirection movement, bool resetBlockPosition = false)
        {
            if (resetBlockPosition) ResetBlockPosition(); 
            MovementControlFlag newMovement = GetNewMovement(Main.DefendDirectionToMovementFlag(movement));

			// The two values are compared as int because they belong to different enum types.
			if (!((int)Main.EventControlFlags == (int)MovementControlFlag.DefendDown))
            {
                for (int i = 0; i < maxNecessaryMovementFlagSpam; i++)
                {
                    Main.MovementFlags = newMovement;
                }
            }
        }

        /// <summary>
        /// Defaults to resetting the block first. The write happens when the new flags differ from
        /// the current ones, or when ignoreMovementEqualToCheck forces it.
        /// </summary>
        void SetPlayerMovementFlags(MovementControlFlag movement, bool resetBlockPosition = true, bool ignoreMovementEqualToCheck = false)
        {
            if (resetBlockPosition) ResetBlockPosition();
            MovementControlFlag newMovement = GetNewMovement(movement);
            if (!CurrentMovementIsEqualTo(newMovement) || ignoreMovementEqualToCheck)
            {
				for (int i = 0; i < maxNecessaryMovementFlagSpam; i++)
                {
					// Main is checked on each write because it can become null while another
					// thread runs.
					if (Main != null)
                    {
                        Main.MovementFlags = newMovement;
					}
                }
            }
        }

        bool PlayerIsDefendingWithShield()
        {
            // Channel 1 is the same action channel that the rest of the class reads for the
            // player's current action.
            return (Main.GetCurrentActionType(1) == ActionCodeType.DefendShield);
        }

        bool CurrentMovementIsEqualTo(MovementControlFlag newMovement)
        {
            // With no player agent it reports equal, so callers skip the write.
            return (Main != null) ? Main.MovementFlags == newMovement : true;
        }

        /// <summary>
        /// Keeps any turn flag the player holds, so setting a block does not stop turning. If both
        /// turn flags are set, TurnLeft is kept, because it is checked first.
        /// </summary>
        MovementControlFlag GetNewMovement(MovementControlFlag direction)
        {
            if (Main != null)
            {
                if (Main.MovementFlags.HasFlag(MovementControlFlag.TurnLeft)) return MovementControlFlag.TurnLeft | direction;
                if (Main.MovementFlags.HasFlag(MovementControlFlag.TurnRight)) return MovementControlFlag.TurnRight | direction;
            }

            return direction;
        }
        #endregion
    }

    /// <summary>
    /// Common holder for both kinds of style. The name comes from the enum member's ToString.
    /// Shield styles leave blockLogic null.
    /// </summary>
    internal class AutoBlockerBlockStyle
    {
        public string name;
        public string description;
        public Action blockLogic;

        /// <summary>
        /// Base constructor that the others chain through, so the description is always stored.
        /// </summary>
        public AutoBlockerBlockStyle(string description)
        {
            this.description = description;
        }

        public AutoBlockerBlockStyle(string description, Action blockLogic) : this(description)
        {
            this.blockLogic = blockLogic;
        }

        /// <summary>
        /// Weapon styles store their logic and take their name from the WeaponBlockStyles member.
        /// </summary>
        public AutoBlockerBlockStyle(WeaponBlockStyles weaponBlockStyle, string description, Action blockLogic) : this(description, blockLogic)
        {
            name = weaponBlockStyle.ToString();
        }

        /// <summary>
        /// Shield styles get a name and description but no logic delegate.
        /// </summary>
        public AutoBlockerBlockStyle(ShieldBlockStyles shieldBlockStyle, string description) : this(description)
        {
            name = shieldBlockStyle.ToString();
        }
    }

    /// <summary>
    /// Settings stored as JSON. The readonly fields hold the defaults and the allowed dead-zone
    /// range from 0 to 32. The plain fields hold the current choices.
    /// </summary>
    internal class AutoBlockerConfig
    {
        public readonly WeaponBlockStyles defaultBlockStyle = WeaponBlockStyles.Constant;
        public readonly ShieldBlockStyles defaultShieldBlockStyle = ShieldBlockStyles.Default;
        public readonly bool defaultIgnoreShield = false;
        /// <summary>
        /// Default mouse thresholds for ConstantDrag: 15 on the x axis and 10 on the y axis.
        /// </summary>
        public readonly float defaultMouseXMovementDeadZoneForConstantDragBlockStyle = 15f;
        public readonly float defaultMouseYMovementDeadZoneForConstantDragBlockStyle = 10f;
        public readonly float minMouseXMovementDeadZoneForConstantDragBlockStyle = 0;
        public readonly float maxMouseXMovementDeadZoneForConstantDragBlockStyle = 32;
        public readonly float minMouseYMovementDeadZoneForConstantDragBlockStyle = 0;
        public readonly float maxMouseYMovementDeadZoneForConstantDragBlockStyle = 32;

        public WeaponBlockStyles currentWeaponBlockStyle;
        public ShieldBlockStyles currentShieldBlockStyle;
        /// <summary>
        /// Not set in either constructor, so it starts false unless read from the file.
        /// </summary>
        public bool ignoreShield;
        public float mouseXMovementDeadZoneForConstantDragBlockStyle;
        public float mouseYMovementDeadZoneForConstantDragBlockStyle;
        /// <summary>
        /// Static, so it is not part of the serialized data. It is set by LoadConfig before any
        /// file write.
        /// </summary>
        internal static string filePath;

        /// <summary>
        /// Sets every current value except ignoreShield.
        /// </summary>
        public AutoBlockerConfig(WeaponBlockStyles currentWeaponBlockStyle, ShieldBlockStyles currentShieldBlockStyle, float mouseXMovementDeadZoneForConstantDragBlockStyle, float mouseYMovementDeadZoneForConstantDragBlockStyle)
        {
            this.currentWeaponBlockStyle = currentWeaponBlockStyle;
            this.currentShieldBlockStyle = currentShieldBlockStyle;
            this.mouseXMovementDeadZoneForConstantDragBlockStyle = mouseXMovementDeadZoneForConstantDragBlockStyle;
            this.mouseYMovementDeadZoneForConstantDragBlockStyle = mouseYMovementDeadZoneForConstantDragBlockStyle;
        }

        /// <summary>
        /// Used for a new config. With Json.NET, fields missing from the file keep the values set
        /// here.
        /// </summary>
        public AutoBlockerConfig()
        {
            currentWeaponBlockStyle = defaultBlockStyle;
            currentShieldBlockStyle = defaultShieldBlockStyle;
            mouseXMovementDeadZoneForConstantDragBlockStyle = defaultMouseXMovementDeadZoneForConstantDragBlockStyle;
            mouseYMovementDeadZoneForConstantDragBlockStyle = defaultMouseYMovementDeadZoneForConstantDragBlockStyle;
        }

        /// <summary>
        /// File name joined to the module folder path in LoadConfig.
        /// </summary>
        internal static readonly string fileName = "config_DONT_TOUCH.txt";
    }

    /// <summary>
    /// Holds the single shared config and moves it between memory and disk. LoadConfig must run
    /// first, because the other methods use the path it stores.
    /// </summary>
    internal static class AutoBlockerConfigManager
    {
        //Public Properties
        public static AutoBlockerConfig config;

        //Public Methods
        public static void SaveModuleConfigFileLocationForFurtherUse(string filePath)
        {
            AutoBlockerConfig.filePath = filePath;
        }

        public static void LoadConfig()
        {
            // Goes two levels above the current directory and then into Modules\AutoBlocker. For
            // example, a current directory of Game\bin\Client gives
            // Game\Modules\AutoBlocker\config_DONT_TOUCH.txt.
            string filePath = Directory.GetParent(Directory.GetCurrentDirectory()).Parent.FullName + "\\Modules\\AutoBlocker\\" + AutoBlockerConfig.fileName;
            SaveModuleConfigFileLocationForFurtherUse(filePath);

            if (!File.Exists(filePath))
            {
                // A missing file is created with the defaults, which also become the loaded
                // config.
                CreateConfig();
            }
            else
            {
                // The whole file is replaced by what it deserializes to. No check is made on the
                // values.
                config = JsonConvert.DeserializeObject<AutoBlockerConfig>(File.ReadAllText(filePath));
            }
        }

        public static void CreateConfig()
        {
            // Assigns the new default config and writes it in one expression.
            File.WriteAllText(AutoBlockerConfig.filePath, JsonConvert.SerializeObject(config = new AutoBlockerConfig()));
        }

        public static void SaveConfig()
        {
            // Overwrites the whole file with the current config on each call, such as every
            // SetBlockStyle.
            File.WriteAllText(AutoBlockerConfig.filePath, JsonConvert.SerializeObject(config));
        }
    }
}
