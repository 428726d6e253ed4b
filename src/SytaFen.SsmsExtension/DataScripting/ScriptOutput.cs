/*
 * Collects generated script text either in memory or in a temporary file. Memory output is capped
 * at memoryLimit, 32 MiB by default. File output goes to a uniquely named temporary file in the
 * destination's folder. All bytes pass through CountingStream, which counts them and throws
 * DataScriptException before a write would pass the limit. Text returns the in-memory result.
 * PublishFile closes the writer, flushes to disk, checks the token and the current() callback,
 * then moves or replaces the temporary file onto the destination. Dispose closes everything and
 * deletes a temporary file that was never published.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using SytaFen.Core.DataScripting;
using SytaFen.Core.Localization;

namespace SytaFen.SsmsExtension.DataScripting
{
    internal sealed class ScriptOutput : IDisposable
    {
        private readonly string destination, temporary;
        private readonly Stream stream;
        private readonly CountingStream counted;
        /// <summary>
        /// published stops Dispose from deleting the temporary file after it has been moved.
        /// writerClosed makes CloseWriter idempotent and stops Bytes from flushing a disposed
        /// writer.
        /// </summary>
        private bool published, writerClosed;
        internal ScriptOutput(string file = null,
            long memoryLimit = 32L * 1024 * 1024)
        {
            if (file == null)
            {
                stream = new MemoryStream();
                // memoryLimit applies only here. File output uses long.MaxValue.
                counted = new CountingStream(stream, memoryLimit);
            }
            else
            {
                destination = Path.GetFullPath(file);
                // The temporary file sits in the destination's own folder, so the later
                // File.Replace or File.Move stays on the same volume.
                temporary = Path.Combine(Path.GetDirectoryName(destination),
                    ".sytafen-" + Guid.NewGuid().ToString("N") + ".tmp");
                // Inherit the destination folder ACL instead of a custom DACL.
                stream = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 64 * 1024,
                    FileOptions.SequentialScan);
                // File output uses long.MaxValue as its limit, so only memory output can raise the
                // memory-limit error.
                counted = new CountingStream(stream, long.MaxValue);
            }
            // UTF-8 with no BOM that throws on invalid characters instead of replacing them.
            // leaveOpen keeps the underlying stream open when the writer is disposed, and the
            // stream is disposed separately.
            Writer = new StreamWriter(counted, new UTF8Encoding(false, true), 8192, true)
            { NewLine = "\r\n" };
        }
        internal TextWriter Writer { get; }
        /// <summary>
        /// Flushes first so the count includes buffered text. Three ASCII characters still in the
        /// writer's buffer count 0 bytes until flushed, then 3.
        /// </summary>
        internal long Bytes { get { if (!writerClosed) Writer.Flush(); return counted.Bytes; } }
        internal string Text()
        {
            if (destination != null) throw new InvalidOperationException(UiText.Get("Generator.Streamed"));
            Writer.Flush(); var memory = (MemoryStream)stream;
            // GetBuffer avoids a copy, but its array can be longer than the data, so decoding
            // stops at Length. The checked cast throws if Length exceeds int.MaxValue.
            return new UTF8Encoding(false, true).GetString(memory.GetBuffer(), 0, checked((int)memory.Length));
        }
        internal void PublishFile(CancellationToken token, Func<bool> current)
        {
            if (destination == null) throw new InvalidOperationException();
            // Closing the writer pushes its last buffered text into the file before Flush(true)
            // forces it to disk.
            CloseWriter();
            ((FileStream)stream).Flush(true);
            token.ThrowIfCancellationRequested();
            // On cancellation, or when current() returns false, the temporary file is left for
            // Dispose to delete.
            if (!current()) throw new OperationCanceledException(UiText.Get("Generator.SourceChanged"));
            stream.Dispose();
            // An existing destination is replaced without a backup. Otherwise the temporary file
            // is moved into place.
            if (File.Exists(destination)) File.Replace(temporary, destination, null);
            else File.Move(temporary, destination);
            published = true;
        }
        /// <summary>
        /// The stream is disposed even if closing the writer throws, for instance on the final
        /// flush hitting the limit. The temporary file is deleted only while unpublished.
        /// </summary>
        public void Dispose() { try { CloseWriter(); } finally { stream.Dispose(); if (!published && temporary != null && File.Exists(temporary)) File.Delete(temporary); } }
        private void CloseWriter()
        {
            if (writerClosed) return;
            writerClosed = true;
            Writer.Dispose();
        }

        private sealed class CountingStream : Stream
        {
            private readonly Stream inner;
            private readonly long limit;
            internal CountingStream(Stream inner, long limit) { this.inner = inner; this.limit = limit; }
            internal long Bytes { get; private set; }
            public override void Write(byte[] buffer, int offset, int count)
            {
                // Checked before writing, so the limit is never passed. With limit 100, Bytes 90
                // and count 20, this throws, nothing is written and Bytes stays 90.
                if (Bytes + count > limit) {
                    throw new DataScriptException(UiText.Get("Generator.MemoryLimit"), DataScriptError.MemoryLimit);
                }
                inner.Write(buffer, offset, count);
                Bytes += count;
            }
            public override void Flush() { inner.Flush(); }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { return Bytes; } }
            /// <summary>
            /// Position mirrors the byte count. Setting it is not supported.
            /// </summary>
            public override long Position { get { return Bytes; } set { throw new NotSupportedException(); } }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }
    }
}
