/*
 * Names five kinds of operation, from database and network calls to full parses and unbounded
 * sorts.
 */
namespace SytaFen.SsmsExtension
{
    internal enum CompletionPathOperation
    {
        DatabaseCall,
        NetworkCall,
        DiskIo,
        FullParse,
        UnboundedSort,
    }
}
