/*
 * Backs the AutoBlocker settings menu. On construction it copies the current
 * AutoBlockerConfigManager.config into bindable properties and builds two selectors from the
 * shared blockStyles table. The view edits those properties, and ApplyAction writes the chosen
 * styles, the ignore-shield flag and both drag sensitivities back to the config, saves it and
 * closes the screen. Every property setter raises a change notification only when the value
 * actually differs, and some setters also update a paired display property. Selector indices are
 * cast straight to WeaponBlockStyles and ShieldBlockStyles, so enum order and selector item order
 * must agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core.ViewModelCollection;
using TaleWorlds.Engine.Screens;
using TaleWorlds.Library;

namespace AutoBlocker
{
    internal class AutoBlockerConfigMenuVM : ViewModel
    {
        /// <summary>
        /// Bounds for the vertical drag sensitivity slider; they are loaded once from config in the
        /// constructor and never written back.
        /// </summary>
        private float _maxConstantDragYSensitivity;

        private float _minConstantDragYSensitivity;

        /// <summary>
        /// Bounds for the horizontal slider, loaded and kept the same way as the vertical ones.
        /// </summary>
        private float _maxConstantDragXSensitivity;

        private float _minConstantDragXSensitivity;

        /// <summary>
        /// Current drag sensitivities and their text forms; the float setters keep the text in
        /// step.
        /// </summary>
        private float _constantDragYSensitivity;

        private string _constantDragYSensitivityToString;

        private float _constantDragXSensitivity;

        private string _constantDragXSensitivityToString;

        /// <summary>
        /// True only while the weapon selector points at the ConstantDrag entry; the selector
        /// callback sets it.
        /// </summary>
        private bool _shouldShowConstantDragSensitivitySliders;

        private string _weaponBlockStyleDescription;

        private string _shieldBlockStyleDescription;

        private SelectorVM<SelectorItemVM> _weaponBlockStyleSelector;

        private bool _ignoreShield;

        /// <summary>
        /// Kept as the negation of _ignoreShield by the IgnoreShield setter, so the view gets a
        /// ready-made inverse to bind to.
        /// </summary>
        private bool _ignoreShieldOpposite;

        private SelectorVM<SelectorItemVM> _shieldBlockStyleSelector;

        [DataSourceProperty]
        public float MaxConstantDragYSensitivity
        {
            get
            {
                return this._maxConstantDragYSensitivity;
            }
            set
            {
                // Exact float comparison: the notification fires only on a real change, so
                // assigning the current value does nothing.
                if (value != this._maxConstantDragYSensitivity)
                {
                    this._maxConstantDragYSensitivity = value;
                    OnPropertyChanged("MaxConstantDragYSensitivity");
                }
            }
        }

        [DataSourceProperty]
        public float MinConstantDragYSensitivity
        {
            get
            {
                return this._minConstantDragYSensitivity;
            }
            set
            {
                if (value != this._minConstantDragYSensitivity)
                {
                    this._minConstantDragYSensitivity = value;
                    OnPropertyChanged("MinConstantDragYSensitivity");
                }
            }
        }

        [DataSourceProperty]
        public float MaxConstantDragXSensitivity
        {
            get
            {
                return this._maxConstantDragXSensitivity;
            }
            set
            {
                if (value != this._maxConstantDragXSensitivity)
                {
                    this._maxConstantDragXSensitivity = value;
                    OnPropertyChanged("MaxConstantDragXSensitivity");
                }
            }
        }

        [DataSourceProperty]
        public float MinConstantDragXSensitivity
        {
            get
            {
                return this._minConstantDragXSensitivity;
            }
            set
            {
                if (value != this._minConstantDragXSensitivity)
                {
                    this._minConstantDragXSensitivity = value;
                    OnPropertyChanged("MinConstantDragXSensitivity");
                }
            }
        }

        [DataSourceProperty]
        public float ConstantDragYSensitivity
        {
            get
            {
                return this._constantDragYSensitivity;
            }
            set
            {
                if (value != this._constantDragYSensitivity)
                {
                    this._constantDragYSensitivity = value;
                    // Fixed-point format, so 0.5 typically becomes "0.50"; the decimal separator
                    // follows the current culture.
                    this.ConstantDragYSensitivityToString = this._constantDragYSensitivity.ToString("F");
                    OnPropertyChanged("ConstantDragYSensitivity");
                }
            }
        }

        [DataSourceProperty]
        public string ConstantDragYSensitivityToString
        {
            get
            {
                return this._constantDragYSensitivityToString;
            }
            set
            {
                if (value != this._constantDragYSensitivityToString)
                {
                    this._constantDragYSensitivityToString = value;
                    OnPropertyChanged("ConstantDragYSensitivityToString");
                }
            }
        }

        [DataSourceProperty]
        public float ConstantDragXSensitivity
        {
            get
            {
                return this._constantDragXSensitivity;
            }
            set
            {
                if (value != this._constantDragXSensitivity)
                {
                    this._constantDragXSensitivity = value;
                    this.ConstantDragXSensitivityToString = this._constantDragXSensitivity.ToString("F");
                    OnPropertyChanged("ConstantDragXSensitivity");
                }
            }
        }

        [DataSourceProperty]
        public string ConstantDragXSensitivityToString
        {
            get
            {
                return this._constantDragXSensitivityToString;
            }
            set
            {
                if (value != this._constantDragXSensitivityToString)
                {
                    this._constantDragXSensitivityToString = value;
                    OnPropertyChanged("ConstantDragXSensitivityToString");
                }
            }
        }

        [DataSourceProperty]
        public string WeaponBlockStyleDescription
        {
            get
            {
                return this._weaponBlockStyleDescription;
            }
            set
            {
                if (value != this._weaponBlockStyleDescription)
                {
                    this._weaponBlockStyleDescription = value;
                    OnPropertyChanged("WeaponBlockStyleDescription");
                }
            }
        }

        [DataSourceProperty]
        public string ShieldBlockStyleDescription
        {
            get
            {
                return this._shieldBlockStyleDescription;
            }
            set
            {
                if (value != this._shieldBlockStyleDescription)
                {
                    this._shieldBlockStyleDescription = value;
                    OnPropertyChanged("ShieldBlockStyleDescription");
                }
            }
        }

        [DataSourceProperty]
        public SelectorVM<SelectorItemVM> WeaponBlockStyleSelector
        {
            get
            {
                return this._weaponBlockStyleSelector;
            }
            set
            {
                if (value != this._weaponBlockStyleSelector)
                {
                    this._weaponBlockStyleSelector = value;
                    OnPropertyChanged("WeaponBlockStyleSelector");
                }
            }
        }

        [DataSourceProperty]
        public bool ShouldShowConstantDragSensitivitySliders
        {
            get
            {
                return this._shouldShowConstantDragSensitivitySliders;
            }
            set
            {
                if (value != this._shouldShowConstantDragSensitivitySliders)
                {
                    this._shouldShowConstantDragSensitivitySliders = value;
                    OnPropertyChanged("ShouldShowConstantDragSensitivitySliders");
                }
            }
        }

        [DataSourceProperty]
        public bool IgnoreShield
        {
            get
            {
                return this._ignoreShield;
            }
            set
            {
                if (value != this._ignoreShield)
                {
                    this._ignoreShield = value;
                    // Keeps the inverse flag in step, but only when IgnoreShield actually changes.
                    this.IgnoreShieldOpposite = !this._ignoreShield;
                    OnPropertyChanged("IgnoreShield");
                }
            }
        }

        [DataSourceProperty]
        public bool IgnoreShieldOpposite
        {
            get
            {
                return this._ignoreShieldOpposite;
            }
            set
            {
                if (value != this._ignoreShieldOpposite)
                {
                    this._ignoreShieldOpposite = value;
                    OnPropertyChanged("IgnoreShieldOpposite");
                }
            }
        }

        [DataSourceProperty]
        public SelectorVM<SelectorItemVM> ShieldBlockStyleSelector
        {
            get
            {
                return this._shieldBlockStyleSelector;
            }
            set
            {
                if (value != this._shieldBlockStyleSelector)
                {
                    this._shieldBlockStyleSelector = value;
                    OnPropertyChanged("ShieldBlockStyleSelector");
                }
            }
        }

        public AutoBlockerConfigMenuVM()
        {
            // One table holds both weapon and shield entries, keyed by boxed enum values. Boxed
            // enums of different types never compare equal, so WeaponBlockStyles.Constant and
            // ShieldBlockStyles.Default, both 0, are separate keys.
            Dictionary<Enum, AutoBlockerBlockStyle> blockStyles = AutoBlocker.autoBlocker.blockStyles;
            // Starts at the configured weapon style. The callback maps the selected index back to
            // the enum by a plain cast; for example, index 1 becomes ConstantDrag, which shows its
            // description and turns the sensitivity sliders on.
            WeaponBlockStyleSelector = new SelectorVM<SelectorItemVM>((int)AutoBlockerConfigManager.config.currentWeaponBlockStyle, selector =>
            {
                // An index with no matching WeaponBlockStyles key in the table would throw
                // KeyNotFoundException here.
                WeaponBlockStyleDescription = blockStyles[(WeaponBlockStyles)selector.SelectedIndex].description;
                // The cast assumes the entry stored under a WeaponBlockStyles key is an
                // AutoBlockerWeaponBlockStyle.
                ShouldShowConstantDragSensitivitySliders = ((AutoBlockerWeaponBlockStyle)blockStyles[(WeaponBlockStyles)selector.SelectedIndex]).weaponBlockStyle == WeaponBlockStyles.ConstantDrag;
            });
            // The exact type match keeps only weapon entries. They are added in the table's
            // enumeration order, which has to line up with the WeaponBlockStyles values for the
            // callback's cast to pick the right entry.
            foreach (AutoBlockerWeaponBlockStyle weaponBlockStyle in blockStyles.Values.Where(val => val.GetType() == typeof(AutoBlockerWeaponBlockStyle)))
            {
                WeaponBlockStyleSelector.AddItem(new SelectorItemVM(weaponBlockStyle.name));
            }
            // Same scheme for shields: index 2 maps to BlockDownWhenNoFocusEnemy and shows that
            // entry's description.
            ShieldBlockStyleSelector = new SelectorVM<SelectorItemVM>((int)AutoBlockerConfigManager.config.currentShieldBlockStyle, selector =>
            {
                ShieldBlockStyleDescription = blockStyles[(ShieldBlockStyles)selector.SelectedIndex].description;
            });
            foreach (AutoBlockerShieldBlockStyle shieldBlockStyle in blockStyles.Values.Where(val => val.GetType() == typeof(AutoBlockerShieldBlockStyle)))
            {
                ShieldBlockStyleSelector.AddItem(new SelectorItemVM(shieldBlockStyle.name));
            }
            // Setting IgnoreShieldOpposite explicitly matters when the config value is false.
            // IgnoreShield is already false, so its setter does nothing, and the inverse would
            // otherwise stay false.
            IgnoreShield = AutoBlockerConfigManager.config.ignoreShield;
            IgnoreShieldOpposite = !IgnoreShield;
            ConstantDragXSensitivity = AutoBlockerConfigManager.config.mouseXMovementDeadZoneForConstantDragBlockStyle;
            // The slider bounds come from config only here; RefreshValues and ApplyAction leave
            // them alone.
            MinConstantDragXSensitivity = AutoBlockerConfigManager.config.minMouseXMovementDeadZoneForConstantDragBlockStyle;
            MaxConstantDragXSensitivity = AutoBlockerConfigManager.config.maxMouseXMovementDeadZoneForConstantDragBlockStyle;
            ConstantDragYSensitivity = AutoBlockerConfigManager.config.mouseYMovementDeadZoneForConstantDragBlockStyle;
            MinConstantDragYSensitivity = AutoBlockerConfigManager.config.minMouseYMovementDeadZoneForConstantDragBlockStyle;
            MaxConstantDragYSensitivity = AutoBlockerConfigManager.config.maxMouseYMovementDeadZoneForConstantDragBlockStyle;
            // Needed when a sensitivity equals the field default of 0: the setter skips, the text
            // stays null, and this line turns it into "0.00".
            ConstantDragXSensitivityToString = ConstantDragXSensitivity.ToString("F");
            ConstantDragYSensitivityToString = ConstantDragYSensitivity.ToString("F");
            // Pushes the configured indices into the selectors now that they hold their items.
            RefreshValues();
        }

        private void ApplyAction()
        {
            // Indices become enum values by cast, the same mapping the selector callbacks use.
            // Only the styles, the shield flag and the two sensitivities are written, so the
            // slider bounds in config stay as they were.
            AutoBlockerConfigManager.config.currentWeaponBlockStyle = (WeaponBlockStyles)WeaponBlockStyleSelector.SelectedIndex;
            AutoBlockerConfigManager.config.currentShieldBlockStyle = (ShieldBlockStyles)ShieldBlockStyleSelector.SelectedIndex;
            AutoBlockerConfigManager.config.ignoreShield = IgnoreShield;
            AutoBlockerConfigManager.config.mouseXMovementDeadZoneForConstantDragBlockStyle = ConstantDragXSensitivity;
            AutoBlockerConfigManager.config.mouseYMovementDeadZoneForConstantDragBlockStyle = ConstantDragYSensitivity;
            AutoBlockerConfigManager.SaveConfig();
            ScreenManager.PopScreen();
        }

        private void CancelAction()
        {
            // Edits made in this view model are never copied to the config on this path.
            ScreenManager.PopScreen();
        }

        private void ResetAction()
        {
            // Replaces the live config through the manager, then RefreshValues copies its values
            // into the view. The menu stays open, so Apply or Cancel can still follow.
            AutoBlockerConfigManager.CreateConfig();
            RefreshValues();
        }

        /// <summary>
        /// Reloads the editable values from the current config, and the null checks let it run
        /// before the selectors exist. Setting SelectedIndex goes through the selector, so its
        /// change callback can refresh the descriptions and slider visibility.
        /// </summary>
        public override void RefreshValues()
        {
            base.RefreshValues();
            if (WeaponBlockStyleSelector != null)
            {
                WeaponBlockStyleSelector.SelectedIndex = (int)AutoBlockerConfigManager.config.currentWeaponBlockStyle;
                WeaponBlockStyleSelector.RefreshValues();
            }
            if (ShieldBlockStyleSelector != null)
            {
                ShieldBlockStyleSelector.SelectedIndex = (int)AutoBlockerConfigManager.config.currentShieldBlockStyle;
                ShieldBlockStyleSelector.RefreshValues();
            }
            // IgnoreShieldOpposite is set explicitly for the same reason as in the constructor.
            IgnoreShield = AutoBlockerConfigManager.config.ignoreShield;
            IgnoreShieldOpposite = !IgnoreShield;
            ConstantDragXSensitivity = AutoBlockerConfigManager.config.mouseXMovementDeadZoneForConstantDragBlockStyle;
            ConstantDragYSensitivity = AutoBlockerConfigManager.config.mouseYMovementDeadZoneForConstantDragBlockStyle;
            // As in the constructor, this covers a sensitivity setter that skipped because the
            // value was unchanged.
            ConstantDragXSensitivityToString = ConstantDragXSensitivity.ToString("F");
            ConstantDragYSensitivityToString = ConstantDragYSensitivity.ToString("F");
        }
    }
    /// <summary>
    /// Declaration order gives the values 0 to 4 that weapon selector indices are cast to, so
    /// reordering members changes which style each selector position selects.
    /// </summary>
    internal enum WeaponBlockStyles
    {
        Constant,
        ConstantDrag,
        ConstantMove,
        OnClick,
        Off
    }

    internal class AutoBlockerWeaponBlockStyle : AutoBlockerBlockStyle
    {
        /// <summary>
        /// Typed copy of the style, so the menu can compare it with WeaponBlockStyles.ConstantDrag
        /// directly.
        /// </summary>
        public WeaponBlockStyles weaponBlockStyle;

        public AutoBlockerWeaponBlockStyle(WeaponBlockStyles weaponBlockStyle, string description, Action blockLogic) : base(weaponBlockStyle, description, blockLogic)
        {
            this.weaponBlockStyle = weaponBlockStyle;
        }
    }
}
