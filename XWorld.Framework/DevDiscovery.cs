/*
 * Builds and parses the small datagrams of dev discovery: a query carries a protocol version, a
 * nonce and a token, and a reply repeats those and adds a gateway URL. Both encoders go through
 * Begin for the shared prefix. Both decoders check the kind byte first and read the fields in the
 * order Begin writes them. They refuse trailing bytes and turn any FormatException from
 * PacketReader into false.
 */
using System;

namespace XWorld.Framework.Protocol
{
    public struct DevDiscoveryQuery
    {
        public uint ProtoVersion;
        public uint Nonce;
        public string Token;
    }

    public struct DevDiscoveryReply
    {
        public uint ProtoVersion;
        public uint Nonce;
        public string Token;
        public string GatewayUrl;
    }

    /// <summary>Dev discovery datagrams: a kind byte ('Q' query, 'R' reply), ProtoVersion and Nonce
    /// as little-endian uints, then the token (and in a reply the gateway URL) as strings.</summary>
    public static class DevDiscoveryCodec
    {
        const byte QueryKind = (byte)'Q';
        const byte ReplyKind = (byte)'R';

        public static byte[] EncodeQuery(DevDiscoveryQuery query)
        {
            // With an empty token a query is 10 bytes: 1 kind byte, 4 for the version, 4 for the
            // nonce and one zero length byte for the string.
            var w = Begin(QueryKind, query.ProtoVersion, query.Nonce, query.Token);
            return w.ToArray();
        }

        public static byte[] EncodeReply(DevDiscoveryReply reply)
        {
            var w = Begin(ReplyKind, reply.ProtoVersion, reply.Nonce, reply.Token);
            w.WriteString(reply.GatewayUrl);
            return w.ToArray();
        }

        public static bool TryDecodeQuery(byte[] data, ref DevDiscoveryQuery query)
        {
            try
            {
                var r = new PacketReader(data);
                if (r.ReadByte() != QueryKind) return false;
                // The object initializer runs top to bottom, so the fields are read in the same
                // order Begin wrote them.
                var q = new DevDiscoveryQuery { ProtoVersion = r.ReadUInt(), Nonce = r.ReadUInt(), Token = r.ReadString() };
                // A datagram with anything after the token is refused rather than partly accepted.
                if (r.Remaining != 0) return false;
                // The ref argument is assigned only on success, so on false the caller's value
                // stays as it was.
                query = q;
                return true;
            }
            catch (FormatException) { return false; }
        }

        public static bool TryDecodeReply(byte[] data, ref DevDiscoveryReply reply)
        {
            try
            {
                var r = new PacketReader(data);
                if (r.ReadByte() != ReplyKind) return false;
                var decoded = new DevDiscoveryReply { ProtoVersion = r.ReadUInt(), Nonce = r.ReadUInt(), Token = r.ReadString(), GatewayUrl = r.ReadString() };
                // As with a query, bytes after the gateway URL make the whole reply invalid.
                if (r.Remaining != 0) return false;
                reply = decoded;
                return true;
            }
            catch (FormatException) { return false; }
        }

        static PacketWriter Begin(byte kind, uint protoVersion, uint nonce, string token)
        {
            // 64 is only the starting capacity; PacketWriter doubles its buffer when a longer
            // token or URL needs more room.
            var w = new PacketWriter(64);
            w.WriteByte(kind);
            w.WriteUInt(protoVersion);
            w.WriteUInt(nonce);
            w.WriteString(token);
            return w;
        }
    }
}
