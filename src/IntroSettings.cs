/*
 * Holds intro preferences: a shown-once flag, a mode defaulting to daily, muting on by default,
 * and the last shown date.
 */
namespace TinyShell
{
    internal sealed class IntroSettings
    {
        public bool ShownOnce { get; set; }
        public string Mode { get; set; } = "daily";
        public bool Muted { get; set; } = true;
        public string LastShownDate { get; set; } = "";
    }
}
