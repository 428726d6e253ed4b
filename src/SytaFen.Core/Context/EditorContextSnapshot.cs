/*
 * Pairs an EditorContextStamp with the connection captured alongside it. Keyword completion is
 * always reported as available, while metadata completion follows the connection's availability.
 */
namespace SytaFen.Core.Context
{
    public sealed class EditorContextSnapshot
    {
        internal EditorContextSnapshot(EditorContextStamp stamp, ConnectionContextInfo connection)
        {
            Stamp = stamp;
            Connection = connection;
        }

        public EditorContextStamp Stamp { get; }
        public ConnectionContextInfo Connection { get; }
        public bool IsKeywordCompletionAvailable => true;
        public bool IsMetadataCompletionAvailable => Connection.IsMetadataAvailable;
    }
}
