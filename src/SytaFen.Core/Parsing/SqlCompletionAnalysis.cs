/*
 * Pairs a fresh lexical scan for one document version with whatever parse snapshot was last
 * published, which may be missing or belong to an older version.
 */
using System;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Parsing
{
    public sealed class SqlCompletionAnalysis
    {
        internal SqlCompletionAnalysis(
            long documentVersion,
            SqlFastScanResult fastScan,
            SqlParseSnapshot cachedParse)
        {
            DocumentVersion = documentVersion;
            FastScan = fastScan ?? throw new ArgumentNullException(nameof(fastScan));
            CachedParse = cachedParse;
        }

        public long DocumentVersion { get; }

        public SqlFastScanResult FastScan { get; }

        public SqlParseSnapshot CachedParse { get; }

        public bool IsCachedParseCurrent
        {
            // False when no snapshot exists or when it was parsed from a different version.
            get { return CachedParse != null && CachedParse.DocumentVersion == DocumentVersion; }
        }
    }
}
