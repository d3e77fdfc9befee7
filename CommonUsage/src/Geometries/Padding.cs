using System;

namespace CommonUsage.Geometries
{
    /// <summary>
    /// Which straight 1000-unit extensions past a path's ends take part in queries: bit 0x10 the
    /// line before the start, bit 0x01 the line after the end. AD and EndAndEnd are other names
    /// for both ends.
    /// </summary>
    [Flags]
    public enum Padding
    {
        Zero = 0,
        EndExtend = 0x01,
        StartExtendEndExtend = 0x11,
        EndAndEnd = StartExtendEndExtend,
        AD = StartExtendEndExtend
    }
}
