/*
 * Caps the total bytes that several diagnostic recording streams may add to their files. Open
 * wraps a stream so that every write first reserves its growth from the shared remainder. A write
 * that would go past the remainder throws LimitReached before any of its bytes reach the file.
 */
using System;
using System.IO;

namespace Galnevia.Media.Diagnostics;

/// <summary>File growth shared by several recording streams.</summary>
internal sealed class DiagnosticFileBudget(long remaining)
{
    private long _remaining = remaining;

    public Stream Open(Stream stream) => new BudgetedFile(stream, this);

    private void Reserve(long growth)
    {
        // Nothing is taken when the growth does not fit, so the remainder is still there for
        // smaller writes.
        if (growth > _remaining)
            throw new LimitReached();

        _remaining -= growth;
    }

    /// <summary>
    /// An IOException, so the limit surfaces like any other write failure.
    /// </summary>
    internal sealed class LimitReached : IOException;

    private sealed class BudgetedFile(Stream file, DiagnosticFileBudget budget) : Stream
    {
        private long _length = file.CanSeek ? file.Length : 0;

        public override bool CanRead => false;

        public override bool CanSeek => file.CanSeek;

        public override bool CanWrite => file.CanWrite;

        /// <summary>
        /// The furthest end written through this wrapper, or the file's length when it was wrapped if that is further.
        /// </summary>
        public override long Length => _length;

        public override long Position { get => file.Position; set => file.Position = value; }

        public override void Flush() => file.Flush();

        public override long Seek(long offset, SeekOrigin origin) => file.Seek(offset, origin);

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
        {
            Write(buffer.AsSpan(offset, count));
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // Only bytes past the furthest end already written are charged. With 100 bytes written
            // and the position moved back to 90, a 20-byte write reserves 10, and rewriting within
            // the first 100 bytes costs nothing.
            var finish = checked(file.Position + buffer.Length);

            if (finish > _length)
            {
                budget.Reserve(finish - _length);
                _length = finish;
            }

            file.Write(buffer);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                file.Dispose();
            base.Dispose(disposing);
        }
    }
}
