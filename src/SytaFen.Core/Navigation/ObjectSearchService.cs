/*
 * Searches a metadata snapshot for user objects whose name matches a query. First it checks that
 * the snapshot belongs to the expected tab and connection version and that its objects section
 * loaded. Usable snapshots are filtered and de-duplicated, each object is matched by bare name and
 * then by schema-qualified name, and the hits are ranked and sorted into a read-only result. An
 * unusable snapshot gives IsAvailable false with no matches.
 */
using System; using System.Collections.Generic; using System.Linq;
using SytaFen.Core.Completion;
using SytaFen.Core.Context;
using SytaFen.Core.Localization;
using SytaFen.Core.Metadata;
namespace SytaFen.Core.Navigation{public sealed class ObjectSearchMatch{internal ObjectSearchMatch(int objectId,MetadataObjectKind kind,string typeCode,string schemaName,string objectName,string kindDisplay){ObjectId=objectId;Kind=kind;TypeCode=typeCode??string.Empty;SchemaName=schemaName;ObjectName=objectName;KindDisplay=kindDisplay;} public int ObjectId{get;} public MetadataObjectKind Kind{get;} public string TypeCode{get;} public string SchemaName{get;} public string ObjectName{get;} public string DisplayName=>SchemaName+"."+ObjectName; public string KindDisplay{get;} public ObjectDefinitionTarget CreateNavigationTarget()=>ObjectDefinitionTarget.CreateExact(ObjectId,Kind,SchemaName,ObjectName,0,"",""); public override string ToString()=>DisplayName+"    "+KindDisplay;}
public sealed class ObjectSearchResult{
    public static string MetadataUnavailableMessage=>UiText.Get("Navigation.MetadataUnavailable");
    public static string NoMatchesMessage=>UiText.Get("Navigation.NoMatches");
    /// <summary>
    /// The matches are copied, so the result cannot change after it is built.
    /// </summary>
    internal ObjectSearchResult(bool isAvailable,IEnumerable<ObjectSearchMatch> matches){IsAvailable=isAvailable; Matches=new System.Collections.ObjectModel.ReadOnlyCollection<ObjectSearchMatch>(new List<ObjectSearchMatch>(matches));}
    public bool IsAvailable{get;} public IReadOnlyList<ObjectSearchMatch> Matches{get;}
}
public sealed class ObjectSearchService{
    private const string ObjectsSection="objects";
    public ObjectSearchResult Search(MetadataSnapshot snapshot,EditorContextStamp expectedContext,string query,CompletionMatchingMode matchingMode=CompletionMatchingMode.Smart){
        if(!IsSafeSnapshot(snapshot,expectedContext)){return new ObjectSearchResult(false,Array.Empty<ObjectSearchMatch>());}
        // A null query becomes empty, and surrounding whitespace is removed before matching.
        query=(query??string.Empty).Trim();
        // A schema id that appears more than once is dropped entirely. Objects in that schema then
        // fail the ContainsKey check below and are excluded.
        var schemas=snapshot.Schemas.GroupBy(schema=>schema.Id).Where(group=>group.Count()==1).ToDictionary(group=>group.Key,group=>group.Single());
        // System objects and unsupported kinds are skipped. Among entries sharing an Id, the name
        // that sorts first case-insensitively, then ordinally, wins. Ties in rank are broken by
        // schema, then name (case-insensitive before ordinal), then Id, so the order is fully
        // deterministic.
        var matches=snapshot.Objects.Where(item=>!item.IsSystemObject&&IsSupported(item.Kind)).GroupBy(item=>item.Id).Select(group=>group.OrderBy(item=>item.Name,StringComparer.OrdinalIgnoreCase).ThenBy(item=>item.Name,StringComparer.Ordinal).First()).Where(item=>schemas.ContainsKey(item.SchemaId)).Select(item=>CreateRanked(item,schemas[item.SchemaId],query,matchingMode)).Where(item=>item!=null).OrderBy(item=>item.Rank).ThenBy(item=>item.Match.SchemaName,StringComparer.OrdinalIgnoreCase).ThenBy(item=>item.Match.SchemaName,StringComparer.Ordinal).ThenBy(item=>item.Match.ObjectName,StringComparer.OrdinalIgnoreCase).ThenBy(item=>item.Match.ObjectName,StringComparer.Ordinal).ThenBy(item=>item.Match.ObjectId).Select(item=>item.Match).ToArray();
        return new ObjectSearchResult(true,matches);
    }
    private static RankedMatch CreateRanked(MetadataObject metadataObject,MetadataSchema schema,string query,CompletionMatchingMode matchingMode){
        CompletionMatch match=CompletionMatchingService.Match(metadataObject.Name,query,matchingMode);
        // When the bare name misses, the query is tried against "schema.name", so a query such as
        // "sales.ord" can still hit Orders.
        if(!match.IsMatch){match=CompletionMatchingService.Match(schema.Name+"."+metadataObject.Name,query,matchingMode);}
        // Rank is the match kind times 1,000,000 plus the match index, so kind dominates and
        // earlier positions win within a kind. For example, kind 1 at index 4 gives 1000004. A
        // negative index counts as 0. A miss returns null and is filtered out.
        return match.IsMatch?new RankedMatch((int)match.Kind*1000000+Math.Max(0,match.Index),new ObjectSearchMatch(metadataObject.Id,metadataObject.Kind,metadataObject.TypeCode,schema.Name,metadataObject.Name,KindDisplay(metadataObject))):null;}
    /// <summary>
    /// Only these six kinds are searchable; triggers, for example, never appear.
    /// </summary>
    private static bool IsSupported(MetadataObjectKind kind){return kind==MetadataObjectKind.Table||kind==MetadataObjectKind.View||kind==MetadataObjectKind.StoredProcedure||kind==MetadataObjectKind.ScalarFunction||kind==MetadataObjectKind.TableValuedFunction||kind==MetadataObjectKind.Sequence;}
    /// <summary>
    /// For table-valued functions, "IF" and "TF" (any case) get their own labels and any other code
    /// gets the generic Object.TableFunction text.
    /// </summary>
    public static string KindDisplay(MetadataObject metadataObject){switch(metadataObject.Kind){case MetadataObjectKind.Table:return UiText.Get("Object.Table");case MetadataObjectKind.View:return UiText.Get("Object.View");case MetadataObjectKind.StoredProcedure:return UiText.Get("Object.Procedure");case MetadataObjectKind.ScalarFunction:return UiText.Get("Object.ScalarFunction");case MetadataObjectKind.Sequence:return UiText.Get("Object.Sequence");case MetadataObjectKind.TableValuedFunction:return string.Equals(metadataObject.TypeCode,"IF",StringComparison.OrdinalIgnoreCase)?UiText.Get("Object.InlineTvf"):string.Equals(metadataObject.TypeCode,"TF",StringComparison.OrdinalIgnoreCase)?UiText.Get("Object.MultiTvf"):UiText.Get("Object.TableFunction");default:return metadataObject.Kind.ToString();}}
    /// <summary>
    /// The tab id must match ordinally and the connection version exactly, so a snapshot from
    /// another tab or an older connection is refused. The snapshot must not be Unavailable, and
    /// "objects" must not be listed as an unavailable section, compared case-insensitively.
    /// </summary>
    private static bool IsSafeSnapshot(MetadataSnapshot snapshot,EditorContextStamp expectedContext){return snapshot!=null&&expectedContext!=null&&snapshot.State!=MetadataLoadState.Unavailable&&string.Equals(snapshot.ContextStamp.TabId,expectedContext.TabId,StringComparison.Ordinal)&&snapshot.ContextStamp.ConnectionVersion==expectedContext.ConnectionVersion&&!snapshot.UnavailableSections.Any(section=>string.Equals(section,ObjectsSection,StringComparison.OrdinalIgnoreCase));}
    /// <summary>
    /// Pairs a sort rank with its match so the rank never leaks into the public result.
    /// </summary>
    private sealed class RankedMatch{internal RankedMatch(int rank,ObjectSearchMatch match){Rank=rank;Match=match;} internal int Rank{get;} internal ObjectSearchMatch Match{get;}}
}}
