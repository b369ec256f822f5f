/*
 * Runs one server-side WebSocket connection over a stream that has already been accepted. Respond
 * answers the HTTP upgrade request held in the header text, then loops reading client frames until
 * the peer disconnects or sends a close frame. Incoming frames are unmasked, ping and close frames
 * are answered in place, and text or binary fragments are joined into one message; each finished
 * text message goes to the overridable OnTextFrame. Outgoing frames are built whole in memory and
 * written under a lock, so replies from the read loop and calls to Send do not interleave bytes.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BinaryIO;
using WebSockets.Common;

namespace WebSockets.Server.WebSocket
{
    // RFC 6455 server side: the handshake, client frames in, text frames out
    public class WebSocketService : IService
    {
        /// <summary>
        /// Fixed value from RFC 6455 that is appended to the client key before hashing; the client
        /// recomputes the accept value, so this must match the standard exactly.
        /// </summary>
        private const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        /// <summary>
        /// Opcodes carried in the low four bits of the first frame byte.
        /// </summary>
        private const int OpContinuation = 0, OpText = 1, OpBinary = 2, OpClose = 8, OpPing = 9, OpPong = 10;

        private readonly Stream _stream;
        private readonly TcpClient _tcpClient;
        private readonly string _header;
        private readonly IWebSocketLogger _logger;
        /// <summary>
        /// Guards the write to _stream so each frame goes out in one piece.
        /// </summary>
        private readonly object _sendLock = new object();
        /// <summary>
        /// Set only after the 101 reply is written; the read loop runs while it is true, and a
        /// close frame clears it so later stream errors are not logged.
        /// </summary>
        private bool _isOpen;

        public WebSocketService(Stream stream, TcpClient tcpClient, string header, bool noDelay, IWebSocketLogger logger)
        {
            _stream = stream;
            _tcpClient = tcpClient;
            _header = header;
            _logger = logger;
            // Disables Nagle batching so small frames are sent at once.
            _tcpClient.NoDelay = noDelay;
        }

        public void Respond()
        {
            // Multiline lets ^ match at the start of any header line; the header name is matched
            // without regard to case, and the key is the first run of non-space characters after
            // it.
            Match key = Regex.Match(_header, @"^Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (!key.Success)
            {
                // Without a key the client gets a 400 reply and Respond returns before the read
                // loop starts.
                byte[] bad = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                _stream.Write(bad, 0, bad.Length);
                return;
            }
            string accept;
            // Accept value is Base64(SHA1(key + GUID)): the 20-byte hash always becomes a
            // 28-character string.
            using (SHA1 sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key.Groups[1].Value + WebSocketGuid)));
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\n"
                + "Connection: Upgrade\r\n"
                + "Upgrade: websocket\r\n"
                + "Sec-WebSocket-Accept: " + accept + "\r\n\r\n");
            _stream.Write(response, 0, response.Length);
            // Flushed so the client has the 101 reply before any frame can arrive.
            _stream.Flush();
            _isOpen = true;
            _logger.Information(GetType(), "WebSocket handshake sent");

            try
            {
                ReadFrames();
            }
            catch (Exception ex)
            {
                // Errors are logged only while the connection counts as open.
                if (_isOpen)
                    _logger.Error(GetType(), ex);
            }
            // Leaves the flag false on every exit path, normal or not.
            _isOpen = false;
        }

        private void ReadFrames()
        {
            // Holds the fragments of the current data message; null between messages.
            MemoryStream message = null;
            int messageOpCode = 0;
            while (_isOpen)
            {
                int first = _stream.ReadByte();
                // ReadByte returns -1 at end of stream, i.e. the client dropped the connection at
                // a frame boundary.
                if (first == -1)
                {
                    _logger.Information(GetType(), "Connection closed by client");
                    return;
                }
                // FIN is the top bit; the three RSV bits are not checked.
                bool isFinal = (first & 0x80) != 0;
                int opCode = first & 0x0F;
                byte[] second = EndianBinaryIO.ReadExactBytes(1, _stream);
                bool isMasked = (second[0] & 0x80) != 0;
                // The 7-bit length field uses 126 and 127 as markers: 126 means a 2-byte length
                // follows, 127 an 8-byte length; for example a second byte of 0xFE means masked
                // with a 2-byte length.
                ulong length = (ulong)(second[0] & 0x7F);
                if (length == 126)
                    length = EndianBinaryIO.ReadUInt16(_stream, false);
                else if (length == 127)
                    length = EndianBinaryIO.ReadUInt64(_stream, false);
                byte[] mask = isMasked ? EndianBinaryIO.ReadExactBytes(4, _stream) : null;
                // The checked cast throws OverflowException for lengths above int.MaxValue, which
                // ends the loop through the catch in Respond.
                byte[] payload = EndianBinaryIO.ReadExactBytes(checked((int)length), _stream);
                // Each payload byte i is XORed with mask[i % 4], so byte 5 uses mask[1].
                if (isMasked)
                    for (int i = 0; i < payload.Length; i++)
                        payload[i] ^= mask[i % 4];

                switch (opCode)
                {
                    case OpPing:
                        // The pong echoes the ping payload, as RFC 6455 requires.
                        SendFrame(OpPong, payload);
                        break;
                    case OpPong:
                        break;
                    case OpClose:
                        // The close payload (status code and reason) is echoed back before the
                        // loop stops.
                        SendFrame(OpClose, payload);
                        _isOpen = false;
                        _logger.Information(GetType(), "Close frame answered");
                        return;
                    case OpText:
                    case OpBinary:
                    case OpContinuation:
                        // A new text or binary frame starts a fresh message, dropping any
                        // unfinished one.
                        if (opCode != OpContinuation)
                        {
                            message = new MemoryStream();
                            messageOpCode = opCode;
                        }
                        // A continuation frame with no message in progress is ignored.
                        if (message == null)
                            break;
                        message.Write(payload, 0, payload.Length);
                        if (isFinal)
                        {
                            // Binary messages are assembled but dropped; only text is decoded as
                            // UTF-8 and dispatched.
                            if (messageOpCode == OpText)
                                OnTextFrame(Encoding.UTF8.GetString(message.ToArray()));
                            message = null;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Hook for subclasses; it runs on the read loop, so no further frames are read until it
        /// returns.
        /// </summary>
        protected virtual void OnTextFrame(string text)
        {
        }

        /// <summary>
        /// The whole string goes out as one final text frame.
        /// </summary>
        public void Send(string text)
        {
            SendFrame(OpText, Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Server frames are sent unmasked with FIN set and no fragmentation.
        /// </summary>
        private void SendFrame(int opCode, byte[] payload)
        {
            MemoryStream frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opCode));
            // Length encoding: 100 bytes fit the 7-bit field, 300 bytes become 126 then 0x012C,
            // and 70000 bytes become 127 then an 8-byte length.
            if (payload.Length < 126)
            {
                frame.WriteByte((byte)payload.Length);
            }
            else if (payload.Length <= ushort.MaxValue)
            {
                frame.WriteByte(126);
                EndianBinaryIO.WriteUInt16((ushort)payload.Length, frame, false);
            }
            else
            {
                frame.WriteByte(127);
                EndianBinaryIO.WriteUInt64((ulong)payload.Length, frame, false);
            }
            frame.Write(payload, 0, payload.Length);
            // The frame is built outside the lock and written inside it, so the lock is held only
            // for the write.
            lock (_sendLock)
            {
                // GetBuffer can return an array longer than the data, so frame.Length bounds the
                // write.
                _stream.Write(frame.GetBuffer(), 0, (int)frame.Length);
                _stream.Flush();
            }
        }

        /// <summary>
        /// Does nothing; the stream and the TcpClient are not closed here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
