/*
 * Read-only result of DetailQueryTrace.Snapshot: the latest request's object id and immutable
 * copies of its columns and parameters query sections.
 */
namespace SytaFen.SsmsExtension.Metadata;

internal sealed class DetailQueryTraceSnapshot
{
    internal DetailQueryTraceSnapshot(
        int? objectId,
        DetailQuerySectionSnapshot columns,
        DetailQuerySectionSnapshot parameters)
    {
        ObjectId = objectId;
        Columns = columns;
        Parameters = parameters;
    }

    internal int? ObjectId { get; }
    internal DetailQuerySectionSnapshot Columns { get; }
    internal DetailQuerySectionSnapshot Parameters { get; }
}
