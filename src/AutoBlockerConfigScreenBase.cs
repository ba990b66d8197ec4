/*
 * Hosts the config menu as a screen. OnInitialize creates the view model and a focus layer and
 * loads the AutoBlockerConfigMenuVM movie bound to it. The activate and deactivate overrides hand
 * focus to or from that layer, and finalize removes it.
 */
using TaleWorlds.Core.ViewModelCollection;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Engine.Screens;
using TaleWorlds.GauntletUI.Data;
using TaleWorlds.Library;

namespace AutoBlocker
{
    public class AutoBlockerConfigScreenBase : ScreenBase
    {
        private AutoBlockerConfigMenuVM _dataSource;

        private GauntletLayer _gauntletLayer;

        private GauntletMovie _movie;

        protected override void OnInitialize()
        {
            base.OnInitialize();
            _dataSource = new AutoBlockerConfigMenuVM();
            _gauntletLayer = new GauntletLayer(100, "GauntletLayer")
            {
                IsFocusLayer = true
            };
            AddLayer(_gauntletLayer);
            // Claims every kind of input for this layer while the menu is shown.
            _gauntletLayer.InputRestrictions.SetInputRestrictions(true, InputUsageMask.All);
            _movie = _gauntletLayer.LoadMovie("AutoBlockerConfigMenuVM", _dataSource);
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // OnDeactivate cleared the focus flag when another screen went on top, so it is set
            // again before the layer asks for focus.
            _gauntletLayer.IsFocusLayer = true;
            ScreenManager.TrySetFocus(_gauntletLayer);
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            _gauntletLayer.IsFocusLayer = false;
            ScreenManager.TryLoseFocus(_gauntletLayer);
        }

        protected override void OnFinalize()
        {
            base.OnFinalize();
            RemoveLayer(_gauntletLayer);
            // References are dropped after removal, so OnActivate must not run after this point or
            // it would dereference a null layer.
            _dataSource = null;
            _gauntletLayer = null;
        }
    }
}
