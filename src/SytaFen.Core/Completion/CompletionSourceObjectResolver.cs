using System;
using System.Linq;
using SytaFen.Core.Metadata;

namespace SytaFen.Core.Completion
{
    /// <summary>
    /// Resolves a row source named in a FROM, JOIN or DML target to exactly one catalog object of
    /// the current database. An unqualified name resolves in the default schema, as SQL Server does,
    /// or else to the only row source of that name in another schema.
    /// </summary>
    public sealed class CompletionSourceObjectResolver
    {
        private readonly MetadataSnapshot snapshot;

        public CompletionSourceObjectResolver(MetadataSnapshot snapshot)
        {
            this.snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        }

        public bool TryResolve(
            string serverName,
            string databaseName,
            string schemaName,
            string objectName,
            string defaultSchema,
            out MetadataObject metadataObject,
            out string reason)
        {
            metadataObject = null;
            // A server or database part names another catalog, and the snapshot describes only the
            // current database, so such sources never resolve.
            if (!string.IsNullOrEmpty(serverName) || !string.IsNullOrEmpty(databaseName))
            {
                reason = "cross-database-source";
                return false;
            }

            string schema = string.IsNullOrEmpty(schemaName) ? defaultSchema : schemaName;
            MetadataSchema[] schemas = snapshot.Schemas
                .Where(item => string.Equals(item.Name, schema, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // An explicit schema must match exactly one schema. For an unqualified name, a missing
            // or ambiguous default schema is tolerated because the fallback below can still
            // succeed.
            if (schemas.Length != 1 && !string.IsNullOrEmpty(schemaName))
            {
                reason = "schema-unresolved";
                return false;
            }

            MetadataObject[] rowSources = snapshot.Objects
                .Where(item => (item.Kind == MetadataObjectKind.Table
                        || item.Kind == MetadataObjectKind.View
                        || item.Kind == MetadataObjectKind.TableValuedFunction)
                    && string.Equals(item.Name, objectName, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // When the schema did not resolve to exactly one entry, this is empty, so only the
            // fallback can produce a match.
            MetadataObject[] matches = rowSources.Where(item => schemas.Length == 1 && item.SchemaId == schemas[0].Id).ToArray();
            if (matches.Length == 0 && string.IsNullOrEmpty(schemaName))
            {
                // Not in the default schema: the single row source of that name in another schema.
                matches = rowSources;
            }

            // Ambiguity fails like absence. For example, with no default-schema match and a table
            // "Orders" in two other schemas, the name is unresolved.
            if (matches.Length != 1)
            {
                reason = "object-unresolved";
                return false;
            }

            metadataObject = matches[0];
            reason = "none";
            return true;
        }
    }
}
