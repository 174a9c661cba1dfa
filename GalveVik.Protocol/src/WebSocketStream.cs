using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace GalveVik.Protocol
{
    /// <summary>
    /// Adapts a <see cref="WebSocket"/> (binary messages) to a byte
    /// <see cref="Stream"/> so reader/writer helpers that take a Stream
    /// (e.g. <see cref="TiledFrameMessage.Read"/>) work unchanged
    /// over either TCP or WebSocket transport.
    ///
    /// Mapping:
    ///   ReadAsync(buffer)  — one receive call into the buffer, returns the byte count.
    ///                         Close frame, socket error or cancellation
    ///                         → returns 0 (EOF).
    ///   WriteAsync(buffer) — sends one binary message with the whole buffer.
    ///                         Reader-side framing (P3RP magic) is unchanged.
    ///   Flush              — no-op (every write is sent as a complete message).
    /// </summary>
    public sealed class WebSocketStream : Stream
    {
        private readonly WebSocket _ws;
        private readonly bool _ownsSocket;
        /// <summary>
        /// Volatile so a close seen by one reader is seen by later reads on other threads.
        /// </summary>
        private volatile bool _remoteClosed;

        public WebSocketStream(WebSocket ws, bool ownsSocket = true)
        {
            _ws = ws ?? throw new ArgumentNullException(nameof(ws));
            _ownsSocket = ownsSocket;
        }

        public WebSocket Socket => _ws;

        // ----- Stream contract -----
        public override bool CanRead  => true;
        public override bool CanWrite => true;
        public override bool CanSeek  => false;
        public override long Length   => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush() { }
        public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// Receives bytes into <paramref name="buffer"/>. Returns 0 on
        /// remote close (matches Stream EOF semantics).
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            // A zero-length read returns 0 without receiving, which callers cannot tell apart from
            // EOF.
            if (buffer.Length == 0) return 0;
            if (_remoteClosed)     return 0;
            try
            {
                // One receive may return only part of a message, or a message shorter than
                // requested, so callers must loop as ReadExact does.
                var result = await _ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    _remoteClosed = true;
                    return 0;
                }
                return result.Count;
            }
            catch (WebSocketException)
            {
                _remoteClosed = true;
                return 0;
            }
            catch (OperationCanceledException)
            {
                _remoteClosed = true;
                return 0;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
            => ReadAsync(buffer.AsMemory(offset, count), CancellationToken.None).AsTask().GetAwaiter().GetResult();

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        /// <summary>
        /// Sends one binary message containing exactly <paramref name="buffer"/>.
        /// </summary>
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            if (buffer.Length == 0) return;
            // Each write is one complete message, so callers that split a frame across several
            // writes send several messages.
            await _ws.SendAsync(buffer, WebSocketMessageType.Binary, endOfMessage: true, ct).ConfigureAwait(false);
        }

        public override void Write(byte[] buffer, int offset, int count)
            => WriteAsync(buffer.AsMemory(offset, count), CancellationToken.None).AsTask().GetAwaiter().GetResult();

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        protected override void Dispose(bool disposing)
        {
            if (disposing && _ownsSocket)
            {
                // With ownsSocket false, the caller keeps the socket and must dispose it.
                try { _ws.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}
