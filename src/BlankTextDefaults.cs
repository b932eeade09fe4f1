/// <summary>
/// Holds seven public static string fields, each starting empty; they are neither const nor
/// readonly, so any code can reassign them for the whole process.
/// </summary>
internal static class BlankTextDefaults
{
    public static string BlankText = string.Empty;

    public static string BlankLabel = string.Empty;

    public static string BlankTitle = string.Empty;

    public static string BlankCaption = string.Empty;

    public static string BlankHeader = string.Empty;

    public static string BlankFooter = string.Empty;

    public static string BlankNote = string.Empty;
}
