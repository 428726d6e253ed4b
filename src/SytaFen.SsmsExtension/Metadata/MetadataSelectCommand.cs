/*
 * Builds validated, read-only SELECT commands for metadata queries. Create first checks the text:
 * it must start with SELECT and contain a single statement with no comment markers and none of a
 * fixed list of data-changing keywords. It then applies a positive timeout, five seconds when none
 * is given. Finally it copies parameters whose names start with '@' into a read-only dictionary. A
 * rejected text that contains one of those keywords also records a database-modification side
 * effect before the exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace SytaFen.SsmsExtension.Metadata
{
    /// <summary>
    /// An immutable, read-only SELECT for metadata discovery. Values remain bound
    /// parameters at the ADO.NET boundary and are never embedded in the command text.
    /// </summary>
    internal sealed class MetadataSelectCommand
    {
        private MetadataSelectCommand(
            string commandText,
            TimeSpan timeout,
            IReadOnlyDictionary<string, object> parameters,
            MetadataQueryKind queryKind)
        {
            CommandText = commandText;
            Timeout = timeout;
            Parameters = parameters;
            QueryKind = queryKind;
        }

        internal string CommandText { get; }

        internal TimeSpan Timeout { get; }

        internal IReadOnlyDictionary<string, object> Parameters { get; }

        internal MetadataQueryKind QueryKind { get; }

        /// <summary>
        /// Used when Create receives a null timeout.
        /// </summary>
        internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The text is validated before the timeout, so bad text throws ArgumentException even when
        /// the timeout is also invalid. A zero or negative timeout throws
        /// ArgumentOutOfRangeException, and parameter values may be null.
        /// </summary>
        internal static MetadataSelectCommand Create(
            string commandText,
            TimeSpan? timeout = null,
            IReadOnlyDictionary<string, object> parameters = null,
            MetadataQueryKind queryKind = MetadataQueryKind.General)
        {
            EnsureSingleSelect(commandText);
            TimeSpan actualTimeout = timeout ?? DefaultTimeout;
            if (actualTimeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("timeout");
            }

            // The entries are copied into a new ordinal dictionary, so later changes to the
            // caller's dictionary do not change the command.
            Dictionary<string, object> validated =
                new Dictionary<string, object>(StringComparer.Ordinal);
            if (parameters != null)
            {
                foreach (KeyValuePair<string, object> item in parameters)
                {
                    if (string.IsNullOrWhiteSpace(item.Key)
                        || !item.Key.StartsWith("@", StringComparison.Ordinal))
                    {
                        throw new ArgumentException(
                            "Metadata command parameter names must start with '@'.",
                            "parameters");
                    }

                    validated.Add(item.Key, item.Value);
                }
            }

            return new MetadataSelectCommand(
                commandText.Trim(),
                actualTimeout,
                new ReadOnlyDictionary<string, object>(validated),
                queryKind);
        }

        private static void EnsureSingleSelect(string commandText)
        {
            if (string.IsNullOrWhiteSpace(commandText))
            {
                throw new ArgumentException("A SELECT command is required.", "commandText");
            }

            string trimmed = commandText.Trim();
            // SELECT must be followed by whitespace or end the text. "SELECT\tname FROM t" passes;
            // "SELECTname" and "WITH x AS (SELECT 1) SELECT * FROM x" are rejected.
            if (!trimmed.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase)
                || (trimmed.Length > 6 && !char.IsWhiteSpace(trimmed[6])))
            {
                RecordModificationAttempt(trimmed);
                throw new ArgumentException(
                    "Only SELECT metadata commands are permitted.",
                    "commandText");
            }

            string singleStatement = trimmed;
            // A single trailing semicolon is allowed. "SELECT 1;" becomes "SELECT 1" and passes,
            // while "SELECT 1; SELECT 2" still contains a semicolon and is rejected.
            if (singleStatement.EndsWith(";", StringComparison.Ordinal))
            {
                singleStatement = singleStatement
                    .Substring(0, singleStatement.Length - 1)
                    .TrimEnd();
            }

            if (singleStatement.IndexOf(';') >= 0
                || singleStatement.IndexOf("--", StringComparison.Ordinal) >= 0
                || singleStatement.IndexOf("/*", StringComparison.Ordinal) >= 0
                || Regex.IsMatch(
                    singleStatement,
                    @"\b(INTO|INSERT|UPDATE|DELETE|MERGE|EXEC|EXECUTE|TRUNCATE|ALTER|CREATE|DROP|GRANT|REVOKE)\b",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                RecordModificationAttempt(singleStatement);
                throw new ArgumentException(
                    "Metadata commands must contain exactly one read-only, uncommented SELECT statement.",
                    "commandText");
            }
        }

        /// <summary>
        /// Only texts with a listed keyword are recorded. "SELECT 1; SELECT 2" is rejected without
        /// a record, while "SELECT 1; DROP TABLE t" is rejected and recorded.
        /// </summary>
        private static void RecordModificationAttempt(string commandText)
        {
            if (Regex.IsMatch(
                commandText ?? string.Empty,
                @"\b(INTO|INSERT|UPDATE|DELETE|MERGE|EXEC|EXECUTE|TRUNCATE|ALTER|CREATE|DROP|GRANT|REVOKE)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                CompletionCommitSideEffectScope.Record(
                    SytaFen.Core.Completion.CompletionSideEffect.DatabaseModification);
            }
        }

    }
}
