/*
 * Runs one metadata SELECT command and returns its query result, honouring cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using SytaFen.SsmsExtension.Metadata;

namespace SytaFen.SsmsExtension.Insights
{
    internal interface IInsightReader
    {
        Task<MetadataQueryResult> ReadAsync(MetadataSelectCommand command, CancellationToken token);
    }
}
