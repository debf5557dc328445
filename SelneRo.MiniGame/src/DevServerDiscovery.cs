/*
 * Finds development servers on the local network: a background thread repeatedly sends one UDP
 * discovery query and collects matching replies for the main thread. Begin starts the thread, and
 * Run builds the target list, then sends to every target about every 300 ms and listens in
 * between. The loop ends when Stop is called or time runs out. A reply is kept only if its
 * protocol version, nonce and token all match the query, and only one reply is kept per gateway
 * URL, stored under _lock. TakeResults hands out a copy of the stored replies. The optional extra
 * target is read from a file once, in the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using XWorld.Framework.Protocol;

namespace SelneRo.MiniGame
{
    // 开发者测试入口：在后台线程向广播地址、loopback、各 IPv4 接口的子网广播
    // 以及可选配置的服务器 IP 发送发现请求，
    // 收集 ProtoVersion/nonce/token 全部匹配的回复（主线程消费）。
    //
    // 1. 目标列表 = 255.255.255.255 + 127.0.0.1 + 每个运行中、非 loopback IPv4 地址的子网广播
    //    + 可选配置的服务器地址（{persistentDataPath}/dev_server.txt）
    // 2. 发送为完全静默的 try/catch，单个目标失败不影响其他目标
    public sealed class DevServerDiscovery
    {
        /// <summary>
        /// Sent in each query and compared with each reply's token, so only servers answering with
        /// this same token are accepted.
        /// </summary>
        private readonly string _token;
        private readonly string _extraProbeIp;   // 可配置的固定探测 IP（如云服务器），空则不发
        private Thread _thread;
        /// <summary>
        /// Volatile because Begin and Stop write it on the caller's thread, while the worker reads
        /// it in its loop condition and clears it in finally.
        /// </summary>
        private volatile bool _running;

        /// <summary>
        /// Guards _results, which the worker appends to while the main thread copies it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<DevDiscoveryReply> _results = new List<DevDiscoveryReply>();

        public DevServerDiscovery(string token)
        {
            _token = token;
            _extraProbeIp = ReadConfiguredProbeIp();
        }

        public bool IsRunning => _running;

        public void Begin(int durationMs = 1200)
        {
            // A Begin during a running round is ignored. _results is never cleared, so replies
            // from earlier rounds stay in later TakeResults copies.
            if (_running)
                return;
            _running = true;
            // IsBackground keeps the thread from holding the process open at quit.
            _thread = new Thread(() => Run(durationMs)) { IsBackground = true };
            _thread.Start();
        }

        private void Run(int durationMs)
        {
            UdpClient udp = null;
            try
            {
                udp = new UdpClient(AddressFamily.InterNetwork);
                udp.EnableBroadcast = true;
                udp.Client.SetSocketOption(
                    SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // Port 0 lets the OS pick a free local port, and servers answer to that port.
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                // Receive returns at least every 250 ms, so the loop can resend, notice Stop and
                // honour the deadline even when nothing arrives.
                udp.Client.ReceiveTimeout = 250;

                // A fresh nonce for each round; replies to an earlier round's query carry a
                // different nonce and are dropped below.
                uint nonce = (uint)Guid.NewGuid().GetHashCode();
                byte[] query = DevDiscoveryCodec.EncodeQuery(new DevDiscoveryQuery
                {
                    ProtoVersion = 1u,
                    Nonce = nonce,
                    Token = _token,
                });

                // Every target uses port 48923.
                List<IPEndPoint> targets = new List<IPEndPoint>
                {
                    new IPEndPoint(IPAddress.Broadcast, 48923),
                    new IPEndPoint(IPAddress.Loopback, 48923),
                };
                foreach (IPAddress bc in GetDirectedBroadcasts())
                    targets.Add(new IPEndPoint(bc, 48923));
                if (!string.IsNullOrEmpty(_extraProbeIp) &&
                    IPAddress.TryParse(_extraProbeIp, out IPAddress extra))
                    targets.Add(new IPEndPoint(extra, 48923));
                IPEndPoint[] targetArr = targets.ToArray();
                Debug.Log("[DevTest] targets(" + targetArr.Length + "): "
                    + string.Join(", ", Array.ConvertAll(targetArr, t => t.ToString())));

                DateTime until = DateTime.UtcNow.AddMilliseconds(durationMs);
                // MinValue makes the first pass send at once.
                DateTime nextSend = DateTime.MinValue;
                while (_running && DateTime.UtcNow < until)
                {
                    if (DateTime.UtcNow >= nextSend)
                    {
                        foreach (IPEndPoint t in targetArr)
                        {
                            try { udp.Send(query, query.Length, t); }
                            catch { }
                        }
                        // With the default 1200 ms this gives about four bursts, near 0, 300, 600
                        // and 900 ms. The timing is loose because a receive can block for up to
                        // 250 ms first.
                        nextSend = DateTime.UtcNow.AddMilliseconds(300);
                    }

                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] buffer;
                    try
                    {
                        buffer = udp.Receive(ref remote);
                    }
                    catch (SocketException)
                    {
                        // A receive timeout arrives as a SocketException; continue goes back to
                        // the deadline and resend checks.
                        continue;
                    }

                    DevDiscoveryReply reply = default;
                    if (!DevDiscoveryCodec.TryDecodeReply(buffer, ref reply))
                        continue;
                    if (reply.ProtoVersion != 1u)
                        continue;
                    if (reply.Nonce != nonce)
                        continue;
                    if (reply.Token != _token)
                        continue;

                    lock (_lock)
                    {
                        // One server can answer each burst and through several targets, for
                        // example both broadcast and loopback, so replies are deduplicated by
                        // GatewayUrl.
                        if (!_results.Exists(r => r.GatewayUrl == reply.GatewayUrl))
                            _results.Add(reply);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[DevTest] discovery thread error: " + e.Message);
            }
            finally
            {
                try { udp?.Close(); } catch { }
                // Cleared in finally, so IsRunning turns false however the loop ends, including
                // after an exception.
                _running = false;
            }
        }

        // 每个运行中、非 loopback 接口上每个 IPv4 地址的定向广播。
        // 依次尝试 IPv4Mask 读取，读不到时按 RFC1918 私网范围回退 /24。优先使用操作
        // 系统返回的真实前缀长度，兼容 /22、/23 等非整字节划分的网络。
        private static List<IPAddress> GetDirectedBroadcasts()
        {
            List<IPAddress> result = new List<IPAddress>();
            NetworkInterface[] interfaces;
            try { interfaces = NetworkInterface.GetAllNetworkInterfaces(); }
            catch (Exception e)
            {
                Debug.LogWarning("[DevTest] GetAllNetworkInterfaces failed: " + e.Message);
                return result;
            }

            foreach (NetworkInterface ni in interfaces)
            {
                if (ni.OperationalStatus != OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                IPInterfaceProperties props;
                try { props = ni.GetIPProperties(); }
                catch { continue; }
                foreach (UnicastIPAddressInformation addr in props.UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    byte[] ip = addr.Address.GetAddressBytes();
                    if (ip.Length != 4) continue;

                    byte[] mask = null;
                    try
                    {
                        IPAddress m = addr.IPv4Mask;
                        if (m != null) mask = m.GetAddressBytes();
                    }
                    catch { mask = null; }
                    bool masked = mask != null && mask.Length == 4;
                    // An all-zero mask is handled like a missing one.
                    bool zeroMask = masked && (mask[0] == 0 && mask[1] == 0 && mask[2] == 0 && mask[3] == 0);
                    if (!masked || zeroMask)
                    {
                        if (!IsPrivateV4(ip)) continue;  // 公网接口且读不到掩码则谨慎跳过
                        mask = new byte[] { 255, 255, 255, 0 };
                    }

                    byte[] bcast = new byte[4];
                    for (int i = 0; i < 4; i++)
                        bcast[i] = (byte)(ip[i] | (~mask[i] & 0xFF));
                    IPAddress ba = new IPAddress(bcast);
                    result.Add(ba);
                    Debug.Log("[DevTest] nic=" + ni.Name + " ip=" + addr.Address + " mask=" + string.Join(".", mask) + " bc=" + ba);
                }
            }
            return result;
        }

        private static bool IsPrivateV4(byte[] ip)
        {
            if (ip[0] == 10) return true;
            if (ip[0] == 192 && ip[1] == 168) return true;
            // Covers 172.16 to 172.31. The two checks above cover 10/8 and 192.168/16.
            if (ip[0] == 172 && ip[1] >= 16 && ip[1] <= 31) return true;
            return false;
        }

        // 主线程调用：复制一份本轮已收到的回复
        public List<DevDiscoveryReply> TakeResults()
        {
            // Returns a copy, so the caller can iterate over it while the worker keeps adding.
            lock (_lock)
                return new List<DevDiscoveryReply>(_results);
        }

        public void Stop()
        {
            // Only requests the stop. The worker sees it at its next loop check, up to about one
            // receive timeout later, then closes the socket itself.
            _running = false;
        }

        // 读取 persistentDataPath 下的 dev_server.txt（内容为 IP 字符串，如 "192.168.1.50"）
        // 作为可选探测地址。
        private static string ReadConfiguredProbeIp()
        {
            // Any missing, empty, unparsable or non-IPv4 content, or any exception, gives null,
            // and no extra target is probed.
            try
            {
                string path = Path.Combine(Application.persistentDataPath, "dev_server.txt");
                if (!File.Exists(path))
                    return null;
                string text = File.ReadAllText(path).Trim();
                if (text.Length == 0)
                    return null;
                if (!IPAddress.TryParse(text, out IPAddress ip))
                    return null;
                // Only IPv4 is accepted because the discovery socket is created for InterNetwork.
                if (ip.AddressFamily != AddressFamily.InterNetwork)
                    return null;
                return ip.ToString();
            }
            catch (Exception) { return null; }
        }
    }
}
