/// <summary>How SecureSettings shows bytes: the default is the hex mode, value 1 the Base32 mode.</summary>
internal enum ViewMode
{
    Hex,
    Base32
}
