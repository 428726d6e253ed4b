/*
 * Resolves a position in a SQL editor document to one user-defined metadata object, and defines an
 * immutable record of script validation outcomes. Resolve finds the object reference at the
 * position, checks that the metadata snapshot still belongs to the expected tab, connection and
 * document version, then narrows the snapshot's objects by kind, name and schema. Each exit that
 * does not throw returns an ObjectDefinitionResolution whose flags show how far resolution got. A
 * target is included only when exactly one candidate remains. The validation result class stores
 * its inputs after clamping counts to zero or more and replacing null strings with defaults.
 */
namespace SytaFen.Core.Navigation;

using System;
using System.Linq;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;

public sealed class ObjectDefinitionResolver
{
    /// <summary>
    /// If this name appears in the snapshot's UnavailableSections, compared case-insensitively, the
    /// snapshot is treated as unsafe, because the object list may be incomplete.
    /// </summary>
    private const string ObjectsSection = "objects";

    public ObjectDefinitionResolution Resolve(
        int position,
        SqlObjectReferenceMap referenceMap,
        MetadataSnapshot snapshot,
        EditorContextStamp expectedContext)
    {
        // A negative position throws before the map is consulted. Every other failure is reported
        // through the returned flags instead.
        if (position < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(position));
        }

        // A null map or a position with no reference gives a result with both acceptance flags
        // false and zero matches.
        if (referenceMap is null || !referenceMap.TryFind(position, out var reference))
        {
            return Empty(lexicalAccepted: false, safeSnapshotAccepted: false);
        }

        // Once this is true, the snapshot is known to be non-null, so the member accesses below
        // cannot hit a null snapshot.
        var safe = IsSafeSnapshot(referenceMap, snapshot, expectedContext);
        // Cross-database references are never resolved against this snapshot, even when it is
        // safe. The result still records that the lexical check passed and whether the snapshot
        // was safe.
        if (!safe || reference.IsCrossDatabase)
        {
            return new ObjectDefinitionResolution(
                null,
                lexicalContextAccepted: true,
                safeSnapshotAccepted: safe,
                metadataMatchCount: 0,
                reference.IsCrossDatabase);
        }

        // Schemas whose Id occurs more than once are dropped entirely. For example, two schemas
        // with Id 5 both leave the dictionary, so no object with SchemaId 5 can match.
        var schemas = snapshot.Schemas
            .GroupBy(static schema => schema.Id)
            .Where(static group => group.Count() == 1)
            .ToDictionary(static group => group.Key, static group => group.Single());

        // An empty SchemaName matches any schema. An unqualified Orders that exists in two schemas
        // therefore yields two candidates and no target. Names are compared ordinally and ignore
        // case.
        var candidates = snapshot.Objects
            .Where(metadataObject =>
                !metadataObject.IsSystemObject &&
                IsExpectedKind(reference.Kind, metadataObject.Kind) &&
                string.Equals(metadataObject.Name, reference.ObjectName, StringComparison.OrdinalIgnoreCase) &&
                schemas.TryGetValue(metadataObject.SchemaId, out var schema) &&
                (reference.SchemaName.Length == 0 ||
                    string.Equals(schema.Name, reference.SchemaName, StringComparison.OrdinalIgnoreCase)))
            .Select(metadataObject => (Object: metadataObject, Schema: schemas[metadataObject.SchemaId]))
            .ToArray();

        // Zero or several candidates produce no target, but the count is kept so callers can tell
        // "not found" from "ambiguous".
        if (candidates.Length != 1)
        {
            return new ObjectDefinitionResolution(null, true, true, candidates.Length, false);
        }

        var target = candidates[0];
        return new ObjectDefinitionResolution(
            new ObjectDefinitionTarget(
                objectId: target.Object.Id,
                kind: target.Object.Kind,
                schemaName: target.Schema.Name,
                objectName: target.Object.Name,
                referenceStart: reference.Start,
                referenceLength: reference.Length),
            true,
            true,
            1,
            false);
    }

    /// <summary>
    /// Returns true only when every check passes: both inputs are non-null, the state is not
    /// Unavailable, the map's document version matches, the tab id matches exactly with
    /// case-sensitive ordinal comparison, the connection version matches, and the objects section
    /// is not listed as unavailable.
    /// </summary>
    private static bool IsSafeSnapshot(
        SqlObjectReferenceMap map,
        MetadataSnapshot? snapshot,
        EditorContextStamp? expectedContext)
    {
        if (snapshot is null ||
            expectedContext is null ||
            snapshot.State == MetadataLoadState.Unavailable ||
            map.DocumentVersion != expectedContext.DocumentVersion ||
            !string.Equals(snapshot.ContextStamp.TabId, expectedContext.TabId, StringComparison.Ordinal) ||
            snapshot.ContextStamp.ConnectionVersion != expectedContext.ConnectionVersion)
        {
            return false;
        }

        return !snapshot.UnavailableSections.Any(static section =>
            string.Equals(section, ObjectsSection, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// TableOrView accepts either tables or views. Each other reference kind accepts only its
    /// same-named object kind. Any unlisted reference kind matches nothing.
    /// </summary>
    private static bool IsExpectedKind(SqlObjectReferenceKind referenceKind, MetadataObjectKind objectKind) => referenceKind switch
    {
        SqlObjectReferenceKind.TableOrView =>
            objectKind is MetadataObjectKind.Table or MetadataObjectKind.View,
        SqlObjectReferenceKind.StoredProcedure =>
            objectKind == MetadataObjectKind.StoredProcedure,
        SqlObjectReferenceKind.ScalarFunction =>
            objectKind == MetadataObjectKind.ScalarFunction,
        SqlObjectReferenceKind.TableValuedFunction =>
            objectKind == MetadataObjectKind.TableValuedFunction,
        SqlObjectReferenceKind.Sequence =>
            objectKind == MetadataObjectKind.Sequence,
        _ => false
    };

    /// <summary>
    /// Builds a result with no target, zero matches and no cross-database flag.
    /// </summary>
    private static ObjectDefinitionResolution Empty(bool lexicalAccepted, bool safeSnapshotAccepted) =>
        new(null, lexicalAccepted, safeSnapshotAccepted, 0, false);
}

/// <summary>
/// Immutable outcome of checking a definition script. The constructor is internal, so only this
/// assembly can create instances.
/// </summary>
public sealed class ObjectDefinitionScriptValidationResult
{
    internal ObjectDefinitionScriptValidationResult(
        bool isValid,
        int scriptLength,
        int batchCount,
        bool parseSuccess,
        int parseErrorCount,
        int createStatementCount,
        int moduleStatementCount,
        int topLevelModuleDeclarationCount,
        int matchingModuleDeclarationCount,
        int nestedCreateStatementCount,
        string matchingModuleKind,
        string detectedObjectKind,
        MetadataObjectKind expectedObjectKind,
        bool objectKindMatch,
        bool schemaPresent,
        bool schemaMatch,
        bool nameMatch,
        bool createFormDetected,
        bool alterFormDetected,
        string rejection,
        int primaryObjectDeclarationCount = 0,
        int matchingPrimaryObjectCount = 0,
        int auxiliaryCreateCount = 0,
        int auxiliaryAlterCount = 0,
        int unrelatedPrimaryObjectCount = 0,
        string validationPolicy = "single-create")
    {
        IsValid = isValid;
        // Every count is clamped at zero, so a passed value of -3 is stored as 0.
        ScriptLength = Math.Max(0, scriptLength);
        BatchCount = Math.Max(0, batchCount);
        ParseSuccess = parseSuccess;
        ParseErrorCount = Math.Max(0, parseErrorCount);
        CreateStatementCount = Math.Max(0, createStatementCount);
        ModuleStatementCount = Math.Max(0, moduleStatementCount);
        TopLevelModuleDeclarationCount = Math.Max(0, topLevelModuleDeclarationCount);
        MatchingModuleDeclarationCount = Math.Max(0, matchingModuleDeclarationCount);
        NestedCreateStatementCount = Math.Max(0, nestedCreateStatementCount);
        // Null strings become "none", so these properties never return null.
        MatchingModuleKind = matchingModuleKind ?? "none";
        DetectedObjectKind = detectedObjectKind ?? "none";
        ExpectedObjectKind = expectedObjectKind;
        ObjectKindMatch = objectKindMatch;
        SchemaPresent = schemaPresent;
        SchemaMatch = schemaMatch;
        NameMatch = nameMatch;
        CreateFormDetected = createFormDetected;
        AlterFormDetected = alterFormDetected;
        Rejection = rejection ?? "none";
        // These trailing counts default to 0 when callers omit them.
        PrimaryObjectDeclarationCount = Math.Max(0, primaryObjectDeclarationCount);
        MatchingPrimaryObjectCount = Math.Max(0, matchingPrimaryObjectCount);
        AuxiliaryCreateCount = Math.Max(0, auxiliaryCreateCount);
        AuxiliaryAlterCount = Math.Max(0, auxiliaryAlterCount);
        UnrelatedPrimaryObjectCount = Math.Max(0, unrelatedPrimaryObjectCount);
        // The policy falls back to "single-create" both when the argument is omitted and when null
        // is passed explicitly.
        ValidationPolicy = validationPolicy ?? "single-create";
    }

    public bool IsValid { get; }
    public int ScriptLength { get; }
    public int BatchCount { get; }
    public bool ParseSuccess { get; }
    public int ParseErrorCount { get; }
    public int CreateStatementCount { get; }
    public int ModuleStatementCount { get; }
    public int TopLevelModuleDeclarationCount { get; }
    public int MatchingModuleDeclarationCount { get; }
    public int NestedCreateStatementCount { get; }
    public string MatchingModuleKind { get; }
    public string DetectedObjectKind { get; }
    public MetadataObjectKind ExpectedObjectKind { get; }
    public bool ObjectKindMatch { get; }
    public bool SchemaPresent { get; }
    public bool SchemaMatch { get; }
    public bool NameMatch { get; }
    public bool CreateFormDetected { get; }
    public bool AlterFormDetected { get; }
    public string Rejection { get; }
    public int PrimaryObjectDeclarationCount { get; }
    public int MatchingPrimaryObjectCount { get; }
    public int AuxiliaryCreateCount { get; }
    public int AuxiliaryAlterCount { get; }
    public int UnrelatedPrimaryObjectCount { get; }
    public string ValidationPolicy { get; }
}
