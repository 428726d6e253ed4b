/*
 * Defines immutable metadata request and result types: a connection request tied to an editor
 * context stamp, object references, per-object details and definitions with a load state and
 * failure kind, a procedure signature that joins details and definition for one object, and
 * acquisition options carrying a timeout. Every constructor or factory checks its arguments and
 * throws on a breach. Any instance that exists therefore already satisfies its type's rules, and
 * consumers can read its properties without checking them again.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Threading;
namespace SytaFen.Core.Metadata{
 public sealed class MetadataConnectionRequest{
  /// <summary>
  /// Rejects a null stamp or connection, and also a connection whose IsMetadataAvailable is false,
  /// so a request can never point at a connection without metadata.
  /// </summary>
  public MetadataConnectionRequest(Context.EditorContextStamp contextStamp,Context.ConnectionContextInfo connection){ContextStamp=contextStamp??throw new ArgumentNullException(nameof(contextStamp));Connection=connection??throw new ArgumentNullException(nameof(connection));
   if(!connection.IsMetadataAvailable){throw new ArgumentException("A complete, safe host connection context is required.",nameof(connection));}
  }
  public Context.EditorContextStamp ContextStamp{get;}
  public Context.ConnectionContextInfo Connection{get;}
 }
 public sealed class MetadataObjectReference{
  /// <summary>
  /// ObjectId must be positive, but schemaId may be zero. Names must not be blank, and kind cannot
  /// be Unknown. A null type code or parent name becomes an empty string. parentObjectId is not
  /// checked and defaults to 0.
  /// </summary>
  public MetadataObjectReference(int objectId,int schemaId,string schemaName,string objectName,MetadataObjectKind kind,string typeCode,int parentObjectId=0,string parentSchemaName="",string parentObjectName=""){
   if(objectId<=0){throw new ArgumentOutOfRangeException(nameof(objectId));}
   if(schemaId<0){throw new ArgumentOutOfRangeException(nameof(schemaId));}
   if(string.IsNullOrWhiteSpace(schemaName)){throw new ArgumentException("A schema name is required.",nameof(schemaName));}
   if(string.IsNullOrWhiteSpace(objectName)){throw new ArgumentException("An object name is required.",nameof(objectName));}
   if(kind==MetadataObjectKind.Unknown){throw new ArgumentOutOfRangeException(nameof(kind));}
   ObjectId=objectId;SchemaId=schemaId;SchemaName=schemaName;ObjectName=objectName;Kind=kind;TypeCode=typeCode??string.Empty;
   ParentObjectId=parentObjectId;ParentSchemaName=parentSchemaName??string.Empty;ParentObjectName=parentObjectName??string.Empty;
  }
  public int ObjectId{get;} public int SchemaId{get;} public string SchemaName{get;} public string ObjectName{get;} public MetadataObjectKind Kind{get;} public string TypeCode{get;}
  public int ParentObjectId{get;} public string ParentSchemaName{get;} public string ParentObjectName{get;}
  public string DisplayName=>SchemaName+"."+ObjectName;
  /// <summary>
  /// For TableValuedFunction the label depends on TypeCode: "IF" (any case) gives the
  /// Object.InlineTvf text and any other code gives Object.MultiTvf. Kinds not listed here, such as
  /// Table, fall back to the enum name.
  /// </summary>
  public string KindDisplay=>Kind==MetadataObjectKind.StoredProcedure?Localization.UiText.Get("Object.Procedure"):Kind==MetadataObjectKind.View?Localization.UiText.Get("Object.View"):Kind==MetadataObjectKind.ScalarFunction?Localization.UiText.Get("Object.ScalarFunction"):Kind==MetadataObjectKind.TableValuedFunction?(string.Equals(TypeCode,"IF",StringComparison.OrdinalIgnoreCase)?Localization.UiText.Get("Object.InlineTvf"):Localization.UiText.Get("Object.MultiTvf")):Kind==MetadataObjectKind.Trigger?Localization.UiText.Get("Object.Trigger"):Kind.ToString();
  public override string ToString()=>DisplayName+"    "+KindDisplay;
 }
 public sealed class MetadataProcedureSignature{
  /// <summary>
  /// Details and definition must both carry the same ObjectId as the signature. A null for either
  /// one throws ArgumentException, not ArgumentNullException.
  /// </summary>
  public MetadataProcedureSignature(int objectId,MetadataObjectDetails details,MetadataDefinitionResult definition){if(objectId<=0){throw new ArgumentOutOfRangeException(nameof(objectId));}if(details==null||details.ObjectId!=objectId){throw new ArgumentException("Procedure details must belong to the supplied object.",nameof(details));}if(definition==null||definition.ObjectId!=objectId){throw new ArgumentException("Procedure definition must belong to the supplied object.",nameof(definition));}ObjectId=objectId;Details=details;Definition=definition;}
  public int ObjectId{get;} public MetadataObjectDetails Details{get;} public MetadataDefinitionResult Definition{get;}
 }
 public sealed class MetadataObjectDetails{
  public MetadataObjectDetails(int objectId,MetadataLoadState state,IEnumerable<MetadataColumn> columns,IEnumerable<MetadataParameter> parameters,MetadataFailureKind failureKind=MetadataFailureKind.None,IEnumerable<string> unavailableSections=null){
   // Columns, parameters and section names are copied into read-only lists, so later changes to
   // the caller's collections do not show through. A null unavailableSections is treated as empty.
   if(objectId<=0){throw new ArgumentOutOfRangeException(nameof(objectId));}ObjectId=objectId;State=state;Columns=Copy(columns,objectId,nameof(columns));Parameters=Copy(parameters,objectId,nameof(parameters));FailureKind=failureKind;UnavailableSections=CopyStrings(unavailableSections??Array.Empty<string>(),nameof(unavailableSections));
   // Available details must have failure kind None and no unavailable sections.
   if(state==MetadataLoadState.Available&&(failureKind!=MetadataFailureKind.None||UnavailableSections.Count>0)){throw new ArgumentException("Available object details cannot contain unavailable sections or a failure.",nameof(state));}
   // Any other state needs both a failure kind and at least one section name, so a partial result
   // always says what is missing.
   if(state!=MetadataLoadState.Available&&(failureKind==MetadataFailureKind.None||UnavailableSections.Count==0)){throw new ArgumentException("Partial and unavailable object details must identify a failure and section.",nameof(state));}
   // Unavailable details must be empty; only a partial result may mix values with a failure.
   if(state==MetadataLoadState.Unavailable&&(Columns.Count!=0||Parameters.Count!=0)){throw new ArgumentException("Unavailable object details cannot contain metadata values.",nameof(state));}
  }
  public int ObjectId{get;} public MetadataLoadState State{get;} public IReadOnlyList<MetadataColumn> Columns{get;} public IReadOnlyList<MetadataParameter> Parameters{get;} public MetadataFailureKind FailureKind{get;} public IReadOnlyList<string> UnavailableSections{get;}
  /// <summary>
  /// The section defaults to "object-details". A blank section still throws, through CopyStrings.
  /// </summary>
  public static MetadataObjectDetails Unavailable(int objectId,MetadataFailureKind failureKind,string section="object-details"){if(failureKind==MetadataFailureKind.None){throw new ArgumentOutOfRangeException(nameof(failureKind));}return new MetadataObjectDetails(objectId,MetadataLoadState.Unavailable,Array.Empty<MetadataColumn>(),Array.Empty<MetadataParameter>(),failureKind,new[]{section});}
  /// <summary>
  /// Any item that is not a MetadataColumn is read as a MetadataParameter. Each item must be
  /// non-null and carry the owning ObjectId, so details never mix objects.
  /// </summary>
  private static IReadOnlyList<T> Copy<T>(IEnumerable<T> values,int objectId,string parameterName){if(values==null){throw new ArgumentNullException(parameterName);}var copy=new List<T>(values);foreach(var value in copy){if(value==null){throw new ArgumentException("Detail collections cannot contain null values.",parameterName);}int valueObjectId=value is MetadataColumn column?column.ObjectId:((MetadataParameter)(object)value).ObjectId;if(valueObjectId!=objectId){throw new ArgumentException("Every detail must belong to the requested object.",parameterName);}}return new System.Collections.ObjectModel.ReadOnlyCollection<T>(copy);}
  /// <summary>
  /// Every section name must be non-blank.
  /// </summary>
  private static IReadOnlyList<string> CopyStrings(IEnumerable<string> values,string parameterName){if(values==null){throw new ArgumentNullException(parameterName);}var copy=new List<string>(values);if(copy.Exists(string.IsNullOrWhiteSpace)){throw new ArgumentException("Unavailable section names are required.",parameterName);}return new System.Collections.ObjectModel.ReadOnlyCollection<string>(copy);}
 }
 public sealed class MetadataDefinitionResult{
  /// <summary>
  /// The constructor is private, so the two factories below are the only way in, and State always
  /// matches whether Definition is set.
  /// </summary>
  private MetadataDefinitionResult(int objectId,MetadataLoadState state,string definition,MetadataFailureKind failureKind){ObjectId=objectId;State=state;Definition=definition;FailureKind=failureKind;}
  public int ObjectId{get;} public MetadataLoadState State{get;} public string Definition{get;} public MetadataFailureKind FailureKind{get;}
  /// <summary>
  /// Uses IsNullOrEmpty, so an empty definition is rejected but whitespace-only text is accepted.
  /// </summary>
  public static MetadataDefinitionResult Available(int objectId,string definition){ValidateObjectId(objectId);if(string.IsNullOrEmpty(definition)){throw new ArgumentException("A definition is required.",nameof(definition));}return new MetadataDefinitionResult(objectId,MetadataLoadState.Available,definition,MetadataFailureKind.None);}
  /// <summary>
  /// An unavailable result always has a null Definition and a failure kind other than None.
  /// </summary>
  public static MetadataDefinitionResult Unavailable(int objectId,MetadataFailureKind failureKind){ValidateObjectId(objectId);if(failureKind==MetadataFailureKind.None){throw new ArgumentOutOfRangeException(nameof(failureKind));}return new MetadataDefinitionResult(objectId,MetadataLoadState.Unavailable,null,failureKind);}
  private static void ValidateObjectId(int objectId){if(objectId<=0){throw new ArgumentOutOfRangeException(nameof(objectId));}}
 }
 /// <summary>
 /// A null timeout means five seconds. Zero, negative and InfiniteTimeSpan are rejected, so every
 /// acquisition has a finite, positive limit.
 /// </summary>
 public sealed class MetadataAcquisitionOptions{public static readonly TimeSpan DefaultTimeout=TimeSpan.FromSeconds(5);public MetadataAcquisitionOptions(TimeSpan? timeout=null){Timeout=timeout??DefaultTimeout;if(Timeout<=TimeSpan.Zero||Timeout==System.Threading.Timeout.InfiniteTimeSpan){throw new ArgumentOutOfRangeException(nameof(timeout));}} public TimeSpan Timeout{get;}}
}
