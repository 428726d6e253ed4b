/*
 * Builds the list of sources a user can pick in the productivity workspace and loads column
 * metadata for a picked source on demand. Choices puts every query-local binding first, in model
 * order, then appends tables and views from the metadata snapshot, sorted by schema name and
 * object name, skipping objects already bound. LoadAsync returns a choice's source unchanged
 * unless it has no columns and has an object id. In that case it asks the details source and
 * returns a copy carrying the loaded columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Language;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension.Productivity
{
    /// <summary>
    /// A user-selectable source choice.
    /// </summary>
    internal sealed class WorkspaceSourceChoice
    {
        internal WorkspaceSourceChoice(SqlRowsetSymbol source, bool binding, string kind)
        {
            Source = source;
            IsBinding = binding;
            Kind = kind;
        }

        internal SqlRowsetSymbol Source { get; }

        internal bool IsBinding { get; }

        internal string Kind { get; }

        public string Caption
        {
            // Only a binding with a non-empty alias gets the prefix, so alias o gives "o → "
            // before the name; any other choice shows the name alone.
            get { return (IsBinding && !string.IsNullOrEmpty(Source.Alias) ? Source.Alias + " → " : "") + Source.Name; }
        }
    }

    /// <summary>
    /// Combines every query-local binding with metadata relations (tables and views). A relation
    /// whose object is already present as a binding is omitted, preserving the binding. Column
    /// metadata is loaded only when a requested source has no columns yet.
    /// </summary>
    internal static class WorkspaceSources
    {
        internal static IReadOnlyList<WorkspaceSourceChoice> Choices(SqlQueryModel model, MetadataSnapshot metadata)
        {
            // A binding's kind comes from the metadata object with the same id; it is "Local" when
            // metadata is null or no object id matches.
            var choices = model.Sources.Select(source => new WorkspaceSourceChoice(
                source,
                true,
                metadata?.Objects.FirstOrDefault(item => item.Id == source.ObjectId)?.Kind.ToString() ?? "Local")).ToList();
            if (metadata == null)
            {
                return choices;
            }

            foreach (var item in metadata.Objects
                .Where(item => item.Kind == MetadataObjectKind.Table || item.Kind == MetadataObjectKind.View)
                .OrderBy(item => metadata.Schemas.FirstOrDefault(schema => schema.Id == item.SchemaId)?.Name)
                .ThenBy(item => item.Name))
            {
                // Relations already represented by a binding are skipped, so the binding, with its
                // alias, stays the only choice for that object.
                if (choices.Any(choice => choice.Source.ObjectId == item.Id))
                {
                    continue;
                }

                var schema = metadata.Schemas.FirstOrDefault(value => value.Id == item.SchemaId);
                if (schema == null)
                {
                    continue;
                }

                // A relation is offered only if the model resolves its schema-qualified name to a
                // rowset symbol; objects without a known schema were skipped just above.
                var source = model.Resolve(SqlLanguageTokens.QualifiedName(new[] { schema.Name, item.Name }));
                if (source != null)
                {
                    choices.Add(new WorkspaceSourceChoice(source, false, item.Kind.ToString()));
                }
            }

            return choices;
        }

        internal static async Task<SqlRowsetSymbol> LoadAsync(WorkspaceSourceChoice choice, MetadataSnapshot metadata, IMetadataObjectDetailsSource details, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            var source = choice.Source;
            // No load happens when the source already has columns or has no object id, or when the
            // metadata snapshot or the details source is missing.
            if (source.Columns.Count > 0 || !source.ObjectId.HasValue || metadata == null || details == null)
            {
                return source;
            }

            var loaded = await details.GetObjectDetailsAsync(metadata.ContextStamp, source.ObjectId.Value, cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            // The loaded details are ignored when missing, when they belong to another object, or
            // when they report the object or its columns unavailable, so the caller gets the
            // original column-less source.
            if (loaded == null || loaded.ObjectId != source.ObjectId || loaded.State == MetadataLoadState.Unavailable ||
                loaded.UnavailableSections.Contains("columns", StringComparer.OrdinalIgnoreCase))
            {
                return source;
            }

            // Columns follow their catalog ordinal, so ordinals 3, 1, 2 come out in order 1, 2, 3,
            // each with a type string formatted from its length, precision and scale.
            return source.WithColumns(loaded.Columns.OrderBy(column => column.Ordinal).Select(column => new SqlColumnSymbol(
                column.Name,
                SqlQueryModel.FormatMetadataType(column.TypeName, column.MaximumLength, column.Precision, column.Scale),
                column.IsNullable,
                column.IsIdentity,
                column.IsComputed,
                column.HasDefault)));
        }
    }
}
