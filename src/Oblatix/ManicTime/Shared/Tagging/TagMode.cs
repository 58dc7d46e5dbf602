namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    /// <summary>
    /// An imported tag replaces the target's tags that overlap it in time.
    /// </summary>
    Override
}
