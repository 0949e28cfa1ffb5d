namespace BitWaferMap
{
    /// <summary>
    /// A read-only view of a die with its grid position and a typed Tag.
    /// </summary>
    public interface IDieInfo<T>
    {
        int X { get; }
        int Y { get; }
        int Row { get; }
        int Col { get; }
        T Tag { get; }
        string BinCode { get; }
    }
}
