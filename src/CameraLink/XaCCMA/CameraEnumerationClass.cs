/*
 * Listens for mDNS multicast replies on every local IPv4 address and reports each reply that
 * matches a fixed byte pattern as a camera. Start creates one TaskCompletionSource that all
 * listeners share, then runs one SearchCamera per address. Each listener loops on received
 * datagrams until that shared task completes. ParseHostName checks fixed offsets of the packet and
 * extracts a length-prefixed name, and CBAction is invoked with that name and the sender's
 * address. Stop completes the shared task, which ends every loop and lets Start return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using DORDARIO.CyveLio.CyveLioViewer.DebugLogClass;

namespace DORDARIO.CyveLio.CyveLioViewer.CameraLink.XaCCMA
{
    /// <summary>
    /// mDNSを使用してカメラを探索する
    /// </summary>
    public class CameraEnumerationClass
    {
        /// <summary>
        /// カメラが見つかったとき呼ばれるメソッドを指定する。
        /// ホスト名(dordario-XXX)とIPアドレスが引数になる。
        /// </summary>
        public System.Action<string, IPAddress> CBAction { get; set; } = null;

        /// <summary>
        /// Created anew by each Start. A Stop before any Start finds it null and does nothing.
        /// </summary>
        private TaskCompletionSource<bool> tcs;

        /// <summary>
        /// 探索を停止する
        /// </summary>
        public void Stop()
        {
            tcs?.TrySetResult(true);
        }

        /// <summary>
        /// 探索を開始してブロック
        /// </summary>
        /// <returns></returns>
        public async Task Start()
        {
            //Stopするとき用のTask
            tcs = new TaskCompletionSource<bool>();

            // The stop task is awaited together with the listeners, so Start returns only after
            // Stop, even if every listener has already ended with an error.
            List<Task<bool>> tasks = new List<Task<bool>>
            {
                tcs.Task
            };

            foreach (var localip in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if ( localip.AddressFamily != AddressFamily.InterNetwork ) continue;
                tasks.Add(SearchCamera(localip));
            }

            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// 指定したローカルIPでmDNSの応答を待ち受ける
        /// </summary>
        /// <param name="localip"></param>
        /// <returns></returns>
        private async Task<bool> SearchCamera(IPAddress localip)
        {
            using (UdpClient uc = new UdpClient(AddressFamily.InterNetwork))
            {
                try
                {
                    var mcastip = IPAddress.Parse("224.0.0.251");
                    int mdnsport = 5353;
                    IPEndPoint remoteep = new IPEndPoint(IPAddress.Any, mdnsport);
                    // Address reuse lets the listeners for several local addresses, which all bind
                    // port 5353, share the port at the same time.
                    uc.ExclusiveAddressUse = false;
                    uc.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    uc.MulticastLoopback = false;
                    // Bound to any address on the mDNS port first; the join then chooses the
                    // interface for multicast traffic.
                    uc.Client.Bind(remoteep);
                    uc.JoinMulticastGroup(mcastip, localip);

                    while (true)
                    {
                        // When Stop wins the race, WhenAny returns the Task<bool>, the type
                        // pattern fails and the loop ends. The pending receive is abandoned, and
                        // the socket is closed in finally.
                        if (!(await Task.WhenAny(uc.ReceiveAsync(), tcs.Task) is Task<UdpReceiveResult> task)) break;

                        var result = task.Result;

                        string hostname = ParseHostName(result);
                        if (hostname is null) continue;

                        CBAction?.Invoke(hostname, result.RemoteEndPoint.Address);
                    }
                    return true;
                }
                catch (Exception e)
                {
                    // An error ends only this listener. It is logged and the other listeners keep
                    // running.
                    DebugLog.WriteLines("[CameraEnumeration]", e.Message);
                    return false;
                }
                finally
                {
                    try
                    {
                        uc.Close();
                    }
                    catch { };
                }
            }
        }

        /// <summary>
        /// Each window is checked by ANDing every packet byte with the mask byte at the same index
        /// and comparing the result with the data array. A 0xFF mask byte must match exactly; other
        /// mask bytes ignore their cleared bits.
        /// </summary>
        private readonly byte[] check1_mask = new byte[] { 0xFF, 0xFF, 0xFE, 0x4F, 0xFF, 0xFF };
        private readonly byte[] check1_data = new byte[] { 0x00, 0x00, 0x84, 0x00, 0x00, 0x00 };
        private readonly byte[] check2_mask = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x7F, 0xFF };
        private readonly byte[] check2_data = new byte[] { 0x09, 0x5F, 0x63, 0x61, 0x73, 0x69, 0x6F, 0x5F, 0x64, 0x63, 0x05, 0x2D, 0x68, 0x74, 0x74, 0x70, 0x05, 0x6C, 0x6F, 0x63, 0x61, 0x6C, 0x00, 0x00, 0x0C, 0x00, 0x01 };

        private const int offset_check1 = 0;
        private const int offset_qdcount = 6;
        private const int offset_check2 = 12;
        private const int offset_rlength = 43;
        private const int offset_rdata = 45;

        private string ParseHostName(UdpReceiveResult result)
        {
            try
            {
                byte[] buffer = result.Buffer;
                // Packets shorter than the RDATA offset are dropped before any indexed read. The
                // count check that follows only tests for zero, so its byte order does not matter.
                if (buffer is null || buffer.Length < offset_rdata) return null;

                //先頭が mDNS(QR=1, OPCODE=0, AA=1) + Question=0である事
                if (!buffer.Skip(offset_check1).Take(check1_mask.Length).Select((b, i) => (byte)(b & check1_mask[i])).SequenceEqual(check1_data)) return null;

                //RRを含む事
                if (BitConverter.ToInt16(buffer, offset_qdcount) == 0) return null;

                //_dordario_dc.-http.local の TYPE=000C CLASS=0001 で始まる文字列を含む事
                if (!buffer.Skip(offset_check2).Take(check2_mask.Length).Select((b, i) => (byte)(b & check2_mask[i])).SequenceEqual(check2_data)) return null;

                //続いてRDATA長を取り出す
                short rdata_length = BitConverter.ToInt16(buffer.Skip(offset_rlength).Take(2).Reverse().ToArray(), 0);
                // The RDATA length is read big-endian: bytes 43 and 44 are reversed before ToInt16
                // on a little-endian host. For example, 0x00 0x0C gives 12, so RDATA spans bytes
                // 45 to 56.
                if (buffer.Length < offset_rdata + rdata_length) return null;

                //該当部分を取り出す
                byte[] rdata = buffer.Skip(offset_rdata).Take(rdata_length).ToArray();

                //先頭のレングスバイトで示された文字数の文字列を取り出し返す
                int len = rdata[0];
                // The first RDATA byte is a name length. A value of 5 needs at least 6 bytes and
                // returns characters 1 to 5 as ASCII. An empty RDATA makes rdata[0] throw, which
                // ends in null.
                if (rdata.Length < len + 1) return null;
                return Encoding.ASCII.GetString(rdata, 1, len);
            }
            catch { }
            return null;
        }
    }
}
