namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    /// <summary>Only tags the target does not hold yet are imported; existing tags stay as they are.</summary>
    OnlyMissing
}
