namespace Keza.View;

/// <summary>Colour math in the OKLCH space (OKLab lightness, chroma, hue).</summary>
public static class OklchColorUtils
{
    /// <summary>Lightness step from the app background to the first surface level.</summary>
    private const double Surface1LightnessStep = 0.04;

    /// <summary>
    /// The first surface level over a background: the same hue and chroma, lightness moved away from the
    /// background's towards the middle (lighter on dark backgrounds, darker on light ones).
    /// </summary>
    public static (int r, int g, int b) CalculateSurface1(int r, int g, int b)
    {
        var (l, c, h) = RgbToOklch(r, g, b);
        l = l < 0.5 ? l + Surface1LightnessStep : l - Surface1LightnessStep;
        return OklchToRgb(Math.Clamp(l, 0, 1), c, h);
    }

    public static string RgbToHex(int r, int g, int b) =>
        $"#{Math.Clamp(r, 0, 255):x2}{Math.Clamp(g, 0, 255):x2}{Math.Clamp(b, 0, 255):x2}";

    private static (double l, double c, double h) RgbToOklch(int r, int g, int b)
    {
        double lr = ToLinear(r / 255.0), lg = ToLinear(g / 255.0), lb = ToLinear(b / 255.0);

        double l = Math.Cbrt(0.4122214708 * lr + 0.5363325363 * lg + 0.0514459929 * lb);
        double m = Math.Cbrt(0.2119034982 * lr + 0.6806995451 * lg + 0.1073969566 * lb);
        double s = Math.Cbrt(0.0883024619 * lr + 0.2817188376 * lg + 0.6299787005 * lb);

        double okL = 0.2104542553 * l + 0.7936177850 * m - 0.0040720468 * s;
        double okA = 1.9779984951 * l - 2.4285922050 * m + 0.4505937099 * s;
        double okB = 0.0259040371 * l + 0.7827717662 * m - 0.8086757660 * s;

        return (okL, Math.Sqrt(okA * okA + okB * okB), Math.Atan2(okB, okA));
    }

    private static (int r, int g, int b) OklchToRgb(double okL, double c, double h)
    {
        double okA = c * Math.Cos(h), okB = c * Math.Sin(h);

        double l = Math.Pow(okL + 0.3963377774 * okA + 0.2158037573 * okB, 3);
        double m = Math.Pow(okL - 0.1055613458 * okA - 0.0638541728 * okB, 3);
        double s = Math.Pow(okL - 0.0894841775 * okA - 1.2914855480 * okB, 3);

        double lr = 4.0767416621 * l - 3.3077115913 * m + 0.2309699292 * s;
        double lg = -1.2684380046 * l + 2.6097574011 * m - 0.3413193965 * s;
        double lb = -0.0041960863 * l - 0.7034186147 * m + 1.7076147010 * s;

        return (ToByte(lr), ToByte(lg), ToByte(lb));
    }

    private static double ToLinear(double v) => v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);

    private static int ToByte(double linear)
    {
        linear = Math.Clamp(linear, 0, 1);
        double v = linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055;
        return (int)Math.Round(v * 255);
    }
}
