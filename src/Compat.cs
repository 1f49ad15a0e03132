/*
 * Clamp helpers used by AppConfig.Validate: below min gives min, above max gives max.
 */
namespace TinyShell
{
    internal static class Compat
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);
        public static double Clamp(double value, double min, double max) => value < min ? min : (value > max ? max : value);
    }
}
