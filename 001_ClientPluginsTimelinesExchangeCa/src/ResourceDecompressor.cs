/// <summary>
/// Unpacks the hidden string and constant tables of 0_Common.cs. Those tables are not decoded in
/// this tree, so unpacking always fails and every lookup in them stops here.
/// </summary>
internal static class ResourceDecompressor
{
    public static System.IO.Stream Unpack(System.IO.Stream packed)
    {
        throw new System.NotSupportedException("The hidden resource tables are not decoded here.");
    }
}
