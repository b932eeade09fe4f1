/// <summary>
/// Stand-in: the code's hidden constant table is not part of this source, so no constant is
/// decoded or guessed here; every lookup throws.
/// </summary>
internal static class ArithmeticHelper
{
    internal static int sld(int id) =>
        throw new NotSupportedException($"The hidden constant table (entry {id}) is not part of this source.");
}
