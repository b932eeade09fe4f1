/// <summary>
/// Stand-in: the code's hidden string table is not part of this source, so no string is decoded
/// or guessed here; every lookup throws.
/// </summary>
internal static class StringLookup
{
    internal static string skx(int id) =>
        throw new NotSupportedException($"The hidden string table (entry {id}) is not part of this source.");
}
