/*
 * Records where each object name sits in a document's text and looks up the one under a given
 * character position. SqlObjectReferenceMap sorts the references by start offset once, at
 * construction, and ties the set to a non-negative document version.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SytaFen.Core.Navigation;

public sealed class SqlObjectReference
{
    internal SqlObjectReference(SqlObjectReferenceKind kind, string serverName,
        string databaseName, string schemaName, string objectName,
        int start, int length)
    {
        Kind = kind;
        ServerName = serverName ?? string.Empty;
        DatabaseName = databaseName ?? string.Empty;
        SchemaName = schemaName ?? string.Empty;
        ObjectName = objectName ?? throw new ArgumentNullException(nameof(objectName));
        Start = start;
        Length = length;
    }

    public SqlObjectReferenceKind Kind { get; }
    public string ServerName { get; }
    public string DatabaseName { get; }
    public string SchemaName { get; }
    public string ObjectName { get; }
    public int Start { get; }
    public int Length { get; }
    /// <summary>
    /// End is exclusive: Start 5 and Length 3 cover positions 5, 6 and 7, and Contains(8) is false.
    /// </summary>
    public int End => Start + Length;
    /// <summary>
    /// Any non-empty server or database part makes the reference cross-database, whatever database
    /// that part names.
    /// </summary>
    public bool IsCrossDatabase => ServerName.Length != 0 || DatabaseName.Length != 0;
    public bool Contains(int position) => position >= Start && position < End;
}

public sealed class SqlObjectReferenceMap
{
    private readonly IReadOnlyList<SqlObjectReference> references;

    internal SqlObjectReferenceMap(long documentVersion,
        IEnumerable<SqlObjectReference> references)
    {
        if (documentVersion < 0) throw new ArgumentOutOfRangeException(nameof(documentVersion));
        if (references == null) throw new ArgumentNullException(nameof(references));
        DocumentVersion = documentVersion;
        this.references = new ReadOnlyCollection<SqlObjectReference>(
            references.OrderBy(reference => reference.Start).ToArray());
    }

    public long DocumentVersion { get; }
    public IReadOnlyList<SqlObjectReference> References => references;

    public bool TryFind(int position, out SqlObjectReference reference)
    {
        // A linear scan in start order, so if spans overlapped, the one with the lowest start
        // would win. Equal starts keep their input order because OrderBy is stable.
        reference = references.FirstOrDefault(candidate => candidate.Contains(position));
        return reference != null;
    }
}
