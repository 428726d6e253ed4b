/*
 * Holds the object that a navigation request resolved to, plus the recorded outcome of that
 * resolution attempt.
 */
using System;
using global::SytaFen.Core.Metadata;

namespace SytaFen.Core.Navigation;

public sealed class ObjectDefinitionTarget
{
    /// <summary>
    /// The internal constructor does no validation and maps null parent names to empty strings,
    /// leaving every other value as given.
    /// </summary>
    internal ObjectDefinitionTarget(int objectId, MetadataObjectKind kind,
        string schemaName, string objectName, int referenceStart,
        int referenceLength, int parentObjectId = 0,
        string parentSchemaName = "", string parentObjectName = "")
    {
        ObjectId = objectId;
        Kind = kind;
        SchemaName = schemaName;
        ObjectName = objectName;
        ReferenceStart = referenceStart;
        ReferenceLength = referenceLength;
        ParentObjectId = parentObjectId;
        ParentSchemaName = parentSchemaName ?? string.Empty;
        ParentObjectName = parentObjectName ?? string.Empty;
    }

    public int ObjectId { get; }
    public MetadataObjectKind Kind { get; }
    public string SchemaName { get; }
    public string ObjectName { get; }
    public int ReferenceStart { get; }
    public int ReferenceLength { get; }
    public int ParentObjectId { get; }
    public string ParentSchemaName { get; }
    public string ParentObjectName { get; }

    /// <summary>
    /// Validates the identity and builds a target whose reference span starts at 0 and covers the
    /// text schema.object; for dbo and Orders the length is 3 + 1 + 6 = 10. Parent values pass
    /// through unchecked, with 0 and empty strings as the defaults.
    /// </summary>
    public static ObjectDefinitionTarget CreateExact(int objectId,
        MetadataObjectKind kind, string schemaName, string objectName,
        int parentObjectId = 0, string parentSchemaName = "",
        string parentObjectName = "")
    {
        if (objectId <= 0) throw new ArgumentOutOfRangeException(nameof(objectId));
        if (kind == MetadataObjectKind.Unknown) throw new ArgumentOutOfRangeException(nameof(kind));
        if (string.IsNullOrWhiteSpace(schemaName))
            throw new ArgumentException("A schema name is required.", nameof(schemaName));
        if (string.IsNullOrWhiteSpace(objectName))
            throw new ArgumentException("An object name is required.", nameof(objectName));
        return new ObjectDefinitionTarget(objectId, kind, schemaName, objectName,
            0, (schemaName + "." + objectName).Length,
            parentObjectId, parentSchemaName, parentObjectName);
    }
}

public sealed class ObjectDefinitionResolution
{
    internal ObjectDefinitionResolution(ObjectDefinitionTarget target,
        bool lexicalContextAccepted, bool safeSnapshotAccepted,
        int metadataMatchCount, bool crossDatabaseRejected)
    {
        Target = target;
        LexicalContextAccepted = lexicalContextAccepted;
        SafeSnapshotAccepted = safeSnapshotAccepted;
        MetadataMatchCount = metadataMatchCount;
        CrossDatabaseRejected = crossDatabaseRejected;
    }

    public ObjectDefinitionTarget Target { get; }
    /// <summary>
    /// Resolution depends only on a target being present; the flags and match count are stored as
    /// given and do not affect it.
    /// </summary>
    public bool IsResolved => Target != null;
    public bool LexicalContextAccepted { get; }
    public bool SafeSnapshotAccepted { get; }
    public int MetadataMatchCount { get; }
    public bool CrossDatabaseRejected { get; }
}
