/*
 * Declares whether metadata is available and, when it is not, the reason.
 */
namespace SytaFen.Core.Context
{
    public enum MetadataAvailability
    {
        Available,
        HostUnavailable,
        MalformedHostContext
    }
}
