/*
 * Builds a ProcedureSignature for one object id from a metadata snapshot, its loaded details and
 * its definition text, without contacting the server. The object must be a stored procedure with a
 * known schema, and its parameter details must be loaded and consistent. Otherwise the result has
 * state Unknown and no parameters. Parameter defaults come from the catalog default value for CLR
 * procedures, or from parsing the definition text for others. When the definition cannot be
 * matched to the catalog parameters, each default is marked Unknown rather than None.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using SytaFen.Core.Metadata;
using SytaFen.Core.Parsing;

namespace SytaFen.Core.Procedures
{
    /// <summary>
    /// Builds immutable procedure signatures from already-bound catalog metadata.
    /// </summary>
    public sealed class ProcedureSignatureExtractor
    {
        /// <summary>
        /// Parses definition text into parameter names and defaults. A default parser is created
        /// when none is supplied.
        /// </summary>
        private readonly ProcedureDefinitionParser definitionParser;

        /// <summary>
        /// Initializes a signature extractor.
        /// </summary>
        public ProcedureSignatureExtractor(ProcedureDefinitionParser definitionParser = null)
        {
            this.definitionParser = definitionParser ?? new ProcedureDefinitionParser();
        }

        /// <summary>
        /// Extracts a signature for a procedure without invoking SQL Server.
        /// </summary>
        public ProcedureSignature Extract(
            MetadataSnapshot snapshot,
            int objectId,
            MetadataObjectDetails details,
            MetadataDefinitionResult definition)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            if (objectId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(objectId));
            }

            // SingleOrDefault throws if more than one object or schema shares the id.
            var metadataObject = snapshot.Objects.SingleOrDefault(value => value.Id == objectId);
            var schema = metadataObject == null
                ? null
                : snapshot.Schemas.SingleOrDefault(value => value.Id == metadataObject.SchemaId);
            if (metadataObject == null || metadataObject.Kind != MetadataObjectKind.StoredProcedure || schema == null)
            {
                // The literal "unknown" stands in for missing names because ProcedureIdentity
                // rejects blank schema and procedure names.
                return Unknown(snapshot, objectId, schema?.Name ?? "unknown", metadataObject?.Name ?? "unknown", false);
            }

            var identity = new ProcedureIdentity(
                metadataObject.Id,
                schema.Name,
                metadataObject.Name,
                metadataObject.IsClr);
            // The details must belong to this object, must not be Unavailable, and must not list a
            // "parameters" section (in any case) as unavailable. The identity is still returned so
            // callers can see which procedure failed.
            if (details == null || details.ObjectId != objectId ||
                details.State == MetadataLoadState.Unavailable ||
                details.UnavailableSections.Contains("parameters", StringComparer.OrdinalIgnoreCase))
            {
                return new ProcedureSignature(
                    identity,
                    ProcedureSignatureState.Unknown,
                    snapshot.Version,
                    snapshot.ContextStamp,
                    Array.Empty<ProcedureSignatureParameter>());
            }

            var catalogParameters = details.Parameters.OrderBy(value => value.Ordinal).ToList();
            // The parameter list is refused if any parameter belongs to another object, any
            // ordinal repeats, the sorted ordinals are not exactly 1..n, or any name repeats
            // ignoring case. For example, ordinals 1, 2, 4 fail at index 2.
            if (catalogParameters.Any(value => value.ObjectId != objectId) ||
                catalogParameters.Select(value => value.Ordinal).Distinct().Count() != catalogParameters.Count ||
                catalogParameters.Where((value, index) => value.Ordinal != index + 1).Any() ||
                catalogParameters.Select(value => value.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != catalogParameters.Count)
            {
                return new ProcedureSignature(
                    identity,
                    ProcedureSignatureState.Unknown,
                    snapshot.Version,
                    snapshot.ContextStamp,
                    Array.Empty<ProcedureSignatureParameter>());
            }

            IDictionary<string, ParsedProcedureParameter> parsedParameters = null;
            // CLR procedures have no T-SQL definition to parse, so their defaults come from the
            // catalog values instead.
            if (!metadataObject.IsClr)
            {
                ParsedProcedureDefinition parsedDefinition;
                // Parsed defaults are trusted only when the definition belongs to this object, is
                // Available, parses, names the same procedure, and lists the same parameter names
                // in the same order.
                if (definition != null &&
                    definition.ObjectId == objectId &&
                    definition.State == MetadataLoadState.Available &&
                    this.definitionParser.TryParse(definition.Definition, out parsedDefinition) &&
                    IdentityMatches(identity, parsedDefinition) &&
                    ParametersMatch(catalogParameters, parsedDefinition.Parameters))
                {
                    // Keys cannot collide here: ParametersMatch tied each parsed name to a catalog
                    // name, and those were checked distinct ignoring case.
                    parsedParameters = parsedDefinition.Parameters.ToDictionary(
                        value => value.Name,
                        StringComparer.OrdinalIgnoreCase);
                }
            }

            var parameters = new List<ProcedureSignatureParameter>(catalogParameters.Count);
            foreach (var parameter in catalogParameters)
            {
                ProcedureDefaultKind defaultKind;
                string defaultExpression;
                if (metadataObject.IsClr)
                {
                    defaultKind = GetClrDefault(parameter, out defaultExpression);
                }
                else
                {
                    ParsedProcedureParameter parsedParameter;
                    // Without a matching parse the default is Unknown, so the scaffold generator
                    // still includes the parameter when it filters out Known defaults.
                    if (parsedParameters == null || !parsedParameters.TryGetValue(parameter.Name, out parsedParameter))
                    {
                        defaultKind = ProcedureDefaultKind.Unknown;
                        defaultExpression = null;
                    }
                    else
                    {
                        // The parsed expression is carried as is. Only HasDefault decides between
                        // Known and None.
                        defaultKind = parsedParameter.HasDefault ? ProcedureDefaultKind.Known : ProcedureDefaultKind.None;
                        defaultExpression = parsedParameter.DefaultExpression;
                    }
                }

                // The type always comes from the catalog row, not from the parsed text.
                parameters.Add(new ProcedureSignatureParameter(
                    parameter.Ordinal,
                    parameter.Name,
                    new ProcedureSqlType(
                        parameter.TypeName,
                        parameter.MaximumLength,
                        parameter.Precision,
                        parameter.Scale,
                        parameter.IsTableType,
                        parameter.UserTypeSchema,
                        parameter.UserTypeName),
                    parameter.IsOutput,
                    defaultKind,
                    defaultExpression));
            }

            return new ProcedureSignature(
                identity,
                ProcedureSignatureState.Available,
                snapshot.Version,
                snapshot.ContextStamp,
                parameters);
        }

        private static bool ParametersMatch(
            IReadOnlyList<MetadataParameter> catalogParameters,
            IReadOnlyList<ParsedProcedureParameter> parsedParameters)
        {
            // The names are compared by position, ignoring case, and the counts must agree.
            if (catalogParameters.Count != parsedParameters.Count)
            {
                return false;
            }

            for (int cursor = 0; cursor < catalogParameters.Count; cursor++)
            {
                if (!StringComparer.OrdinalIgnoreCase.Equals(catalogParameters[cursor].Name, parsedParameters[cursor].Name))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IdentityMatches(ProcedureIdentity identity, ParsedProcedureDefinition parsed)
        {
            // A definition with no schema qualifier matches any schema. A qualified one must match
            // the catalog schema, ignoring case.
            return StringComparer.OrdinalIgnoreCase.Equals(identity.Name, parsed.ProcedureName) &&
                   (parsed.SchemaName.Length == 0 || StringComparer.OrdinalIgnoreCase.Equals(identity.SchemaName, parsed.SchemaName));
        }

        private static ProcedureDefaultKind GetClrDefault(MetadataParameter parameter, out string expression)
        {
            expression = null;
            // A CLR parameter with no catalog default is None. A default that cannot be written as
            // a literal is Unknown rather than Known.
            if (!parameter.HasDefaultValue)
            {
                return ProcedureDefaultKind.None;
            }

            return TryFormatCatalogValue(parameter.DefaultValue, out expression)
                ? ProcedureDefaultKind.Known
                : ProcedureDefaultKind.Unknown;
        }

        private static bool TryFormatCatalogValue(object value, out string expression)
        {
            if (value == null)
            {
                expression = "NULL";
                return true;
            }

            var text = value as string;
            if (text != null)
            {
                // Single quotes are doubled, so O'Brien becomes N'O''Brien'.
                expression = "N'" + text.Replace("'", "''") + "'";
                return true;
            }

            if (value is char)
            {
                char character = (char)value;
                expression = "N'" + character.ToString().Replace("'", "''") + "'";
                return true;
            }

            if (value is bool)
            {
                bool flag = (bool)value;
                expression = flag ? "1" : "0";
                return true;
            }

            var bytes = value as byte[];
            if (bytes != null)
            {
                // The bytes become a hex literal, for example { 0x0A, 0xFF } gives 0x0AFF.
                expression = "0x" + BitConverter.ToString(bytes).Replace("-", string.Empty);
                return true;
            }

            if (value is DateTime)
            {
                var dateTime = (DateTime)value;
                // The value is written as an ISO text literal with seven fractional digits and no
                // offset.
                expression = "'" + dateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture) + "'";
                return true;
            }

            if (value is DateTimeOffset)
            {
                var offset = (DateTimeOffset)value;
                // The "zzz" part adds the offset, such as +02:00.
                expression = "'" + offset.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture) + "'";
                return true;
            }

            if (value is TimeSpan)
            {
                var timeSpan = (TimeSpan)value;
                // The "c" format gives, for example, '01:30:00'.
                expression = "'" + timeSpan.ToString("c", CultureInfo.InvariantCulture) + "'";
                return true;
            }

            if (value is Guid)
            {
                var guid = (Guid)value;
                expression = "'" + guid.ToString("D") + "'";
                return true;
            }

            if (value is float)
            {
                float number = (float)value;
                // NaN and infinity have no SQL literal, so the default becomes Unknown.
                if (float.IsNaN(number) || float.IsInfinity(number))
                {
                    expression = null;
                    return false;
                }

                // The "R" format keeps enough digits to read back the same float.
                expression = number.ToString("R", CultureInfo.InvariantCulture);
                return true;
            }

            if (value is double)
            {
                double number = (double)value;
                if (double.IsNaN(number) || double.IsInfinity(number))
                {
                    expression = null;
                    return false;
                }

                expression = number.ToString("R", CultureInfo.InvariantCulture);
                return true;
            }

            if (value is sbyte || value is byte || value is short || value is ushort ||
                value is int || value is uint || value is long || value is ulong || value is decimal)
            {
                // Integer and decimal values are written in invariant culture, so no group or
                // locale decimal separators appear.
                expression = Convert.ToString(value, CultureInfo.InvariantCulture);
                return true;
            }

            // Any other runtime type gives false, and GetClrDefault reports Unknown.
            expression = null;
            return false;
        }

        private static ProcedureSignature Unknown(
            MetadataSnapshot snapshot,
            int objectId,
            string schemaName,
            string name,
            bool isClr)
        {
            // Used when the object is missing, is not a stored procedure, or has no schema. The
            // signature carries the snapshot version and context stamp but no parameters.
            return new ProcedureSignature(
                new ProcedureIdentity(objectId, schemaName, name, isClr),
                ProcedureSignatureState.Unknown,
                snapshot.Version,
                snapshot.ContextStamp,
                Array.Empty<ProcedureSignatureParameter>());
        }
    }
}
