/*
 * Provides three editor services over T-SQL text: signature help at a caret, hover text at a
 * position, and a list of code issues. Signature tokenizes the text before the caret to find the
 * innermost open call, or else the last EXEC statement. It then resolves the parameters from the
 * built-in function catalog or, through MetadataSignature, from a metadata snapshot and an
 * optional procedure signature source. QuickInfo tries, in order, a built-in function, a single
 * matching column, a single matching rowset and a local variable. Inspect reports parser errors
 * and, only for text that parses, the patterns found by IssueVisitor.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Threading; using Microsoft.SqlServer.TransactSql.ScriptDom;
namespace SytaFen.Core.Language
{
    public sealed class SqlSignatureInfo
    {
        /// <summary>
        /// Start is the text offset of the called name's first token, and ActiveParameter is a
        /// 0-based comma count.
        /// </summary>
        internal SqlSignatureInfo(string name,IEnumerable<string> parameters,int active,int start,string returns){Name=name;Parameters=parameters.ToArray();ActiveParameter=active;Start=start;Returns=returns;}
        public string Name { get; }
        public IReadOnlyList<string> Parameters { get; }
        public int ActiveParameter { get; }
        public int Start { get; }
        public string Returns { get; }
        public string Content => Name+"("+string.Join(", ",Parameters)+")";
        /// <summary>
        /// Help adds a 1-based parameter line whose index is clamped to the last parameter, so with
        /// parameters a and b and ActiveParameter 3 it shows b numbered 4. The return line appears
        /// only when Returns is non-empty, and MetadataSignature always passes an empty one.
        /// </summary>
        public string Help=>Content + (Parameters.Count==0?"":Environment.NewLine+Localization.UiText.Format("Completion.Parameter",ActiveParameter+1,Parameters[Math.Min(ActiveParameter,Parameters.Count-1)]))
            + (string.IsNullOrEmpty(Returns)?"":Environment.NewLine+Localization.UiText.Get("Completion.Returns")+Localization.UiText.FunctionReturn(Returns));
    }
    public sealed class SqlCodeIssue
    {
        /// <summary>
        /// Start is raised to 0 and Length to at least 1, so a negative offset or a zero-length
        /// fragment still yields a one-character marker.
        /// </summary>
        public SqlCodeIssue(int start,int length,string code,string message,bool error=false){Start=Math.Max(0,start);Length=Math.Max(1,length);Code=code;Message=message;IsError=error;}
        public int Start { get; } public int Length { get; } public string Code { get; } public string Message { get; } public bool IsError { get; }
    }
    public static class SqlInspectionService
    {
        public static SqlSignatureInfo Signature(string text,int caret,Metadata.MetadataSnapshot metadata=null,Procedures.IProcedureSignatureSource procedures=null)
        {
            // Signature help is offered only for text within the model's size limit, with the
            // caret inside the text, at a position where the lexical context scanner allows
            // completion.
            if(text==null||text.Length>SqlQueryModel.MaximumTextLength||caret<0||caret>text.Length||!Scanning.SqlLexicalContextScanner.Scan(text,caret).IsCompletionAllowed)return null;
            // Only tokens before the caret are read. Each entry in open is an unclosed
            // parenthesis: its token index and the number of commas seen at that level.
            var tokens=SqlLanguageTokens.Read(text.Substring(0,caret));var open=new List<Tuple<int,int>>();
            for(int i=0;i<tokens.Count;i++)
            {
                // A closing parenthesis pops the innermost level and a comma counts toward it,
                // while ';' or GO discards all levels. For "SELECT LEFT(a, " open ends as the
                // single entry (2,1): the parenthesis at token 2 with one comma.
                if(SqlLanguageTokens.Is(tokens[i],"("))open.Add(Tuple.Create(i,0));
                else if(SqlLanguageTokens.Is(tokens[i],")") && open.Count>0)open.RemoveAt(open.Count-1);
                else if(SqlLanguageTokens.Is(tokens[i],",") && open.Count>0)open[open.Count-1]=Tuple.Create(open.Last().Item1,open.Last().Item2+1);
                else if(SqlLanguageTokens.Is(tokens[i],";") || tokens[i].TokenType==TSqlTokenType.Go)open.Clear();
            }
            // Levels are tried innermost first, so in "ROUND(ABS(x), " the closed ABS call is
            // already gone and ROUND is reported with active parameter 1. An inner level whose
            // name resolves to nothing falls back to the enclosing level.
            for(int o=open.Count-1;o>=0;o--)
            {
                // A parenthesis at token 0 has no name before it and is skipped.
                int s=open[o].Item1;if(s==0)continue;int id=s-1;string name=SqlLanguageTokens.Name(tokens[id].Text);
                // A preceding dot joins a two-part schema.name. If yet another dot precedes that,
                // the name has three or more parts and the level is skipped.
                if(id>=2&&SqlLanguageTokens.Is(tokens[id-1],"."))
                {
                    name=SqlLanguageTokens.Name(tokens[id-2].Text)+"."+name;id-=2;
                }
                if(id>0&&SqlLanguageTokens.Is(tokens[id-1],"."))continue;
                // Built-in functions take precedence over metadata. Their parameters arrive as one
                // comma-separated string, and an empty string gives no parameters.
                var definition=Completion.SqlFunctionCatalog.Find(name);
                if(definition!=null)
                {
                    return new SqlSignatureInfo(name,definition.Parameters.Length==0?Array.Empty<string>():definition.Parameters.Split(',').Select(p=>p.Trim()),open[o].Item2,tokens[id].Offset,definition.ReturnType);
                }
                var info=MetadataSignature(metadata,procedures,name,open[o].Item2,tokens[id].Offset);
                if(info!=null)return info;
            }
            // With no resolvable call, fall back to the last EXEC or EXECUTE that comes after the
            // last ';' or GO before the caret.
            int exec=-1;
            for(int i=0;i<tokens.Count;i++)
            {
                if(SqlLanguageTokens.Is(tokens[i],";")||tokens[i].TokenType==TSqlTokenType.Go)exec=-1;
                if(SqlLanguageTokens.Is(tokens[i],"EXEC")||SqlLanguageTokens.Is(tokens[i],"EXECUTE"))exec=i;
            }
            if(exec<0||exec+1>=tokens.Count)return null;
            int start=exec+1;var procedureName=SqlLanguageTokens.Name(tokens[start].Text);int end=start;
            if(start+2<tokens.Count&&SqlLanguageTokens.Is(tokens[start+1],"."))
            {
                procedureName=procedureName+"."+SqlLanguageTokens.Name(tokens[start+2].Text);end+=2;
            }
            // A procedure name with a third part is not resolved.
            if(end+1<tokens.Count&&SqlLanguageTokens.Is(tokens[end+1],"."))return null;
            // The active parameter is the number of comma tokens after the name; for "EXEC dbo.p
            // @a=1, " it is 1.
            int comma=tokens.Skip(end+1).Count(token=>SqlLanguageTokens.Is(token,","));
            return MetadataSignature(metadata,procedures,procedureName,comma,tokens[start].Offset);
        }
        /// <summary>
        /// Resolves a one- or two-part name to exactly one scalar function, table-valued function
        /// or stored procedure, comparing names case-insensitively. A two-part name also requires
        /// its first part to name the object's schema. No match or several matches give null.
        /// </summary>
        private static SqlSignatureInfo MetadataSignature(Metadata.MetadataSnapshot metadata,Procedures.IProcedureSignatureSource source,string name,int active,int start)
        {
            if(metadata==null || metadata.State==Metadata.MetadataLoadState.Unavailable) return null;
            var parts=name.Split('.');if(parts.Length>2)return null;
            var matches=metadata.Objects.Where(item=>(item.Kind==Metadata.MetadataObjectKind.ScalarFunction||item.Kind==Metadata.MetadataObjectKind.TableValuedFunction
                || item.Kind==Metadata.MetadataObjectKind.StoredProcedure)
                && item.Name.Equals(parts.Last(),StringComparison.OrdinalIgnoreCase)
                && (parts.Length==1||metadata.Schemas.Any(schema=>schema.Id==item.SchemaId&&schema.Name.Equals(parts[0],StringComparison.OrdinalIgnoreCase)))).ToArray();
            if(matches.Length!=1)return null;
            // A signature from the procedure source is used only when it reports Available.
            // Otherwise parameters come from the snapshot in ordinal order, and an object with no
            // parameters yields no signature.
            if(source!=null&&source.TryGetSignature(metadata,matches[0].Id,out var signature)&&signature.State==Procedures.ProcedureSignatureState.Available)
                return new SqlSignatureInfo(name,signature.Parameters.Select(parameter=>parameter.Name+" "+parameter.SqlType.Name+(parameter.IsOutput?" OUTPUT":"")),active,start,"");
            var parameters=metadata.Parameters.Where(parameter=>parameter.ObjectId==matches[0].Id).OrderBy(parameter=>parameter.Ordinal).ToArray();
            if(parameters.Length==0)return null;
            return new SqlSignatureInfo(name,parameters.Select(parameter=>parameter.Name+" "+parameter.TypeName+(parameter.IsOutput?" OUTPUT":"")),active,start,"");
        }
        public static string QuickInfo(string text,int position,Metadata.MetadataSnapshot metadata=null)
        {
            if(text==null||position<0||position>text.Length||text.Length>SqlQueryModel.MaximumTextLength)return null;
            // The token under the position is the one whose span covers it with an exclusive end,
            // so a position right after a token's last character does not hit that token.
            var token=SqlLanguageTokens.Read(text).FirstOrDefault(item=>item.Offset<=position&&item.Offset+item.Text.Length>position);
            if(token==null || !Scanning.SqlLexicalContextScanner.Scan(text,token.Offset).IsCompletionAllowed)return null;
            // A built-in function's description wins over every later lookup.
            var builtin=Completion.SqlFunctionCatalog.Find(token.Text);
            if(builtin!=null)return builtin.Description;
            int end=token.Offset+token.Text.Length;
            var scan=Scanning.SqlLexicalContextScanner.Scan(text,end);
            string name=SqlLanguageTokens.Name(token.Text);
            // The model is built as of the token's end. When the token follows an alias and a dot,
            // only sources with that qualifier are searched for columns.
            var model=SqlQueryModel.Create(text,end,metadata,true);
            var columns=model.Sources.Where(source=>!scan.IsAfterAliasDot || source.Qualifier.Equals(scan.Alias,StringComparison.OrdinalIgnoreCase)).SelectMany(source=>source.Columns
                .Where(column=>column.Name.Equals(name,StringComparison.OrdinalIgnoreCase)).Select(column=>source.Name+Environment.NewLine+column.Description)).ToArray();
            // A column is shown only when exactly one source column matches; otherwise the name is
            // tried as a rowset qualifier or as the last part of a rowset name.
            if(columns.Length==1)return columns[0];
            var sources=model.Sources.Where(source=>source.Qualifier.Equals(name,StringComparison.OrdinalIgnoreCase)
                || (SqlLanguageTokens.NameParts(source.Name).LastOrDefault()??"").Equals(name,StringComparison.OrdinalIgnoreCase)).ToArray();
            if(sources.Length==1)
            {
                var rowset=sources[0]; var metadataObject=metadata==null?null:metadata.Objects.FirstOrDefault(item=>item.Id==rowset.ObjectId);
                // A rowset with no matching metadata object is labelled as a local rowset.
                string kind=metadataObject==null?Localization.UiText.Get("Completion.LocalRowset"):Navigation.ObjectSearchService.KindDisplay(metadataObject);
                // At most 20 column descriptions are listed, followed by an ellipsis line when
                // there are more.
                return kind+" · "+rowset.Name+Environment.NewLine+ (rowset.Columns.Count==0?Localization.UiText.Get("Completion.ColumnDetailsUnavailable"):Localization.UiText.Format("Completion.ColumnCount",rowset.Columns.Count)) + Environment.NewLine
                    + string.Join(Environment.NewLine,rowset.Columns.Take(20).Select(column=>column.Description)) + (rowset.Columns.Count>20?Environment.NewLine+"…":"");
            }
            // Names starting with @ are looked up among the local variable suggestions at the
            // token end, and no match gives null.
            if(name.StartsWith("@",StringComparison.Ordinal))return new Completion.LocalVariableCompletionService().GetSuggestions(text,end,Completion.CompletionMatchingMode.Smart).Suggestions.FirstOrDefault(item=>item.Name.Equals(name,StringComparison.OrdinalIgnoreCase))?.DisplayText;
            return null;
        }
        public static IReadOnlyList<SqlCodeIssue> Inspect(string text)
        {
            if(text==null||text.Length>SqlQueryModel.MaximumTextLength)return Array.Empty<SqlCodeIssue>();
            // Inspection is built without metadata, so it relies on the text alone.
            var model=SqlQueryModel.Create(text,text.Length,null,false);
            // Each syntax error becomes a one-character error marker at its offset, capped at 50.
            var issues=model.Errors.Select(error=>new SqlCodeIssue(error.Offset,1,"SYNTAX",Localization.UiText.Format("Completion.SyntaxError",error.Number),true)).Take(50).ToList();
            // Pattern checks run only on text with no syntax errors, so at most 50 issues are
            // returned either way.
            if(model.Errors.Count==0)
            {
                var visitor=new IssueVisitor();model.Fragment?.Accept(visitor);issues.AddRange(visitor.Issues.Take(50));
            }
            return issues;
        }
        /// <summary>
        /// Collects warnings while walking the parsed fragment: comparisons against a NULL literal,
        /// UPDATE and DELETE with no WHERE clause, and CROSS JOIN.
        /// </summary>
        private sealed class IssueVisitor:TSqlFragmentVisitor
        {
            internal List<SqlCodeIssue> Issues { get; } = new List<SqlCodeIssue>();
            public override void Visit(BooleanComparisonExpression node)
            {
                if(node.FirstExpression is NullLiteral || node.SecondExpression is NullLiteral)
                    Issues.Add(new SqlCodeIssue(node.StartOffset,node.FragmentLength,"NULL_COMPARISON",Localization.UiText.Get("Inspection.NullComparison")));
            }
            public override void Visit(UpdateSpecification node)
            {
                // The marker spans six characters from the specification's start, the length of
                // the UPDATE keyword, rather than the whole statement.
                if(node.WhereClause==null)Issues.Add(new SqlCodeIssue(node.StartOffset,6,"UPDATE_WITHOUT_WHERE",Localization.UiText.Get("Inspection.UpdateNoWhere")));
            }
            public override void Visit(DeleteSpecification node)
            {
                if(node.WhereClause==null)Issues.Add(new SqlCodeIssue(node.StartOffset,6,"DELETE_WITHOUT_WHERE",Localization.UiText.Get("Inspection.DeleteNoWhere")));
            }
            public override void Visit(UnqualifiedJoin node)
            {
                if(node.UnqualifiedJoinType==UnqualifiedJoinType.CrossJoin)Issues.Add(new SqlCodeIssue(node.StartOffset,node.FragmentLength,"CROSS_JOIN",Localization.UiText.Get("Inspection.CrossJoin")));
            }
        }
    }
    public sealed class SqlLanguageSuggestion
    {
        /// <summary>
        /// Kind defaults to "column" when no kind is given.
        /// </summary>
        public SqlLanguageSuggestion(string name,string insert,string description,string kind="column"){Name=name;InsertText=insert;Description=description;Kind=kind;}
        public string Name { get; } public string InsertText { get; } public string Description { get; } public string Kind { get; }
    }
}
