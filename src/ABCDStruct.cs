/// <summary>
/// 128-bit struct to represent a guid or MD5.
/// </summary>
struct ABCDStruct
{
    /// <summary>
    /// The four 32-bit fields together hold all 128 bits, A first.
    /// </summary>
    public uint A;  // First 32 bit segment
    public uint B;  // Second 32 bit segment
    public uint C;  // Third 32 bit segment
    public uint D;  // Fourth 32 bit segment
}
