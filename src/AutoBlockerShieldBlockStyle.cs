/*
 * Shield blocking modes and their block-style entry; enum order matches the shield selector
 * indices the config menu casts from.
 */
namespace AutoBlocker
{
    internal enum ShieldBlockStyles
    {
        Default,
        AlwaysBlockDown,
        BlockDownWhenNoFocusEnemy
    }

    internal class AutoBlockerShieldBlockStyle : AutoBlockerBlockStyle
    {
        public ShieldBlockStyles shieldBlockStyle;

        public AutoBlockerShieldBlockStyle(ShieldBlockStyles shieldBlockStyle, string description) : base(shieldBlockStyle, description)
        {
            this.shieldBlockStyle = shieldBlockStyle;
        }
    }
}
