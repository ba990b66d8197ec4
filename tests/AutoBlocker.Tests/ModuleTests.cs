/*
 * Checks that loading the game picks up the module's main menu entry and Defend key, writes a
 * missing config with the defaults, and reads a present one into the menu.
 */
using System.IO;
using Xunit;

namespace AutoBlocker.Tests
{
    public class ModuleTests : GameTest
    {
        /// <summary>
        /// The exact JSON fragment of the default config, in the order the keys are written.
        /// </summary>
        private const string Defaults = "\"currentWeaponBlockStyle\":0,\"currentShieldBlockStyle\":0,\"ignoreShield\":false,\"mouseXMovementDeadZoneForConstantDragBlockStyle\":15.0,\"mouseYMovementDeadZoneForConstantDragBlockStyle\":10.0";

        [Fact]
        public void GameLoadsTheModuleWithItsMainMenuEntryAndDefendKey()
        {
            Assert.Contains("AutoBlocker_BlockStyle \"AutoBlocker\" 9990", this.Start());
            // Every tick reads the Defend key, so a key that was not found fails here.
            this.Run("wait 50");
        }

        [Fact]
        public void MissingConfigIsCreatedWithTheDefaults()
        {
            // The constructor deleted any copied config, so Start finds none.
            this.Start();

            Assert.Contains(Defaults, File.ReadAllText(this.ConfigPath));
        }

        [Fact]
        public void PresentConfigIsReadIntoTheMenu()
        {
            // Indexes 3 and 2 show in the menu as OnClick and BlockDownWhenNoFocusEnemy.
            this.Start("{\"currentWeaponBlockStyle\":3,\"currentShieldBlockStyle\":2}");

            string screen = this.Run("open AutoBlocker");

            Assert.Contains("@WeaponBlockStyleSelector.SelectedItem.StringItem = OnClick", screen);
            Assert.Contains("@ShieldBlockStyleSelector.SelectedItem.StringItem = BlockDownWhenNoFocusEnemy", screen);
        }
    }
}
