using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace DORDARIO.CyveLio.CyveLioViewer.CameraLink.XaCCMA
{
    /// <summary>
    /// mDNSのAレコード問い合わせでbonjour名(xxx.local)のIPアドレスを得る
    /// </summary>
    public class mDnsClass
    {
        private readonly TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

        /// <summary>
        /// 問い合わせを中断する
        /// </summary>
        public void Cancel()
        {
            tcs.TrySetResult(true);
        }

        /// <summary>
        /// 名前を問い合わせ、最初の応答のIPアドレスを返す
        /// </summary>
        /// <param name="name">bonjour名（例：dordario-001.local）</param>
        /// <param name="cancel">完了すると中断するTask</param>
        /// <returns>IPアドレス（中断、または3秒以内に応答がなければnull）</returns>
        public async Task<IPAddress> QueryIPAddressAsync(string name, Task cancel = null)
        {
            using (var uc = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                // Header: ID 0, flags 0, one question. Question: the name, TYPE A, CLASS IN.
                var query = new List<byte>() { 0x00, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                foreach (var label in name.TrimEnd('.').Split('.'))
                {
                    query.Add((byte)label.Length);
                    query.AddRange(Encoding.ASCII.GetBytes(label));
                }
                query.AddRange(new byte[] { 0x00, 0x00, 0x01, 0x00, 0x01 });
                await uc.SendAsync(query.ToArray(), query.Count, new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353));

                var timeout = Task.Delay(3000);
                while (true)
                {
                    var receive = uc.ReceiveAsync();
                    if (await Task.WhenAny(receive, tcs.Task, timeout, cancel ?? tcs.Task) != receive) return null;
                    var ip = ParseAnswer(receive.Result.Buffer, name);
                    if (ip != null) return ip;
                }
            }
        }

        /// <summary>
        /// 応答からnameのAレコードを取り出す（該当なし・不正な応答はnull）
        /// </summary>
        private static IPAddress ParseAnswer(byte[] buf, string name)
        {
            try
            {
                if ((buf[2] & 0x80) == 0) return null;  // 応答ではない
                int qdcount = buf[4] << 8 | buf[5];
                int ancount = buf[6] << 8 | buf[7];
                int pos = 12;
                for (var i = 0; i < qdcount; i++) pos = ReadName(buf, pos, out _) + 4;
                for (var i = 0; i < ancount; i++)
                {
                    pos = ReadName(buf, pos, out var rname);
                    int type = buf[pos] << 8 | buf[pos + 1];
                    int rdlength = buf[pos + 8] << 8 | buf[pos + 9];
                    pos += 10;
                    if (type == 1 && rdlength == 4 && string.Equals(rname, name.TrimEnd('.'), StringComparison.OrdinalIgnoreCase))
                        return new IPAddress(buf.Skip(pos).Take(4).ToArray());
                    pos += rdlength;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// posの名前（圧縮ポインタ対応）を読み、名前の次の位置を返す
        /// </summary>
        private static int ReadName(byte[] buf, int pos, out string name)
        {
            var labels = new List<string>();
            int next = -1;
            for (var jumps = 0; buf[pos] != 0; )
            {
                if ((buf[pos] & 0xC0) == 0xC0)
                {
                    if (next < 0) next = pos + 2;
                    if (++jumps > 16) throw new FormatException();
                    pos = (buf[pos] & 0x3F) << 8 | buf[pos + 1];
                    continue;
                }
                labels.Add(Encoding.ASCII.GetString(buf, pos + 1, buf[pos]));
                pos += buf[pos] + 1;
            }
            name = string.Join(".", labels);
            return next < 0 ? pos + 1 : next;
        }
    }
}
