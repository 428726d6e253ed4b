using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.DataScripting;

namespace SytaFen.SsmsExtension.DataScripting
{
    /// <summary>
    /// A validated read-only data SELECT with the columns and row limit its reader expects.
    /// </summary>
    internal sealed class DataReadPlan
    {
        /// <summary>
        /// Null command text or columns throws. The row limit is stored without a range check.
        /// </summary>
        internal DataReadPlan(
            string commandText,
            DataReadKind kind,
            IReadOnlyList<ScriptColumn> columns,
            int maximumRows)
        {
            CommandText = commandText ?? throw new ArgumentNullException(nameof(commandText));
            Kind = kind;
            Columns = columns ?? throw new ArgumentNullException(nameof(columns));
            MaximumRows = maximumRows;
        }

        internal string CommandText { get; }

        internal DataReadKind Kind { get; }

        internal IReadOnlyList<ScriptColumn> Columns { get; }

        internal int MaximumRows { get; }
    }

    /// <summary>
    /// A session that streams the rows of a data read plan; the callback returns false to stop.
    /// </summary>
    internal interface IDataReadSession
    {
        Task ReadDataAsync(
            DataReadPlan plan,
            Func<Func<int, object>, bool> row,
            CancellationToken token);
    }
}
