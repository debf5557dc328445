/*
 * Wraps an XWebSocket to send and receive length-prefixed frames for game and framework traffic.
 * Pump drains the socket into a byte buffer, cuts complete frames from it with TryPopFrame,
 * decodes each with FrameCodec and routes it by channel to OnGameMessage or OnFrameworkFrame. Pump
 * must be called regularly from the owner's update loop, since received data is processed only
 * there.
 */
using System.Collections.Generic;
using UnityEngine;
using XWorld.Framework;
using XWorld.Framework.Protocol;
using Debug = UnityEngine.Debug;

namespace SelneRo.MiniGame
{
    public sealed class MiniGameNetChannel
    {
        readonly XWebSocket _sock;
        /// <summary>
        /// Holds bytes of partial frames between Pump calls until a whole frame has arrived.
        /// </summary>
        readonly List<byte> _recvBuffer = new List<byte>(4096);
        public System.Action<NetMessage> OnGameMessage;
        public System.Action<Frame> OnFrameworkFrame;

        public MiniGameNetChannel(XWebSocket sock) { _sock = sock; }

        public bool IsConnected { get { return _sock != null && _sock.IsConected(); } }

        public void SendGame(NetMessage msg)
        {
            // Game messages and framework frames share one socket and are told apart only by the
            // Channel field of the frame.
            var frame = FrameCodec.Encode(new Frame(Channel.Game, msg.Opcode, msg.Payload));
            SendRaw(frame);
        }

        public void SendFramework(FrameworkOpcode op, byte[] payload)
        {
            var frame = FrameCodec.Encode(new Frame(Channel.Framework, (ushort)op, payload));
            SendRaw(frame);
        }

        void SendRaw(byte[] frame)
        {
            string err = null;
            // Send errors are logged and not returned, so callers cannot tell whether a frame was
            // sent.
            _sock.send(frame, null, ref err);
            if (!string.IsNullOrEmpty(err)) Debug.LogError("[MiniGameNetChannel] send err: " + err);
        }

        public void Pump()
        {
            if (_sock == null) return;
            string recvErr = null;
            // Drains all data available now, stopping on a receive error or an empty read; bytes
            // already buffered are still parsed below.
            while (_sock.isDataRecv())
            {
                var buffer = _sock.recv(ref recvErr);
                if (!string.IsNullOrEmpty(recvErr))
                {
                    Debug.LogError("[MiniGameNetChannel] recv err: " + recvErr);
                    break;
                }
                if (buffer == null || buffer.Length == 0)
                    break;
                _recvBuffer.AddRange(buffer);
            }
            while (TryPopFrame(out var frameBytes))
            {
                Frame f;
                try { f = FrameCodec.Decode(frameBytes); }
                catch (System.FormatException) { Debug.LogWarning("[MiniGameNetChannel] 畸形帧，丢弃"); continue; }
                if (f.Channel == Channel.Game) OnGameMessage?.Invoke(new NetMessage(f.Opcode, f.Payload));
                else OnFrameworkFrame?.Invoke(f);
            }
        }

        /// <summary>
        /// Returns false and leaves the buffer untouched while a frame is incomplete. The buffer is
        /// cleared only when the length field is invalid or too large.
        /// </summary>
        bool TryPopFrame(out byte[] frameBytes)
        {
            frameBytes = null;
            // 先拿 payloadLen varuint，凑齐了才吐
            if (_recvBuffer.Count < 4) return false;
            // The payload length is a base-128 varint that starts after 3 leading header bytes.
            // For example, bytes 0xAC 0x02 give 0x2C + (2<<7) = 300.
            int pos = 3;
            uint payloadLen = 0;
            int shift = 0;
            while (true)
            {
                if (pos >= _recvBuffer.Count) return false;
                if (shift > 28)
                {
                    Debug.LogWarning("[MiniGameNetChannel] payloadLen varuint too long, clear buffer");
                    _recvBuffer.Clear();
                    return false;
                }
                byte b = _recvBuffer[pos++];
                // At shift 28 only the low 4 bits still fit into 32 bits; a fifth byte that sets
                // more, or that continues, empties the buffer.
                if (shift == 28 && (b & 0x70) != 0)
                {
                    Debug.LogWarning("[MiniGameNetChannel] payloadLen overflow, clear buffer");
                    _recvBuffer.Clear();
                    return false;
                }
                payloadLen |= ((uint)(b & 0x7F)) << shift;
                if ((b & 0x80) == 0) break;
                shift += 7;
            }
            // 帧最大 1MB，防伪包令 int 溢出/HugeArray 抛异常拖垮主线程
            if (payloadLen > 1048576)
            {
                Debug.LogWarning("[MiniGameNetChannel] frame too large, clear buffer");
                _recvBuffer.Clear();
                return false;
            }
            // The frame is the header, the varint and the payload: with 3 header bytes, a 2-byte
            // varint and 300 bytes of payload, the total is 305.
            int total = pos + (int)payloadLen;
            if (_recvBuffer.Count < total) return false;
            // The whole frame, header included, is handed to FrameCodec.Decode and removed from
            // the front of the buffer.
            frameBytes = _recvBuffer.GetRange(0, total).ToArray();
            _recvBuffer.RemoveRange(0, total);
            return true;
        }
    }
}
