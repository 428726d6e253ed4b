/*
 * Declares whether a grid query target is available and, if not, why.
 */
using SytaFen.Core.Completion;
using SytaFen.Core.Metadata;

namespace SytaFen.Core.DataScripting
{
    public enum GridTargetStatus
    {
        Available,
        NoTables,
        InvalidQuery,
        QueryTooLarge
    }
}
