using System;

namespace SytaFen.Core.Metadata.Caching
{
    /// <summary>
    /// Supplies the current UTC time to metadata caching; as an interface, a fixed clock can stand
    /// in for it.
    /// </summary>
    public interface IMetadataCacheClock
    {
        DateTimeOffset UtcNow { get; }
    }
}
