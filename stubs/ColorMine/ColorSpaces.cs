// Stands in for the ColorMine.ColorSpaces NuGet package, which the registry here does not serve: only
// the members that Program.cs calls, converting sRGB (D65 white) through CIE XYZ to CIE L*a*b* and back.
using System;

namespace ColorMine.ColorSpaces
{
    public abstract class ColorSpace
    {
        protected abstract double[] ToXyz();

        protected abstract void FromXyz(double[] xyz);

        public T To<T>() where T : ColorSpace, new()
        {
            var target = new T();
            target.FromXyz(ToXyz());
            return target;
        }
    }

    /// <summary>
    /// An sRGB colour, each channel on a 0..255 scale.
    /// </summary>
    public class Rgb : ColorSpace
    {
        public double R { get; set; }
        public double G { get; set; }
        public double B { get; set; }

        private static double ToLinear(double channel)
        {
            var c = channel / 255;
            return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        // Channels outside 0..255 are held to that range, so every result fits Color.FromArgb.
        private static double FromLinear(double linear)
        {
            var c = linear <= 0.0031308 ? linear * 12.92 : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055;
            return Math.Min(255, Math.Max(0, c * 255));
        }

        protected override double[] ToXyz()
        {
            double r = ToLinear(R), g = ToLinear(G), b = ToLinear(B);
            return new[]
            {
                (0.4124564 * r + 0.3575761 * g + 0.1804375 * b) * 100,
                (0.2126729 * r + 0.7151522 * g + 0.0721750 * b) * 100,
                (0.0193339 * r + 0.1191920 * g + 0.9503041 * b) * 100
            };
        }

        protected override void FromXyz(double[] xyz)
        {
            double x = xyz[0] / 100, y = xyz[1] / 100, z = xyz[2] / 100;
            R = FromLinear(3.2404542 * x - 1.5371385 * y - 0.4985314 * z);
            G = FromLinear(-0.9692660 * x + 1.8760108 * y + 0.0415560 * z);
            B = FromLinear(0.0556434 * x - 0.2040259 * y + 1.0572252 * z);
        }
    }

    /// <summary>
    /// A CIE L*a*b* colour relative to the D65 white.
    /// </summary>
    public class Lab : ColorSpace
    {
        private static readonly double[] White = { 95.047, 100.0, 108.883 };
        private const double Delta = 6.0 / 29;

        public double L { get; set; }
        public double A { get; set; }
        public double B { get; set; }

        private static double F(double t)
        {
            return t > Delta * Delta * Delta ? Math.Pow(t, 1.0 / 3) : t / (3 * Delta * Delta) + 4.0 / 29;
        }

        private static double FInverse(double t)
        {
            return t > Delta ? t * t * t : 3 * Delta * Delta * (t - 4.0 / 29);
        }

        protected override double[] ToXyz()
        {
            var fy = (L + 16) / 116;
            return new[]
            {
                White[0] * FInverse(fy + A / 500),
                White[1] * FInverse(fy),
                White[2] * FInverse(fy - B / 200)
            };
        }

        protected override void FromXyz(double[] xyz)
        {
            double fx = F(xyz[0] / White[0]), fy = F(xyz[1] / White[1]), fz = F(xyz[2] / White[2]);
            L = 116 * fy - 16;
            A = 500 * (fx - fy);
            B = 200 * (fy - fz);
        }
    }
}
