/*
 * Holds a window's position, size and maximized state as an immutable value that can be written to
 * a JSON object, read back from one and compared by value. ToJSON and Parse use the same five
 * property names, so a rect written by one is read back by the other with equal values.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Zennorio.WinForms.Utils
{
    /// <summary>
    /// The saved position and size of a window, in device-independent units.
    /// </summary>
    public class WindowRect : IEquatable<WindowRect>
    {
        public WindowRect(double left, double top, double width, double height, bool isMaximized)
        {
            this.Left = left;
            this.Top = top;
            this.Width = width;
            this.Height = height;
            this.IsMaximized = isMaximized;
        }

        public double Left { get; }
        public double Top { get; }
        public double Width { get; }
        public double Height { get; }
        public bool IsMaximized { get; }

        public JObject ToJSON()
        {
            return new JObject(
                new JProperty("left", this.Left),
                new JProperty("top", this.Top),
                new JProperty("width", this.Width),
                new JProperty("height", this.Height),
                new JProperty("isMaximized", this.IsMaximized)
            );
        }

        /// <summary>
        /// Each value is cast straight from its property, so a missing property throws instead of
        /// giving a default.
        /// </summary>
        public static WindowRect Parse(JObject json)
        {
            return new WindowRect(
                (double)json["left"], (double)json["top"], (double)json["width"], (double)json["height"], (bool)json["isMaximized"]
            );
        }

        /// <summary>
        /// The doubles are compared with ==, so fields must match exactly, and a NaN in any field
        /// makes a rect unequal even to itself.
        /// </summary>
        public bool Equals(WindowRect other)
        {
            return !(other is null) && this.Left == other.Left && this.Top == other.Top && this.Width == other.Width
                && this.Height == other.Height && this.IsMaximized == other.IsMaximized;
        }

        public override bool Equals(object obj) => this.Equals(obj as WindowRect);

        public override int GetHashCode() => HashCode.Combine(this.Left, this.Top, this.Width, this.Height, this.IsMaximized);

        /// <summary>
        /// Null on the left is checked before Equals is called: two null rects are equal, and null
        /// against a rect gives false.
        /// </summary>
        public static bool operator ==(WindowRect a, WindowRect b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(WindowRect a, WindowRect b) => !(a == b);
    }
}
