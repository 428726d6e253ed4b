/*
 * Reads a text file into a string in 4096-character chunks, checking cancellation before the first
 * read and after each chunk. It throws InvalidDataException as soon as the accumulated text would
 * exceed PlanAnalysis.MaximumCharacters, so an oversized file is never fully loaded.
 */
using System.IO;
using System.Threading;

namespace SytaFen.SsmsExtension.Insights
{
    internal static class PlanFileReader
    {
        internal static string Read(string path, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Reaching the limit exactly is allowed; only a chunk that would push the total past
            // it throws, and that chunk is not appended.
            using(var reader = new StreamReader(path)) { var buffer = new char[4096]; var text = new System.Text.StringBuilder(); int count; while((count = reader.Read(buffer,0,buffer.Length))>0) { token.ThrowIfCancellationRequested(); if(text.Length+count>SytaFen.Core.Insights.PlanAnalysis.MaximumCharacters) throw new InvalidDataException("Plan size limit exceeded."); text.Append(buffer,0,count); } return text.ToString(); }
        }
    }
}
