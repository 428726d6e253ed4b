/*
 * Describes what data scripting works with: a table or view with a bracket-quoted qualified name,
 * a column with its type and writability flags taken from catalog metadata, and a pairing of a
 * source column with a target column. The pairing has a coarse type-compatibility test. Type names
 * pass through SqlLiteral.NormalizeType when columns are built from metadata and again when
 * families are compared.
 */
using System;
using SytaFen.Core.Completion;
using SytaFen.Core.Metadata;

namespace SytaFen.Core.DataScripting;

public sealed class ScriptObject
{
    public ScriptObject(int id,string schema,string name,bool isView)
    {
        Id=id;Schema=schema??throw new ArgumentNullException(nameof(schema));Name=name??throw new ArgumentNullException(nameof(name));IsView=isView;
        // Quoting reuses the completion rules, so a name "Order Lines" appears as "[Order Lines]".
        // An empty or whitespace schema or name throws ArgumentException there.
        QualifiedName=DatabaseObjectCompletionService.QuoteIdentifier(schema)+"."+DatabaseObjectCompletionService.QuoteIdentifier(name);
    }
    public int Id{get;}
    public string Schema{get;}
    public string Name{get;}
    public bool IsView{get;}
    public string QualifiedName{get;}
}

public sealed class ScriptColumn
{
    public ScriptColumn(string name,string type,bool identity,bool rowVersion,bool computed,int maximumLength,int precision,int scale)
    {
        // A null type is stored as an empty string.
        Name=name??throw new ArgumentNullException(nameof(name));Type=type??string.Empty;Identity=identity;RowVersion=rowVersion;Computed=computed;
        MaximumLength=maximumLength;Precision=precision;Scale=scale;
    }
    public string Name{get;}
    public string Type{get;}
    public bool Identity{get;}
    public bool RowVersion{get;}
    public bool Computed{get;}
    public int MaximumLength{get;}
    public int Precision{get;}
    public int Scale{get;}
    /// <summary>
    /// Computed and rowversion columns are never writable. Identity columns are writable only when
    /// includeIdentity is true.
    /// </summary>
    public bool Writable(bool includeIdentity)=>!Computed&&!RowVersion&&(includeIdentity||!Identity);
    /// <summary>
    /// The rowversion flag is derived from the base type name, not read from a metadata flag.
    /// </summary>
    public static ScriptColumn FromMetadata(MetadataColumn column)=>new(column.Name,SqlLiteral.NormalizeType(column.BaseTypeName),column.IsIdentity,
        SqlLiteral.IsRowVersion(column.BaseTypeName),column.IsComputed,column.MaximumLength,column.Precision,column.Scale);
}

// Pairs a source column (by ordinal, -1 for none) with the target column it fills.
public sealed class ScriptMapping
{
    /// <summary>
    /// Normalized type names grouped into the "number" and "date" families used by Family. A type
    /// in neither list forms its own family.
    /// </summary>
    static readonly string[] Numbers={"tinyint","smallint","int","bigint","bit","decimal","numeric","money","smallmoney","float","real"};
    static readonly string[] Dates={"date","datetime","smalldatetime","datetime2","datetimeoffset"};
    public ScriptMapping(int ordinal,ScriptColumn source,ScriptColumn target)
    {
        Ordinal=ordinal;Source=source??throw new ArgumentNullException(nameof(source));Target=target??throw new ArgumentNullException(nameof(target));
    }
    public int Ordinal{get;}
    public ScriptColumn Source{get;}
    public ScriptColumn Target{get;}
    /// <summary>
    /// A sql_variant target accepts any source. Otherwise the families must match: int to decimal
    /// passes because both are "number", while time matches only time because it is not in Dates.
    /// </summary>
    public bool Compatible=>SqlLiteral.NormalizeType(Target.Type)=="sql_variant"||Family(Source.Type)==Family(Target.Type);
    static string Family(string type)
    {
        var t=SqlLiteral.NormalizeType(type);
        // Families are checked in order: text, binary, number, date, and otherwise the normalized
        // type name itself.
        return SqlLiteral.IsText(t)?"text":SqlLiteral.IsBinary(t)?"binary":Array.IndexOf(Numbers,t)>=0?"number":Array.IndexOf(Dates,t)>=0?"date":t;
    }
}
