using System;
using System.Collections.Generic;
using SytaFen.Core.Context;

namespace SytaFen.Core.Procedures
{
    /// <summary>
    /// A detailed procedure identity retained as structured metadata.
    /// </summary>
    public sealed class ProcedureIdentity
    {
        /// <summary>
        /// Initializes a procedure identity.
        /// </summary>
        public ProcedureIdentity(int objectId, string schemaName, string name, bool isClr)
        {
            // Object identifiers must be positive. Zero and negative values are rejected.
            if (objectId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(objectId));
            }

            // Whitespace-only schema and procedure names are rejected as well as null and empty
            // ones.
            if (string.IsNullOrWhiteSpace(schemaName))
            {
                throw new ArgumentException("A schema is required.", nameof(schemaName));
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("A name is required.", nameof(name));
            }

            this.ObjectId = objectId;
            this.SchemaName = schemaName;
            this.Name = name;
            this.IsClr = isClr;
        }

        /// <summary>
        /// Gets the SQL Server object identifier.
        /// </summary>
        public int ObjectId { get; }

        /// <summary>
        /// Gets the schema name.
        /// </summary>
        public string SchemaName { get; }

        /// <summary>
        /// Gets the procedure name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets a value indicating whether the procedure is implemented by CLR.
        /// </summary>
        public bool IsClr { get; }
    }

    /// <summary>
    /// Describes a catalog parameter type.
    /// </summary>
    public sealed class ProcedureSqlType
    {
        /// <summary>
        /// Initializes a parameter type.
        /// </summary>
        public ProcedureSqlType(
            string name,
            int maximumLength,
            byte precision,
            byte scale,
            bool isTableType,
            string userTypeSchema,
            string userTypeName)
        {
            // Only the name is checked. Length, precision and scale are stored as given, with a
            // MaximumLength of -1 meaning max.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("A type name is required.", nameof(name));
            }

            this.Name = name;
            this.MaximumLength = maximumLength;
            this.Precision = precision;
            this.Scale = scale;
            this.IsTableType = isTableType;
            // Null parts become empty strings, so IsUserDefined can test Length, and an empty
            // UserTypeName means the type is built in.
            this.UserTypeSchema = userTypeSchema ?? string.Empty;
            this.UserTypeName = userTypeName ?? string.Empty;
        }

        /// <summary>Gets the base type name.</summary>
        public string Name { get; }

        /// <summary>Gets the maximum length, or -1 for max.</summary>
        public int MaximumLength { get; }

        /// <summary>Gets the numeric precision.</summary>
        public byte Precision { get; }

        /// <summary>Gets the datetime or numeric scale.</summary>
        public byte Scale { get; }

        /// <summary>Gets a value indicating whether this is a table type.</summary>
        public bool IsTableType { get; }

        /// <summary>Gets the user-defined type schema, if any.</summary>
        public string UserTypeSchema { get; }

        /// <summary>Gets the user-defined type name, if any.</summary>
        public string UserTypeName { get; }

        /// <summary>Gets a value indicating whether this is a user-defined type.</summary>
        public bool IsUserDefined => this.UserTypeName.Length != 0;
    }

    /// <summary>
    /// Represents one immutable procedure parameter.
    /// </summary>
    public sealed class ProcedureSignatureParameter
    {
        /// <summary>
        /// No values are checked here. Names, types and ordinals are taken as given, which is why
        /// the generator validates names itself.
        /// </summary>
        internal ProcedureSignatureParameter(
            int ordinal,
            string name,
            ProcedureSqlType sqlType,
            bool isOutput,
            ProcedureDefaultKind defaultKind,
            string defaultExpression)
        {
            this.Ordinal = ordinal;
            this.Name = name;
            this.SqlType = sqlType;
            this.IsOutput = isOutput;
            this.DefaultKind = defaultKind;
            this.DefaultExpression = defaultExpression;
        }

        /// <summary>Gets the one-based catalog ordinal.</summary>
        public int Ordinal { get; }

        /// <summary>Gets the catalog-canonical parameter name.</summary>
        public string Name { get; }

        /// <summary>Gets the catalog type descriptor.</summary>
        public ProcedureSqlType SqlType { get; }

        /// <summary>Gets a value indicating whether the catalog reports OUTPUT.</summary>
        public bool IsOutput { get; }

        /// <summary>Gets the default proof state.</summary>
        public ProcedureDefaultKind DefaultKind { get; }

        /// <summary>Gets a safe fixed-type default expression when Known.</summary>
        public string DefaultExpression { get; }
    }

    /// <summary>
    /// A context-bound immutable signature snapshot.
    /// </summary>
    public sealed class ProcedureSignature
    {
        /// <summary>
        /// The identity, state and context are stored unchecked, so a null identity fails only when
        /// a scaffold is generated.
        /// </summary>
        internal ProcedureSignature(
            ProcedureIdentity identity,
            ProcedureSignatureState state,
            long owningSnapshotVersion,
            EditorContextStamp contextStamp,
            IEnumerable<ProcedureSignatureParameter> parameters)
        {
            this.Identity = identity;
            this.State = state;
            this.OwningSnapshotVersion = owningSnapshotVersion;
            this.ContextStamp = contextStamp;
            // The parameters are copied into a new list, so later changes to the source sequence
            // do not reach the snapshot. A null sequence throws here. The order is kept as given,
            // and the generator sorts by Ordinal itself.
            this.Parameters = new System.Collections.ObjectModel.ReadOnlyCollection<
                ProcedureSignatureParameter>(new List<ProcedureSignatureParameter>(parameters));
        }

        /// <summary>Gets the detailed procedure identity.</summary>
        public ProcedureIdentity Identity { get; }

        /// <summary>Gets whether this signature is available for scaffolding.</summary>
        public ProcedureSignatureState State { get; }

        /// <summary>Gets the owning immutable metadata snapshot version.</summary>
        public long OwningSnapshotVersion { get; }

        /// <summary>Gets the immutable owning editor context.</summary>
        public EditorContextStamp ContextStamp { get; }

        /// <summary>Gets the ordered signature parameters.</summary>
        public IReadOnlyList<ProcedureSignatureParameter> Parameters { get; }
    }
}
