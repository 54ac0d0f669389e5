// Stand-in for the CAD host's Rhino.Display.Color4f, written for this project: a colour with
// float channels from 0 to 1.
using System;
using System.Drawing;

namespace Rhino.Display
{
    [Serializable]
    public struct Color4f
    {
        public float R { get; }
        public float G { get; }
        public float B { get; }
        public float A { get; }

        public Color4f(float red, float green, float blue, float alpha) { R = red; G = green; B = blue; A = alpha; }
        public Color4f(Color color) : this(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f) { }

        public static Color4f Black => new Color4f(0, 0, 0, 1);

        static int Byte(float x) => (int)Math.Round(Math.Max(0, Math.Min(1, x)) * 255);
        public Color AsSystemColor() => Color.FromArgb(Byte(A), Byte(R), Byte(G), Byte(B));
    }
}
