using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DORDARIO.CyveLio.CyveLioViewer.CameraLink.XaCCMA
{
    /// <summary>
    /// カメラからのUDPフレームをローカルポートで受信する。
    /// フレーム：CommandID（2バイト、ビッグエンディアン）、ペイロード長（2バイト、ビッグエンディアン）、ペイロード
    /// </summary>
    public class UdpClass
    {
        public delegate void ClientCallBack(FrameData framedata, UdpClass udpclass);

        public class FrameHeader
        {
            public ushort CommandID { get; set; }
            public ushort Length { get; set; }
        }

        public class FrameData
        {
            public FrameHeader header { get; set; }
            /// <summary>
            /// CommandID 1 は StatusData、その他は byte[]
            /// </summary>
            public object Payload { get; set; }
        }

        /// <summary>
        /// ステータスフレーム（CommandID 1）のペイロード：カメラの最終ファイル名（ASCII）
        /// </summary>
        public class StatusData
        {
            public string LastFileName { get; set; }
        }

        private readonly UdpClient m_uc;
        private readonly IPAddress m_host;
        private readonly ClientCallBack m_cb;

        public int LocalPort => ((IPEndPoint)m_uc.Client.LocalEndPoint).Port;

        public UdpClass(string host, ClientCallBack cb)
        {
            IPAddress.TryParse(host, out m_host);
            m_cb = cb;
            m_uc = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        }

        /// <summary>
        /// Closeまでカメラからのフレームをコールバックに渡す
        /// </summary>
        public async void BeginReceive()
        {
            try
            {
                while (true)
                {
                    var r = await m_uc.ReceiveAsync().ConfigureAwait(false);
                    // Frames from other senders and short frames are dropped.
                    if (m_host != null && !m_host.Equals(r.RemoteEndPoint.Address)) continue;
                    var b = r.Buffer;
                    if (b.Length < 4) continue;
                    var header = new FrameHeader() { CommandID = (ushort)(b[0] << 8 | b[1]), Length = (ushort)(b[2] << 8 | b[3]) };
                    if (b.Length < 4 + header.Length) continue;
                    var payload = new byte[header.Length];
                    Array.Copy(b, 4, payload, 0, payload.Length);
                    var fd = new FrameData() { header = header, Payload = payload };
                    if (header.CommandID == 1) fd.Payload = new StatusData() { LastFileName = Encoding.ASCII.GetString(payload) };
                    m_cb?.Invoke(fd, this);
                }
            }
            catch { }
        }

        public void Close()
        {
            m_uc.Close();
        }
    }
}
