/*
 * Drives battles through the game's text commands and checks which Defend flag the guard shows for
 * each weapon and shield block style. Each test writes a style index into the config before Start,
 * then issues commands such as enemy, hold, mouse, move and shield. AssertGuardBecomes ticks until
 * the expected flags show within ten seconds, while AssertGuardStays waits 400 ms once. A sideways
 * attack is met on the mirrored side, so AttackLeft gives DefendRight.
 */
using Xunit;

namespace AutoBlocker.Tests
{
    /// <summary>
    /// The player stands at the origin looking along +y; the styles come from a hand-edited config.
    /// </summary>
    public class BattleTests : GameTest
    {
        [Fact]
        public void FocusIsTheEnemyAheadPickedByItsAttack()
        {
            this.Start();
            // Neither the enemy behind nor the one well off to the side is in front.
            this.Run("battle", "enemy behind 0 -2 AttackRight AttackRelease 0.3", "enemy side 4 3 AttackRight AttackRelease 0.3", "hold Up");
            this.AssertGuardStays("DefendUp");

            this.Run("enemy a 0 2 AttackLeft AttackReady 0.3");
            this.AssertGuardBecomes("DefendRight");

            // Of two ahead, the one releasing its attack; of two releasing, the one further into it.
            // The focus is searched every 100 ms, so each change leaves the last focus's attack as
            // it was.
            this.Run("enemy b 0 3 AttackRight AttackRelease 0.5");
            this.AssertGuardBecomes("DefendLeft");
            // With b back to readying, neither enemy is releasing, and the expected guard follows
            // a's AttackLeft again.
            this.Run("enemy b 0 3 AttackRight AttackReady 0.5");
            this.AssertGuardBecomes("DefendRight");
            this.Run("enemy a 0 2 AttackLeft AttackRelease 0.3", "enemy b 0 3 AttackUp AttackRelease 0.5");
            this.AssertGuardBecomes("DefendUp");

            // A side attack already 80% released is passed over.
            this.Run("enemy a 0 2 AttackDown AttackReady 0.3", "enemy b 0 3 AttackLeft AttackRelease 0.8");
            this.AssertGuardBecomes("DefendDown");
        }

        [Fact]
        public void ConstantMeetsTheAttackAndStartsAgainAfterTheFocusIsLost()
        {
            this.Start();
            this.Run("battle", "enemy a 0 2 AttackLeft AttackRelease 0.3", "hold Up");
            this.AssertGuardBecomes("DefendRight");

            // Moving a to 0 9 and waiting 300 ms loses the focus; back at 0 2 with AttackRight,
            // the guard must follow the new attack instead of keeping DefendRight.
            this.Run("enemy a 0 9 AttackRight AttackRelease 0.3", "wait 300", "enemy a 0 2 AttackRight AttackRelease 0.3");
            this.AssertGuardBecomes("DefendLeft");
        }

        [Fact]
        public void ConstantDragTurnsTheGuardOnlyPastADeadZone()
        {
            this.Start("{\"currentWeaponBlockStyle\":1}");
            // Style 1 is ConstantDrag, and its default dead zones are 15 on x and 10 on y, so 14
            // and 9 stay inside them and the guard keeps Up.
            this.Run("battle", "hold Up", "wait 50", "hold Left", "mouse 14 9");
            this.AssertGuardStays("DefendUp");

            this.Run("mouse 15 0");
            this.AssertGuardBecomes("DefendLeft");
            this.Run("hold Down", "mouse 0 10");
            this.AssertGuardBecomes("DefendDown");
        }

        [Fact]
        public void ConstantMoveGuardsTheWayThePlayerMovesAndKeepsItStandingStill()
        {
            this.Start("{\"currentWeaponBlockStyle\":2}");
            // Style 2 is ConstantMove; each full move picks the guard of its own direction, x for
            // right and left, y for up and down.
            this.Run("battle", "hold Down", "move 1 0");
            this.AssertGuardBecomes("DefendRight");
            this.Run("move 0 -1");
            this.AssertGuardBecomes("DefendDown");
            this.Run("move 0 1");
            this.AssertGuardBecomes("DefendUp");
            this.Run("move -1 0");
            this.AssertGuardBecomes("DefendLeft");

            this.Run("move 0 0");
            this.AssertGuardStays("DefendLeft");
            // A partial sideways input is not forward.
            this.Run("move 0.4 0");
            this.AssertGuardStays("DefendLeft");
        }

        [Fact]
        public void OnClickLocksTheGuardThenDropsItUntilANewPress()
        {
            this.Start("{\"currentWeaponBlockStyle\":3}");
            // Style 3 is OnClick; with Up held the guard first locks to DefendRight for a's
            // AttackLeft, then drops to DefendDown while the key is still down.
            this.Run("battle", "enemy a 0 2 AttackLeft AttackRelease 0.3", "hold Up");
            this.AssertGuardBecomes("DefendRight");
            this.AssertGuardBecomes("DefendDown");

            // Only a release, a 600 ms pause and a fresh hold let the guard lock again, now to
            // DefendLeft for AttackRight.
            this.Run("release", "wait 600", "enemy a 0 2 AttackRight AttackRelease 0.3", "hold Up");
            this.AssertGuardBecomes("DefendLeft");
        }

        [Fact]
        public void OffNeverTurnsTheGuard()
        {
            this.Start("{\"currentWeaponBlockStyle\":4}");
            this.Run("battle", "enemy a 0 2 AttackLeft AttackRelease 0.3", "hold Up");

            this.AssertGuardStays("DefendUp");
        }

        [Fact]
        public void AlwaysBlockDownGuardsDownOnlyInAShieldBlock()
        {
            this.Start("{\"currentShieldBlockStyle\":1}");
            // Shield style 1 guards down whatever the enemy does while the shield is on.
            this.Run("battle", "enemy a 0 2 AttackLeft AttackRelease 0.3", "shield on", "hold Up");
            this.AssertGuardBecomes("DefendDown");

            this.Run("shield off");
            this.AssertGuardBecomes("DefendRight");
        }

        [Fact]
        public void BlockDownWhenNoFocusEnemyLeavesAFocusToTheWeaponStyle()
        {
            this.Start("{\"currentShieldBlockStyle\":2}");
            this.Run("battle", "shield on", "hold Up");
            this.AssertGuardBecomes("DefendDown");

            this.Run("enemy a 0 2 AttackLeft AttackRelease 0.3");
            this.AssertGuardBecomes("DefendRight");
        }
    }
}
