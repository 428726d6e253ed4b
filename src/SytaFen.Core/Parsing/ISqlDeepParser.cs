using System.Threading;

namespace SytaFen.Core.Parsing
{
    public interface ISqlDeepParser
    {
        /// <summary>
        /// Produces a parse snapshot of the text for the given document version.
        /// </summary>
        SqlParseSnapshot Parse(string text, long documentVersion, CancellationToken cancellationToken);
    }
}
