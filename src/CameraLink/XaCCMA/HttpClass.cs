/*
 * Client for a camera's HTTP CGI interface. Each public call builds a URL on HostName, and
 * GetAsync downloads the response body into a temporary file. Callers read that file through
 * ReadAsString or ReadAsByteArray, which also delete it. GetResponseXmlAsync parses it into
 * ResponseXml, whose result and reason become LastError. Optional Digest authentication uses the
 * realm and nonce from the last 401 challenge. The temporary file, MediaType and m_cts are single
 * fields, so one request on an instance must be fully read before the next one starts.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace DORDARIO.CyveLio.CyveLioViewer.CameraLink.XaCCMA
{
    public class HttpClass
    {
        public string HostName { get; set; } = null;

        /// <summary>
        /// Created once and reused for every request. Close disposes it, after which requests on
        /// this instance fail.
        /// </summary>
        private HttpClient m_hc = null;
        /// <summary>
        /// Replaced by each GetAsync and disposed when that call ends, so Cancel reaches only the
        /// request running at that moment.
        /// </summary>
        private CancellationTokenSource m_cts = null;

        //認証（Digest）
        private bool m_useauth = false;
        private string m_username = null;
        private string m_realm = null;
        private string m_password = null;
        private string m_nonce = null;
        /// <summary>
        /// Nonce count stays at 1; the realm and nonce come from the camera's Digest challenge, so
        /// every Digest header carries the same nc.
        /// </summary>
        private int m_nc = 1;
        /// <summary>
        /// Client nonce for both the Digest hash and the header. If it is never set, it enters both
        /// as an empty string.
        /// </summary>
        private string m_cnonce = null;
        public bool UseAuthentication { set { m_useauth = value; } }
        public string UserName { set { m_username = value; } }
        public string Password { set { m_password = value; } }
        public string CNonce { set { m_cnonce = value; } }

        /// <summary>
        /// A counter rather than a bool, so that Cancel and IsCanceled can use Interlocked. Any
        /// value above zero means canceled, and the current request and every later one stop until
        /// IsCanceled is set to false.
        /// </summary>
        private long m_canceled = 0;

        /// <summary>
        /// Set for transport errors, timeouts and other unexpected exceptions. A non-success HTTP
        /// status or a user cancel leaves it unchanged, and nothing in this class clears it.
        /// </summary>
        private bool m_fatalerror = false;

        private string m_lasterror = null;
        public string LastError { get { return m_lasterror; } }

        public bool IsCanceled
        {
            get { return Interlocked.Read(ref m_canceled) > 0; }
            // Setting false only zeroes the counter. The next GetAsync creates a fresh token
            // source anyway.
            set { if (value) Cancel(); else Interlocked.Exchange(ref m_canceled, 0); }
        }

        public bool IsFatalError { get { return m_fatalerror; } }

        private string tempfile = null;
        private string MediaType = null;

        public HttpClass()
        {
            m_hc = new HttpClient(new HttpClientHandler() { UseProxy = false }, true);
            m_hc.DefaultRequestHeaders.Add("X-CCMA-Version", "1.0");

            // The client-wide timeout is an hour, so the 10-second tokens in GetAsync are what
            // actually bound each wait.
            m_hc.Timeout = new TimeSpan(1, 0, 0); //1Hourにしているので全ての処理でキャンセル指定が必要
        }

        public HttpClass(string hostname) : this()
        {
            HostName = hostname;
        }

        public void Cancel()
        {
            // The counter is raised first, so a request that has not yet created its token source
            // still cancels itself at its start. m_cts may be null or already disposed, and the
            // resulting exception is swallowed.
            Interlocked.Increment(ref m_canceled);
            try
            {
                m_cts.Cancel();
            }
            catch { }
        }

        public void Close()
        {
            m_hc.Dispose();
        }

        public void CancelPendingRequests()
        {
            m_hc.CancelPendingRequests();
        }

        #region 一時ファイル操作
        private void settempfile()
        {
            string dir = AppSettings.Default.TemporaryDir;
            if (!Directory.Exists(dir))
            { Directory.CreateDirectory(dir); }

            // Each successful GetAsync gets a new random file name under the configured temporary
            // directory, and the directory is created on demand.
            tempfile = Path.Combine(dir, Path.GetRandomFileName());
        }

        private void deletetempfile()
        {
            try
            {
                File.Delete(tempfile);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the temporary file and always deletes it, so a response body can be read only
        /// once. Returns null if reading fails.
        /// </summary>
        private byte[] ReadAsByteArray()
        {
            try
            {
                return File.ReadAllBytes(tempfile);
            }
            catch
            {
                return null;
            }
            finally
            {
                deletetempfile();
            }
        }

        /// <summary>
        /// Same read-once rule as ReadAsByteArray. ASCII decoding turns every byte above 127 into
        /// '?'.
        /// </summary>
        private string ReadAsString()
        {
            try
            {
                return File.ReadAllText(tempfile, Encoding.ASCII);
            }
            catch
            {
                return null;
            }
            finally
            {
                deletetempfile();
            }
        }
        #endregion

        #region 下位レイヤ
        private async Task<bool> GetAsync(string s_uri)
        {
            // The using disposes m_cts at the end while the field still refers to it. This is why
            // Cancel has to tolerate a disposed source.
            using (m_cts = new CancellationTokenSource())
            {
                try
                {
                    if (Interlocked.Read(ref m_canceled) > 0) m_cts.Cancel(true); //Cancel()先行の場合の対応

                    var uri = new Uri(s_uri);

                    // With authentication on, the header is built from the previous challenge's
                    // realm and nonce. On the first call these are still null, which string.Join
                    // and string.Format turn into empty fields; the 401 that follows brings the
                    // challenge handled below.
                    m_hc.DefaultRequestHeaders.Authorization = m_useauth ? MakeAuthHeader(uri) : null;

                    //少しでもCancelに反応が返るようにtimeoutを設定
                    HttpResponseMessage hrm;
                    // One 10-second token covers both the first request and the Digest retry, so
                    // together they must get their headers within 10 seconds. The token is linked
                    // with m_cts, so Cancel stops them too.
                    using (CancellationTokenSource cts_timeout = new CancellationTokenSource(10000))
                    using (CancellationTokenSource linked_cts = CancellationTokenSource.CreateLinkedTokenSource(m_cts.Token, cts_timeout.Token))
                    {
                        // ResponseHeadersRead returns as soon as the headers arrive, so the body
                        // is streamed by the loop below rather than buffered in memory.
                        hrm = await m_hc.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, linked_cts.Token);
                        // A Digest challenge gives the realm and nonce; the request is then sent once
                        // more with them.
                        var challenge = hrm.Headers.WwwAuthenticate.FirstOrDefault(h => string.Equals(h.Scheme, "Digest", StringComparison.OrdinalIgnoreCase));
                        // Only one retry is made. A second 401 falls through as an ordinary
                        // non-success status.
                        if (m_useauth && hrm.StatusCode == System.Net.HttpStatusCode.Unauthorized && challenge != null)
                        {
                            m_realm = GetAuthHeaderValue(challenge.Parameter, "realm");
                            m_nonce = GetAuthHeaderValue(challenge.Parameter, "nonce");
                            hrm.Dispose();
                            m_hc.DefaultRequestHeaders.Authorization = MakeAuthHeader(uri);
                            hrm = await m_hc.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, linked_cts.Token);
                        }
                    }

                    // The status name, such as OK or Unauthorized, is kept as LastError even on
                    // success. GetResponseXmlAsync later overwrites it.
                    m_lasterror = hrm.StatusCode.ToString();

                    if (hrm.IsSuccessStatusCode)
                    {
                        MediaType = hrm.Content.Headers.ContentType.MediaType;
                        settempfile();
                        using (var stream_dst = new FileStream(tempfile, FileMode.Create, FileAccess.Write))
                        using (Stream stream_src = await hrm.Content.ReadAsStreamAsync())
                        {
                            //転送中に通信が切断されると非応答時間が長くタイムアウトしない事がある

                            byte[] buffer = new byte[8 * 1024]; //とりあえず8kbytes
                            // Each read gets its own 10-second token. The registration closes the
                            // source stream, so a read that ignores the token still ends, with an
                            // exception that goes to the catches below.
                            while (true)
                            {
                                using (CancellationTokenSource cts_timeout = new CancellationTokenSource(10000))
                                using (CancellationTokenSource linked_cts = CancellationTokenSource.CreateLinkedTokenSource(m_cts.Token, cts_timeout.Token))
                                using (linked_cts.Token.Register(() => stream_src.Close()))
                                {
                                    // Checks for a user cancel before every chunk, even when the
                                    // previous read completed normally.
                                    m_cts.Token.ThrowIfCancellationRequested();
                                    int readnum = await stream_src.ReadAsync(buffer, 0, buffer.Length, linked_cts.Token);
                                    if (readnum == 0)
                                    {
                                        break; //EOF
                                    }

                                    stream_dst.Write(buffer, 0, readnum);
                                }
                            }
                        }
                        // On success the temporary file is kept for the caller's ReadAsString or
                        // ReadAsByteArray.
                        return true;
                    }
                    hrm.Dispose();
                }
                catch (OperationCanceledException) when (m_cts.IsCancellationRequested)
                {
                    // Reached only when m_cts itself was canceled. A 10-second timeout also throws
                    // OperationCanceledException, but it fails the filter and lands in the last
                    // catch as a fatal error.
                    m_lasterror = "CanceledByUser";
                }
                catch (HttpRequestException x) when (x.InnerException.GetType() == typeof(System.Net.WebException))
                {
                    // Reports the WebException status name, such as ConnectFailure. If
                    // InnerException is null, the filter itself throws, which counts as false, so
                    // the last catch handles the exception.
                    m_lasterror = ((System.Net.WebException)x.InnerException).Status.ToString();
                    m_fatalerror = true;
                }
                catch (Exception e)
                {
                    m_lasterror = e.GetBaseException().GetType().ToString();
                    m_fatalerror = true;
                }
                // Every failure path, including a non-success status, removes any partly written
                // temporary file.
                deletetempfile();
                return false;
            }
        }

        #region 認証関連(Digest)
        private AuthenticationHeaderValue MakeAuthHeader(Uri uri)
        {
            // The digest URI includes the query, for example /dordario_dc.cgi?cmd=GetFileNumber.
            // It must equal the uri field written into the header below.
            string path = uri.PathAndQuery;

            //HA1 = MD5( "username:realm:password" )
            string stra = string.Join(":", new string[] { m_username, m_realm, m_password });
            string ha1 = CalcMd5(stra);

            //HA2 = MD5( "requestmethod:digesturi" )
            string strb = string.Join(":", new string[] { "GET", path });
            string ha2 = CalcMd5(strb);

            //response = MD5( "HA1:nonce:noncecount:clientnonce:qop:HA2" )
            string strc = string.Join(":", new string[] { ha1, m_nonce, m_nc.ToString("D8"), m_cnonce, "auth", ha2 });
            // nc enters the hash padded to eight digits, so 1 becomes 00000001, the same form
            // written into the header.
            string response = CalcMd5(strc);

            string strh = string.Format("username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", uri=\"{3}\", algorithm=MD5, response=\"{4}\", qop=auth, nc={5:D8}, cnonce=\"{6}\""
                , m_username, m_realm, m_nonce, path, response, m_nc, m_cnonce);

            return new AuthenticationHeaderValue("Digest", strh);
        }

        private string CalcMd5(string in_s)
        {
            //文字列をbyte型配列に変換
            //UTF-8とせずに文字コードに関わらずASCII扱いで変換する。
            using (var md5 = new MD5CryptoServiceProvider())
            {
                // ASCII encoding replaces each non-ASCII character with '?', so such user names or
                // passwords hash as if '?' had been typed.
                byte[] src = Encoding.ASCII.GetBytes(in_s);

                //ハッシュ値を計算する
                byte[] dst = md5.ComputeHash(src);

                //byte型配列を16進数の文字列に変換
                //小文字にすることを注意！！
                string out_s = BitConverter.ToString(dst).Replace("-", "").ToLower();

                //いらないリソースを解放する
                md5.Clear();

                // The result is 32 lowercase hex digits; for example, the bytes AB-CD become abcd.
                return out_s;
            }
        }

        private string GetAuthHeaderValue(string header, string name)
        {
            // The name is inserted into the pattern unescaped, and the value is taken from between
            // double quotes, so nonce="abc" gives abc. With no match, Groups[1].Value is the empty
            // string, not null.
            var regex = new Regex(string.Format("{0}=\"([^\"]*)\"", name));
            return regex.Match(" " + header).Groups[1].Value;  //先頭にスペースをつけてヒットさせる
        }
        #endregion

        #endregion

        #region テキスト応答
        public async Task<string> GetStringAsync(string uri)
        {
            bool ret = await GetAsync(uri);
            return ret ? ReadAsString() : null;
        }
        #endregion

        #region ResponseXml(共通)
        private async Task<ResponseXml> GetResponseXmlAsync(string cmd, string arg = null)
        {
            //一旦吸い出し
            string uri = string.Format("http://{0}/dordario_dc.cgi?cmd={1}", HostName, cmd);
            // arg is appended as given, so callers escape it themselves where needed.
            if (arg != null) uri += "&arg=" + arg;

            bool ret = await GetAsync(uri);

            ResponseXml resp = new ResponseXml();
            // When GetAsync fails, resp stays empty and its Result reads Null. Callers comparing
            // with OK then see a failure, while LastError keeps the value GetAsync set.
            if (ret)
            {
                resp.ParseXml(ReadAsString());
                // If parsing fails, the empty object gives Result and Reason as Null, so LastError
                // becomes Null_Null. A parsed non-OK answer gives Result_Reason.
                m_lasterror = resp.Result;
                if (m_lasterror != "OK")
                    m_lasterror += "_" + resp.Reason;
            }
            return resp;
        }
        #endregion

        #region セッション確立
        private async Task<bool> SendCommandAsync(string cmd, string arg = null)
        {
            //1.2 ConnectingCameras
            var resp = await GetResponseXmlAsync(cmd, arg);
            return resp.Result == "OK";
        }

        private async Task<string> GetValueAsync(string cmd, string arg = null)
        {
            //1.2 ConnectingCameras
            var resp = await GetResponseXmlAsync(cmd, arg);
            return resp.Result == "OK" ? resp.GetValue() : null;
        }

        /// <summary>
        /// Returns the first value of the first argument, or null when the result is not OK.
        /// </summary>
        public Task<string> DispPinReqAsync(string friendlyname) => GetValueAsync("DispPinReq", Uri.EscapeDataString(friendlyname));

        public async Task<bool> RegistReqAsync(string friendlyname, string seed, string pin, string uuid)
        {
            //1.2 ConnectingCameras  ClientHash=MD5("認証シード値:PIN番号:UUID")
            string hash_client = CalcMd5(string.Join(":", new string[] { seed, pin, uuid }));

            // Fields are joined by '+'; the friendly name is escaped, so its own '+', '&' or '#'
            // stays in it.
            string arg = string.Join("+", new string[] { hash_client, uuid, Uri.EscapeDataString(friendlyname) });  //friendlyname ※PC内でユニークな表記
            // GetResponseXmlAsync does not escape arg again, so the '+' separators reach the query
            // string as written.
            return await SendCommandAsync("RegistReq", arg);
        }

        public Task<bool> SessionOpenAsync(int udpport = 123456) => SendCommandAsync("SessionOpen"
            , udpport.ToString());  //udpは固定であまり意味なし

        /// <summary>
        /// Without wlanoff, the arg part is left out of the URL entirely.
        /// </summary>
        public Task<bool> SessionCloseAsync(bool wlanoff = false) => SendCommandAsync("SessionClose", wlanoff ? "WlanOff" : null);

        public async Task<bool> CheckConnectionAsync() => await SendCommandAsync("CheckConnection");
        #endregion

        #region カメラ情報
        public class CameraInfo
        {
            public string BodyModelName { get; set; } = null;
            public string BodyFirmwareVersion { get; set; } = null;
            public CameraInfo() { }
            /// <summary>
            /// Each public property is filled from the dictionary entry of the same name.
            /// StringDictionary keys are case-insensitive, and a missing key gives null.
            /// </summary>
            public CameraInfo(StringDictionary sd)
            {
                foreach (PropertyInfo prop in GetType().GetProperties())
                {
                    try
                    {
                        prop.SetValue(this, sd[prop.Name]);
                    }
                    catch { }
                }
            }
        }

        public async Task<CameraInfo> GetCameraInfoAsync()
        {
            //2.1 GetCameraInfo
            var resp = await GetResponseXmlAsync("GetCameraInfo");
            // null means either that the request failed or that the camera did not answer OK;
            // LastError tells which.
            if (resp.Result != "OK") return null;
            return new CameraInfo(resp.GetValueDictionary());
        }
        #endregion

        #region カメラ操作
        public enum CameraMode { Play = 0, Rec };
        public Task<bool> SetCameraModeAsync(CameraMode mode) => SendCommandAsync("SetCameraMode", mode.ToString());

        public async Task<int> GetFileNumberAsync()
        {
            //3.1.5 GetFileNumber
            var resp = await GetResponseXmlAsync("GetFileNumber");
            if (resp.Result != "OK") return -1;

            int ret;
            // A non-numeric or negative value becomes -1 with LastError set to InvalidReturnValue,
            // so -1 always means failure.
            if (int.TryParse(resp.GetValue(), out ret) && ret >= 0) return ret;

            m_lasterror = "InvalidReturnValue";
            return -1;
        }

        public async Task<string[]> GetFileListAsync(string range = "All")
        {
            //3.1.6 GetFileList
            var resp = await GetResponseXmlAsync("GetFileList", range);
            // null only when the result is not OK. An OK answer without arguments gives an empty
            // array.
            return resp.Result == "OK" ? resp.GetValues() : null;
        }

        public class FileInfo
        {
            public string path { get; set; } = null;
            public string type { get; set; } = null;
            public int size { get; set; } = 0;
            public int width { get; set; } = 0;
            public int height { get; set; } = 0;
            public int orientation { get; set; } = 0;
            public int thumb_size { get; set; } = 0;
            public int thumb_width { get; set; } = 0;
            public int thumb_height { get; set; } = 0;
            public int thumb_orientation { get; set; } = 0;
            public DateTime capture_date { get; set; } = DateTime.MinValue;
            public FileInfo() { }
            /// <summary>
            /// Values are converted to each property's type, and DateTime uses the compact form
            /// that SetDateTimeAsync sends. A missing or unconvertible entry throws, the exception
            /// is swallowed, and the property keeps its default, such as size 0 or
            /// DateTime.MinValue.
            /// </summary>
            public FileInfo(StringDictionary sd)
            {
                foreach (PropertyInfo prop in GetType().GetProperties())
                {
                    try
                    {
                        prop.SetValue(this, prop.PropertyType == typeof(DateTime) ? DateTime.ParseExact(sd[prop.Name], "yyyyMMddTHHmmss", null) : Convert.ChangeType(sd[prop.Name], prop.PropertyType));
                    }
                    catch { }
                }
            }
        }

        public async Task<FileInfo> GetFileInfoAsync(string filename)
        {
            var resp = await GetResponseXmlAsync("GetFileInfo", Uri.EscapeDataString(filename));
            if (resp.Result != "OK") return null;

            var sd = resp.GetValueDictionary();
            // The file path is the name of the first argument, not one of its values, so it is
            // added under the key path. With no arguments it is added as null.
            sd.Add("path", resp.GetArguments().FirstOrDefault());

            return new FileInfo(sd);
        }

        public enum GetFileMode { Original = 0, Thumbnail, Res2M, ResVGA };

        public async Task<byte[]> GetFileAsync(string filename, GetFileMode mode = GetFileMode.Original)
        {
            // File downloads use data= instead of cmd= and send the mode name as text, such as
            // Thumbnail.
            string uri = string.Format("http://{0}/dordario_dc.cgi?data={1}&arg={2}", HostName, Uri.EscapeDataString(filename), mode.ToString());
            bool ret = await GetAsync(uri);

            if (!ret) return null;

            try
            {
                // MediaType was set by this GetAsync call. It decides whether the body is a file
                // or an error answer.
                switch (MediaType)
                {
                    case "image/jpeg":
                    case "video/quicktime": //mov形式のビデオファイル
                        return ReadAsByteArray();
                    case "application/xml":
                        // The camera answered with XML instead of data. Its result and reason
                        // become LastError, and ReadAsString has already deleted the file.
                        var resp = new ResponseXml(ReadAsString());
                        m_lasterror = string.Join("_", new string[] { resp.Result, resp.Reason });
                        break;
                    default:
                        // An unknown type is discarded, and the temporary file is removed before
                        // null is returned.
                        m_lasterror = "InvalidMediaType";
                        deletetempfile();
                        break;
                }
            }
            catch (Exception e)
            {
                m_lasterror = e.GetBaseException().GetType().ToString();
            }
            return null;
        }

        public async Task<bool> DeleteFileAsync(string filename) => await SendCommandAsync("DeleteFile", Uri.EscapeDataString(filename));
        #endregion

        #region カメラ設定変更
        public async Task<bool> SetDateTimeAsync(DateTime dt) => await SendCommandAsync("SetDateTime", dt.ToString("yyyyMMddTHHmmss"));
        #endregion

        public class ResponseXml
        {
            #region ResponseXmlクラス構造定義
            /// <summary>
            /// Maps responses shaped as ccma/output holding a result element and an operation
            /// element. The operation's argument elements each hold value elements with a name
            /// attribute, a selected attribute and text.
            /// </summary>
            public class XmlObject
            {
                [XmlRoot("ccma")]
                public class ccma
                {
                    [XmlElement("output")]
                    public output output { get; set; } = new output();
                }
                public class output
                {
                    [XmlElement("result")]
                    public string result { get; set; } = null;
                    [XmlElement("operation")]
                    public operation operation { get; set; } = new operation();
                }
                public class operation
                {
                    [XmlAttribute("name")]
                    public string name { get; set; } = null;
                    [XmlElement("argument")]
                    public List<argument> argumentlist { get; set; } = new List<argument>();
                }
                public class argument
                {
                    [XmlAttribute("name")]
                    public string name { get; set; } = null;
                    [XmlElement("value")]
                    public List<value> valuelist { get; set; } = new List<value>();
                }
                public class value
                {
                    [XmlAttribute("name")]
                    public string name { get; set; } = null;
                    [XmlAttribute("selected")]
                    public string selected { get; set; } = null;
                    [XmlText]
                    public string text { get; set; } = null;
                }
            }
            #endregion

            private ResponseXml.XmlObject.ccma m_ccma = new ResponseXml.XmlObject.ccma();
            public ResponseXml() { }
            public ResponseXml(string xml)
            {
                ParseXml(xml);
            }

            public bool ParseXml(string xml)
            {
                using (StringReader sr = new StringReader(xml))
                {
                    try
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(ResponseXml.XmlObject.ccma));
                        m_ccma = (ResponseXml.XmlObject.ccma)serializer.Deserialize(sr);

                        // A document counts as parsed only if both the operation name and the
                        // result are present. Otherwise m_ccma is reset, so later reads see an
                        // empty answer.
                        if (m_ccma.output.operation.name != null && m_ccma.output.result != null) return true;
                    }
                    catch { }
                    m_ccma = new ResponseXml.XmlObject.ccma();
                    return false;
                }
            }

            /// <summary>
            /// Substitutes the literal text Null, so results can be compared and joined without
            /// null checks.
            /// </summary>
            private string TextOrNull(string s) { return s != null ? s : "Null"; }

            public string Operation => TextOrNull(m_ccma.output.operation.name);
            public string Result => TextOrNull(m_ccma.output.result);
            public string Reason => TextOrNull(GetValue("Reason"));

            public string[] GetArguments()
            {
                List<string> rv = new List<string>();
                foreach (var arg in m_ccma.output.operation.argumentlist)
                {
                    rv.Add(arg.name);
                }
                return rv.ToArray();
            }

            public string GetValue(string arg = null)
            {
                try
                {
                    // argument throws when the argument is missing, and valuelist[0] throws when
                    // it has no values; both cases return null.
                    return argument(arg).valuelist[0].text;
                }
                catch { }
                return null;
            }
            public string[] GetValues(string arg = null)
            {
                try
                {
                    List<string> rv = new List<string>();
                    foreach (var value in argument(arg).valuelist)
                    {
                        rv.Add(value.text);
                    }
                    return rv.ToArray();
                }
                catch { }
                return new string[] { };
            }

            public StringDictionary GetValueDictionary(string arg = null)
            {
                try
                {
                    StringDictionary rv = new StringDictionary();
                    // StringDictionary.Add throws on a duplicate name, compared
                    // case-insensitively. The catch then returns an empty dictionary rather than a
                    // partial one.
                    foreach (var value in argument(arg).valuelist)
                    {
                        rv.Add(value.name, value.text);
                    }
                    return rv;
                }
                catch { }
                return new StringDictionary();
            }

            public string GetSelectedValue(string arg = null)
            {
                try
                {
                    // Picks the first value whose selected attribute is 1. If none has it, the
                    // result is null.
                    return argument(arg).valuelist.First(v => v.selected == "1").text;
                }
                catch { }
                return null;
            }

            private ResponseXml.XmlObject.argument argument(string name)
            {
                var arglist = m_ccma.output.operation.argumentlist;
                // A null name means the first argument. An unknown name or an empty list throws,
                // and every caller above catches that.
                return name != null ? arglist.First(x => x.name == name) : arglist[0];
            }
        }
    }
}
