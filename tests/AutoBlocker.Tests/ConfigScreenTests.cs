/*
 * Opens the AutoBlocker menu through text commands and checks the printed screen, where each bound
 * property shows as an @Name = value line. It also checks the config file after Apply, Cancel and
 * Reset. Selector indexes follow the ItemList order, so index 1 is ConstantDrag, 2 ConstantMove
 * and 3 OnClick.
 */
using System.IO;
using Xunit;

namespace AutoBlocker.Tests
{
    public class ConfigScreenTests : GameTest
    {
        [Fact]
        public void ScreenShowsTheConfigAndTheSlidersOnlyForConstantDrag()
        {
            this.Start();

            string screen = this.Run("open AutoBlocker");

            Assert.Contains("@WeaponBlockStyleSelector.ItemList = Constant, ConstantDrag, ConstantMove, OnClick, Off", screen);
            Assert.Contains("@WeaponBlockStyleSelector.SelectedItem.StringItem = Constant", screen);
            Assert.Contains("@WeaponBlockStyleDescription = Constant -- ", screen);
            Assert.Contains("@ShieldBlockStyleSelector.ItemList = Default, AlwaysBlockDown, BlockDownWhenNoFocusEnemy", screen);
            Assert.Contains("@ShieldBlockStyleDescription = Default -- ", screen);
            Assert.Contains("@IgnoreShield = False", screen);
            // The dead-zone sliders are hidden while Constant is selected.
            Assert.DoesNotContain("ConstantDragXSensitivity", screen);

            screen = this.Run("set WeaponBlockStyleSelector.SelectedIndex 1", "screen");

            Assert.Contains("@WeaponBlockStyleDescription = ConstantDrag -- ", screen);
            // Once ConstantDrag is chosen, the sliders appear with a maximum of 32, and the
            // default dead zones are printed to two decimals.
            Assert.Contains("@MaxConstantDragXSensitivity = 32", screen);
            Assert.Contains("@ConstantDragXSensitivityToString = 15.00", screen);
            Assert.Contains("@ConstantDragYSensitivityToString = 10.00", screen);
        }

        [Fact]
        public void ApplyWritesTheEditsAndABattleUsesThemAtOnce()
        {
            this.Start();
            // The ConstantDragXSensitivity slider is saved under the
            // mouseXMovementDeadZoneForConstantDragBlockStyle key, so 20 here shows up as 20.0 in
            // the file.
            this.Run("open AutoBlocker", "set WeaponBlockStyleSelector.SelectedIndex 2", "set IgnoreShield true", "set ConstantDragXSensitivity 20");

            // Apply closes the menu, so the next screen dump prints only the main menu.
            Assert.Equal("main menu", this.Run("click ApplyAction", "screen").Trim());
            string config = File.ReadAllText(this.ConfigPath);
            Assert.Contains("\"currentWeaponBlockStyle\":2,", config);
            Assert.Contains("\"ignoreShield\":true,\"mouseXMovementDeadZoneForConstantDragBlockStyle\":20.0,", config);

            // The new ConstantMove style applies in this same run, without a restart.
            this.Run("battle", "hold Up", "move 1 0");
            this.AssertGuardBecomes("DefendRight");
        }

        [Fact]
        public void CancelClosesTheScreenAndLeavesTheFile()
        {
            this.Start();
            string config = File.ReadAllText(this.ConfigPath);

            this.Run("open AutoBlocker", "set WeaponBlockStyleSelector.SelectedIndex 3");

            Assert.Equal("main menu", this.Run("click CancelAction", "screen").Trim());
            // Cancel drops the OnClick pick and leaves the file byte for byte.
            Assert.Equal(config, File.ReadAllText(this.ConfigPath));

            // A screen that another covered takes the input again once that one closes.
            this.Run("open AutoBlocker", "open AutoBlocker", "click CancelAction");
            Assert.Equal("main menu", this.Run("click CancelAction", "screen").Trim());
        }

        [Fact]
        public void ResetWritesTheDefaultsAndKeepsTheScreenOpen()
        {
            this.Start("{\"currentWeaponBlockStyle\":1,\"mouseXMovementDeadZoneForConstantDragBlockStyle\":20.0}");
            Assert.Contains("@ConstantDragXSensitivityToString = 20.00", this.Run("open AutoBlocker"));

            string screen = this.Run("click ResetAction", "screen");

            Assert.Contains("@WeaponBlockStyleSelector.SelectedItem.StringItem = Constant", screen);
            // Reset rewrites the file with style 0 and returns the slider to 15.00, while the
            // screen stays open for the next command.
            Assert.Contains("\"currentWeaponBlockStyle\":0,", File.ReadAllText(this.ConfigPath));
            Assert.Contains("@ConstantDragXSensitivityToString = 15.00", this.Run("set WeaponBlockStyleSelector.SelectedIndex 1", "screen"));
        }
    }
}
