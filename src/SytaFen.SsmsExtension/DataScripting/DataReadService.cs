using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.DataScripting;
using SytaFen.Core.Localization;
using SytaFen.Core.Metadata;
using SytaFen.SsmsExtension.Metadata;

namespace SytaFen.SsmsExtension.DataScripting
{
    /// <summary>Streams one table's rows to the generator over an isolated session of the editor's connection.</summary>
    internal sealed class DataReadService
    {
        private readonly MetadataConnectionRequest request;

        internal DataReadService(MetadataConnectionRequest request)
        {
            this.request = request ?? throw new ArgumentNullException(nameof(request));
        }

        /// <summary>Calls <paramref name="row"/> for each row until it returns false or the limit plus one row is read.</summary>
        internal async Task ReadAsync(ScriptObject table, IReadOnlyList<ScriptColumn> columns, int maximumRows,
            Func<Func<int, object>, bool> row, CancellationToken token)
        {
            // The SELECT is rendered with the same limit the plan carries, so the query text and
            // the reader agree on the row count.
            var plan = new DataReadPlan(DataReadRendering.Select(table, columns, maximumRows), DataReadKind.Generate, columns, maximumRows);
            // A separate session is opened for each read and disposed when the read ends,
            // including on failure or cancellation.
            using (ISsmsMetadataSession session = await new SsmsMetadataSessionAdapter(new SsmsMetadataSessionBroker(
                new SsmsHostManagedMetadataSessionSource()), null).TryOpenAsync(request, token).ConfigureAwait(false))
            {
                // A null session and one that cannot stream rows both end in the same read-failure
                // error.
                if (!(session is IDataReadSession reader))
                    throw new InvalidOperationException(UiText.Get("Grid.ReadFailed"));
                await reader.ReadDataAsync(plan, row, token).ConfigureAwait(false);
            }
        }
    }
}
