// Stand-in for the game engine's TaleWorlds.Library and TaleWorlds.Localization: only the types
// and members that AutoBlocker and the game stand-in call.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace TaleWorlds.Library
{
    public struct Vec2
    {
        public float x;
        public float y;

        public Vec2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vec3
    {
        public float x;
        public float y;
        public float z;

        public Vec3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Vec2 AsVec2 => new Vec2(this.x, this.y);

        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static float DotProduct(Vec3 a, Vec3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        /// <summary>
        /// The same direction at length 1; a zero vector stays zero, as it has no direction.
        /// </summary>
        public Vec3 NormalizedCopy()
        {
            float length = (float)Math.Sqrt(DotProduct(this, this));
            return length > 0 ? new Vec3(this.x / length, this.y / length, this.z / length) : this;
        }
    }

    /// <summary>
    /// The engine's own float maths, as net472 has no System.MathF. Round gives an int, which the
    /// ConstantMove style assigns straight to an int.
    /// </summary>
    public static class MathF
    {
        public static float Abs(float value) => Math.Abs(value);

        public static int Round(float value) => (int)Math.Round(value);

        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// True when the value shares any bit with the given flags.
        /// </summary>
        public static bool HasAnyFlag<T>(this T value, T flags) where T : struct, Enum
        {
            return (Convert.ToInt64(value) & Convert.ToInt64(flags)) != 0;
        }
    }

    public class MBReadOnlyList<T> : ReadOnlyCollection<T>
    {
        public MBReadOnlyList(IList<T> list) : base(list)
        {
        }
    }

    /// <summary>
    /// Marks the view model properties that a movie may bind.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DataSourceProperty : Attribute
    {
    }

    public abstract class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual void RefreshValues()
        {
        }
    }
}

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        private readonly string _value;

        public TextObject(string value)
        {
            this._value = value;
        }

        public override string ToString() => this._value;
    }
}
