/*
 * Connects to a camera over HTTP to download new JPG and MOV files into the local image store and
 * database, delete old files from the camera, or set the camera clock. It finds the camera by a
 * fixed address or through mDNS/Bonjour lookup, and keeps a UDP status channel open. Each public
 * operation reads user settings, creates a fresh HttpClass, opens a session, does its work, closes
 * the session and releases the clients. Progress goes to the host through DoNotifyCB, posted on
 * the captured SynchronizationContext, and cancellation completes the shared tcs_cancel source
 * that every wait races against. In station mode, auto download turns this instance into a
 * coordinator that starts one child CameraHttpLink per discovered host name; children report back
 * through cameraCB, which combines their states and finishes once the camera list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Data;
using System.Threading;
using System.Net.NetworkInformation;
using DORDARIO.CyveLio.CyveLioViewer.ImageUtils;
using DORDARIO.CyveLio.CyveLioViewer.SimpleDBAccess;
using DORDARIO.CyveLio.CyveLioViewer.CameraLink.XaCCMA;

namespace DORDARIO.CyveLio.CyveLioViewer.CameraLink
{
    /// <summary>
    /// Every operation shares the hc, uc, dc and tcs_cancel fields, so starting a second operation
    /// on the same instance releases the first one's clients inside GetHttpClient.
    /// </summary>
    public class CameraHttpLink
    {
        #region 外部I/F

        /// <summary>
        /// カメラ機能から本体部への通知に使用するコールバック
        /// </summary>
        public SendOrPostCallback NotifyCB { set { notifycb = new SendOrPostCallback(value.Invoke); } }

        /// <summary>
        /// コールバックで使用するステータス
        /// </summary>
        public class CBInfo
        {
            /// <summary>
            /// 通知の契機を表すステータス
            /// </summary>
            public enum CBStatus
            {
                /// <summary>
                /// DoNotifyCB sends these to the host. The connection-phase values INITIAL,
                /// CONNECTING, CONNECTED and DODOWNLOADING are also the ones NotifyStatus ranks
                /// across cameras.
                /// </summary>
                INITIAL = 0,
                /// <summary>
                /// Internal result meaning "go on to the next step". The public operations turn it
                /// into DONE, NODATA or another final status before notifying.
                /// </summary>
                CONTINUE,
                CONNECTING,
                CONNECTFAILED,
                CONNECTED,
                DODOWNLOADING,
                CHECKING,
                NODATA,
                DOWNLOADING,
                DELETING,
                CLOSING,
                DONE,
                ERROR,
                CANCELED,
                /// <summary>
                /// The C_ values coordinate multi-camera mode; cameraCB consumes them rather than
                /// forwarding them to the host.
                /// </summary>
                C_DISCOVER,
                C_REQ_DISCONNECT,
                C_DISCONNECTED,
                C_REQ_CANCEL
            }
            /// <summary>
            /// status：状態を示す値
            /// </summary>
            public CBStatus status { get; set; }
            /// <summary>
            /// dl_total：ダウンロードファイル数（総数）
            /// </summary>
            public int dl_total { get; set; }
            /// <summary>
            /// dl_progress：ダウンロードファイル数（進捗）
            /// </summary>
            public int dl_progress { get; set; }
            /// <summary>
            /// c_adddata：その他付属情報（内部用）
            /// </summary>
            public object c_adddata { get; set; }
        }

        #endregion

        #region 手動ダウンロードI/F

        /// <summary>
        /// ユーザ設定情報を読み込む
        /// </summary>
        private void GetUserSettings()
        {
            // Copies the settings into fields that DoSessionOpen and DoDownload read later, so it
            // must run before a session is opened.
            var us = UserSettings.Default;
            usestationmode = us.CameraUseStationMode;
            usewifidetailsetting = us.CameraUseWifiDetailSetting;
            usebonjour = us.CameraUseBonjour;
            hostname = us.CameraHostName;
            bonjourhostname = us.CameraBonjourHostName;
            // A missing list becomes empty, so later loops over it simply run zero times.
            bonjourhostnamelist = us.CameraBonjourHostNameList ?? new List<string>();

            // The detail setting only counts in station mode.
            if (!usestationmode) usewifidetailsetting = false;
            if (!usewifidetailsetting)
            {
                // Without detail settings, Bonjour is used exactly when station mode is on, and
                // hostname is the fixed access-point address from app settings. With station mode
                // off, the connection goes straight to that address.
                usebonjour = usestationmode;
                hostname = AppSettings.Default.CameraAccessPointAddress;
            }
            // -1 turns deletion off. 0 makes DoDownload delete every JPG/MOV it examines. A
            // positive N deletes files whose latest registration is more than N days old.
            deleteafterdays = us.CameraRemovePictureAfterDownload ? us.CameraRemovePictureAfterDownloadDays : -1;
        }

        /// <summary>
        /// Httpインスタンスを獲得する
        /// </summary>
        private void GetHttpClient()
        {
            // Releasing first keeps a repeated call from leaving earlier HTTP, UDP or mDNS clients
            // running.
            ReleaseHttpClient();
            hc = new HttpClass();
        }

        /// <summary>
        /// Httpインスタンスを解放する
        /// </summary>
        private void ReleaseHttpClient()
        {
            // Releases the mDNS lookup first, then UDP, then HTTP. The HTTP client is cancelled
            // before it is closed.
            ReleaseDc();
            ReleaseUc();
            ReleaseHc();
        }

        /// <summary>
        /// Httpインスタンスを解放する
        /// </summary>
        private void ReleaseHc()
        {
            if (hc != null)
            {
                hc.Cancel();
                hc.Close();
                hc = null;
            }
        }

        /// <summary>
        /// UDPインスタンスを解放する
        /// </summary>
        private void ReleaseUc()
        {
            if (uc != null)
            {
                uc.Close();
                uc = null;
            }
        }

        /// <summary>
        /// mDNSインスタンスを解放する
        /// </summary>
        private void ReleaseDc()
        {
            if (dc != null)
            {
                dc.Cancel();
                dc = null;
            }
        }

        /// <summary>
        /// Httpセッションを開始する
        /// </summary>
        /// <param name="udp_cb">UDP受信時のコールバック</param>
        /// <param name="cameraauto">カメラ自動ダウンロードか？</param>
        /// <returns>Httpセッションの結果</returns>
        private async Task<CBInfo.CBStatus> DoSessionOpen(UdpClass.ClientCallBack udp_cb = null, bool cameraauto = false)
        {
            // Resolves the destination, opens the HTTP session, then starts UDP receiving. Returns
            // CONTINUE on success and CONNECTFAILED on any failure or cancellation.
            DoNotifyCB(CBInfo.CBStatus.CONNECTING);
            string dst_host;
            
            // With Bonjour on, an IP address is resolved from a host name; otherwise hostname is
            // used as it is.
            if (usebonjour)
            {
                // Child instances get c_hostname from AddCamera and skip discovery.
                if (!string.IsNullOrEmpty(c_hostname)) bonjourhostname = c_hostname;
                else if (!usewifidetailsetting)
                {
                    // Each round runs camera enumeration for at most 10 seconds.
                    while (true)    // CancelGetImageFromCameraAutoが発行されるまで継続する
                    {
                        Task t_cec;
                        Task t_ret;
                        long done = 0;
                        var cec = new CameraEnumerationClass();
                        cec.CBAction = (hn, ip) =>
                        {
                            // Interlocked makes sure only the first discovered name is stored,
                            // even if callbacks arrive at the same time.
                            if (Interlocked.Increment(ref done) != 1) return;
                            bonjourhostname = hn;
                            cec.Stop();
                        };
                        using (var cts = new CancellationTokenSource())
                        {
                            t_cec = cec.Start();
                            // Waits for whichever comes first: the enumeration ends, cancellation,
                            // or the 10-second timer.
                            t_ret = await Task.WhenAny(t_cec, tcs_cancel.Task, Task.Delay(10000, cts.Token));
                            // Cancels the timer, stops enumeration, then awaits it, so the
                            // enumeration has fully ended before the result is checked.
                            try { cts.Cancel(); } catch { }
                            cec.Stop();
                            await t_cec;
                        }
                        if (tcs_cancel.Task.Equals(t_ret)) return CBInfo.CBStatus.CONNECTFAILED;
                        // If enumeration finished first, the loop ends and the current
                        // bonjourhostname is used.
                        if (t_cec.Equals(t_ret)) break;
                        // On a timeout, a manual call gives up, while auto download starts another
                        // 10-second round until cancelled.
                        if (!cameraauto) return CBInfo.CBStatus.CONNECTFAILED;
                    }
                }
                IPAddress ipaddress;
                // A manual call in station mode with detail settings asks for every configured
                // name at once and takes the first answer. All other cases query a single name.
                if (!cameraauto && usestationmode && usewifidetailsetting)
                    ipaddress = await QueryIPAddressMultiAsync(bonjourhostnamelist, tcs_cancel?.Task);
                else
                {
                    // Compared in lowercase, so "cam1" becomes "cam1.local" and "CAM1.LOCAL" is
                    // left as it is.
                    if (!bonjourhostname.ToLower().EndsWith(".local")) bonjourhostname += ".local";
                    dc = new mDnsClass();
                    ipaddress = await dc.QueryIPAddressAsync(bonjourhostname, tcs_cancel?.Task);
                    // dc is held only while the query runs, so a cancel during the lookup can stop
                    // it.
                    ReleaseDc();
                }
                if (ipaddress == null) return CBInfo.CBStatus.CONNECTFAILED;
                dst_host = ipaddress.ToString();
            }
            else dst_host = hostname;
            // The UDP client is created before the session opens because its LocalPort is passed
            // to SessionOpenAsync.
            hc.HostName = dst_host;
            ReleaseUc();
            uc = new UdpClass(dst_host, udp_cb);
            // The session open has 3 seconds. A timeout gives Result false and is handled like a
            // refusal.
            var t = await WaitHttpTask(hc.SessionOpenAsync(uc.LocalPort), 3000);
            if (t == null || !t.Result)
            {
                ReleaseUc();
                return CBInfo.CBStatus.CONNECTFAILED;
            }
            // UDP receiving starts only after the camera has accepted the session.
            uc.BeginReceive();

            // isconnected decides whether DoSessionClose sends anything and keeps the auto loop
            // serving.
            isconnected = true;
            return CBInfo.CBStatus.CONTINUE;
        }

        /// <summary>
        /// Httpセッションを終了する
        /// </summary>
        /// <returns>Httpセッションの結果</returns>
        private async Task<CBInfo.CBStatus> DoSessionClose()
        {
            // Always returns CONTINUE, so callers keep the earlier step's status as the result.
            DoNotifyCB(CBInfo.CBStatus.CLOSING);
            if (isconnected)
            {
                // Pending requests are cancelled and IsCanceled is reset before the close request,
                // which gets 3 seconds. isconnected is cleared whether or not the camera answers.
                hc.CancelPendingRequests();
                hc.IsCanceled = false;
                await WaitHttpTask(hc.SessionCloseAsync(false), 3000);
                isconnected = false;
            }
            return CBInfo.CBStatus.CONTINUE;
        }

        /// <summary>
        /// 画像ファイルのダウンロード処理
        /// </summary>
        /// <returns>ダウンロード処理の結果</returns>
        private async Task<CBInfo.CBStatus> DoDownload(bool auto_transfer = false)
        {
            // Works in three phases: classify every file on the camera, download the ones not yet
            // stored, then delete the files chosen for removal.
            DoNotifyCB(CBInfo.CBStatus.CHECKING);
            // A null list means the request failed, so the whole pass ends with ERROR.
            var filelist = await hc.GetFileListAsync("All");
            if (filelist == null) return CBInfo.CBStatus.ERROR;
            var files_del = new List<string>();
            var files_dl = new List<string>();
            var dt_now = DateTime.Now;
            foreach (var file in filelist)
            {
                HttpClass.FileInfo fileinfo = null;
                // Only .jpg and .mov files are considered, in any letter case, so
                // "DCIM/IMG_0001.JPG" qualifies. Other files are skipped without an info request.
                switch (Path.GetExtension(file).ToLower())
                {
                    case ".jpg":
                    case ".mov":
                        fileinfo = await hc.GetFileInfoAsync(file);
                        break;
                    default:
                        continue;
                }
                if (fileinfo == null)
                {
                    if (hc.IsCanceled) return CBInfo.CBStatus.CANCELED;
                    // Only the LastError text before the first underscore is compared. For example
                    // "OperationFailed_Busy" skips just this file, while any other error ends the
                    // pass.
                    if (hc.LastError.Split('_')[0] == "OperationFailed") continue;
                    return CBInfo.CBStatus.ERROR;
                }
                // Returns the registration dates of matching database rows that are not deleted.
                // An empty list means the file is not stored yet and must be downloaded.
                var dts = CheckDownloadNecessity(fileinfo);
                if (dts == null) return CBInfo.CBStatus.ERROR;
                if (dts.Count == 0) files_dl.Add(file);
                // With deleteafterdays 0, every examined file is queued, including those about to
                // be downloaded. With N = 7, a stored file whose latest registration is 8 calendar
                // days old is queued, and one exactly 7 days old is kept.
                if (deleteafterdays == 0 || (deleteafterdays > 0 && dts.Count > 0 && dts.Max().Date < dt_now.AddDays(-deleteafterdays).Date)) files_del.Add(file);
            }
            for (var i = 0; i < files_dl.Count; i++)
            {
                // The host gets DODOWNLOADING and then DOWNLOADING with the total and a 1-based
                // index before each file. Three files give (3,1), (3,2), (3,3).
                DoNotifyCB(CBInfo.CBStatus.DODOWNLOADING);
                var file = files_dl[i];
                DoNotifyCB(CBInfo.CBStatus.DOWNLOADING, files_dl.Count, i + 1);
                var data = await hc.GetFileAsync(file, HttpClass.GetFileMode.Original);
                if (data == null)
                {
                    if (hc.IsCanceled) return CBInfo.CBStatus.CANCELED;
                    return CBInfo.CBStatus.ERROR;
                }
                var sha256 = RegistUtils.CalculateSHA256(data);
                // A second duplicate check on the downloaded bytes and their hash. If it returns
                // dates, the file is not saved again and only the age rule for deletion applies.
                var dts = RegistUtils.CheckDuplication(data, sha256);
                if (dts.Count > 0)
                {
                    // The same age rule as in the classification pass. With 0, the file was
                    // already queued there.
                    if (deleteafterdays > 0 && dts.Max().Date < dt_now.AddDays(-deleteafterdays).Date) files_del.Add(file);
                }
                else
                {
                    var exifinfo = ExifUtils.GetExifInfo(data, Path.GetExtension(file));
                    // The stored name is the last '/' segment of the camera path. A null physical
                    // name or a failed database insert ends the pass with ERROR.
                    var physicalname = RegistUtils.SaveImage(data, exifinfo, file.Split('/').Last());
                    if (physicalname == null) return CBInfo.CBStatus.ERROR;
                    // The last argument is true for manual downloads and false for auto transfer.
                    if (!RegistUtils.RegisterDB(exifinfo, data, file, physicalname, sha256, !auto_transfer)) return CBInfo.CBStatus.ERROR;
                    // Counts only newly registered images, which decides between DONE and NODATA.
                    num_dl++;
                }
            }
            if (files_del.Count > 0)
            {
                // A delete failing with OperationFailed is skipped. Any other failure stops
                // deleting in manual mode with the result still CONTINUE, while auto mode returns
                // ERROR.
                DoNotifyCB(CBInfo.CBStatus.DELETING);
                foreach (var file in files_del)
                {
                    var ret = await hc.DeleteFileAsync(file);
                    if (ret) continue;
                    if (hc.LastError.Split('_')[0] == "OperationFailed") continue;
                    if (!auto_transfer) break;
                    return CBInfo.CBStatus.ERROR;
                }
            }
            return CBInfo.CBStatus.CONTINUE;
        }

        /// <summary>
        /// 手動でのダウンロード処理 （本体側アプリからの要求による処理）
        /// </summary>
        /// <returns>ダウンロードした画像数</returns>
        public async Task<int> GetImagesFromCamera()
        {
            CBInfo.CBStatus status = CBInfo.CBStatus.INITIAL;
            num_dl = 0;
            // A fresh source per call keeps a cancel from an earlier run from affecting this one.
            tcs_cancel = new TaskCompletionSource<tcsresult>(); // WaitTcpTask用

            GetHttpClient();
            GetUserSettings();
            status = await DoSessionOpen();
            if (status == CBInfo.CBStatus.CONTINUE) status = await DoDownload();
            // The session is closed even after a failed open or download.
            await DoSessionClose();
            // A successful run is DONE when at least one new image was registered, and NODATA
            // otherwise. A failure is reported as CANCELED only if the user cancelled.
            if (status == CBInfo.CBStatus.CONTINUE)
                status = num_dl > 0 ? CBInfo.CBStatus.DONE : CBInfo.CBStatus.NODATA;
            else if (tcs_cancel.Task.IsCompleted)
                status = CBInfo.CBStatus.CANCELED;
            // Clients are released only after the close request has finished.
            ReleaseHttpClient();

            // The final status is posted once; the return value counts only newly registered
            // images.
            DoNotifyCB(status);
            return num_dl;
        }

        /// <summary>
        /// 動作中のタスクを中断する
        /// </summary>
        public void CancelGetImageFromCamera()
        {
            // Completing tcs_cancel ends the discovery and lookup waits. Releasing dc and uc stops
            // the lookup and UDP, and hc.Cancel aborts HTTP so DoDownload returns CANCELED through
            // IsCanceled.
            tcs_cancel?.TrySetResult(tcsresult.cancel); // WaitTcpTask用
            ReleaseDc();
            ReleaseUc();
            if (hc != null) hc.Cancel();
        }

        #endregion

        #region 自動ダウンロードI/F（マルチカメラ用）

        /// <summary>
        /// ダウンロード対象有無確認
        /// </summary>
        /// <param name="fileinfo">ダウンロード対象ファイル情報</param>
        /// <returns>1件もヒットしなかった場合はList[0]、1件以上ヒットした場合は、Listの項目は登録日</returns>
        private List<DateTime> CheckDownloadNecessity(HttpClass.FileInfo fileinfo)
        {
            // A file counts as already stored when capture date, camera path and size all match a
            // row that is not deleted.
            var dbreader = new SimpleDBReader();
            dbreader.tablename = "tbl_pictures_information";
            dbreader.fields.Add("col_retrieve_date");
            dbreader.where.format = "col_capture_date = @col_capture_date AND col_file_original_name = @col_file_original_name AND col_file_size = @col_file_size AND col_delete_flag = 0";
            dbreader.where.args.Add("@col_capture_date", fileinfo.capture_date);
            dbreader.where.args.Add("@col_file_original_name", fileinfo.path);
            dbreader.where.args.Add("@col_file_size", fileinfo.size);
            var table = dbreader.DoRead();
            // null means the read failed and is different from an empty result; DoDownload turns
            // it into ERROR.
            if (table == null) return null;
            return table.Rows.Cast<DataRow>().Select(o => (DateTime)o[0]).ToList();
        }

        /// <summary>
        /// 本体側アプリに通知する
        /// </summary>
        /// <param name="status">状態を示す値</param>
        /// <param name="dl_total">ダウンロードファイル数（総数）</param>
        /// <param name="dl_progress">ダウンロードファイル数（進捗）</param>
        private void DoNotifyCB(CBInfo.CBStatus status, int dl_total = 0, int dl_progress = 0)
        {
            // Notifications are posted asynchronously, not sent synchronously.
            if (notifycb == null) return;
            // c_adddata carries the sender, so a coordinator can tell which child a notification
            // came from.
            context.Post(notifycb, new CBInfo() { status = status, dl_total = dl_total, dl_progress = dl_progress, c_adddata = this });
        }

        /// <summary>
        /// カメラの電源ONなどのタイミングを捕らえて自動ダウンロードを開始させる。
        /// </summary>
        /// <returns>処理結果（キャンセルでのみ完了する想定）</returns>
        public async Task<CBInfo.CBStatus> GetImagesFromCameraAuto()
        {
            // A top-level instance in station mode becomes the multi-camera coordinator. Children
            // have c_multimodecamera set and go straight to the single-camera loop.
            if (!c_multimodecamera)
            {
                GetUserSettings();
                if (usestationmode)   // ステーションモード
                {
                    c_multimode = true;
                    return await GetImagesFromCameraAutoMulti();    // マルチカメラ対応モード
                }
            }
            DoNotifyCB(CBInfo.CBStatus.INITIAL);
            // tcs signals that the camera's files may have changed; tcs_cancel ends the whole
            // loop.
            tcs = new TaskCompletionSource<tcsresult>();    // UdpClass用
            tcs_cancel = new TaskCompletionSource<tcsresult>(); // WaitTcpTask用
            // A per-camera instance disconnected before this point is cancelled at once.
            if (c_canceled) tcs_cancel.TrySetResult(tcsresult.cancel);

            // The settings are read again here because a child skips the earlier read.
            GetHttpClient();
            GetUserSettings();
            // The outer loop connects, serves until the connection is lost, and reconnects until
            // cancelled.
            while (!tcs_cancel.Task.IsCompleted)
            {
                while (!tcs_cancel.Task.IsCompleted)
                {
                    // On failure, a child using enumeration asks the coordinator to disconnect it
                    // and waits for that cancel. All others retry every 5 seconds.
                    if (await DoSessionOpen(UdpStatusCB, true) == CBInfo.CBStatus.CONTINUE) break;
                    if (c_multimodecamera && c_useenumeration)  // マルチカメラ対応モードの場合
                    {
                        DoNotifyCB(CBInfo.CBStatus.C_REQ_DISCONNECT);   // マルチカメラ管理側にカメラ切断要求を通知
                        await tcs_cancel.Task;  // 切断要求に応答するためカメラ単位タスクを停止
                    }
                    else
                    {
                        using (var cts = new CancellationTokenSource())
                        {
                            try { await Task.WhenAny(tcs_cancel.Task, WaitTimer(5000, cts.Token)); } catch { }
                            try { cts.Cancel(); } catch { }
                        }
                    }
                }

                // Clearing lastfilename makes the next UDP status count as new. Completing tcs
                // runs one download pass right after connecting.
                lastfilename = null;
                issuspension = false;
                tcs.TrySetResult(tcsresult.lastfilename);
                while (!tcs_cancel.Task.IsCompleted && isconnected)
                {
                    DoNotifyCB(CBInfo.CBStatus.CONNECTED);
                    var t_result = tcsresult.init;
                    using (var cts = new CancellationTokenSource())
                    {
                        // Waits up to 1 second for a cancel, a UDP new-file signal or the timer.
                        // init remains only if the wait throws, and then nothing happens this
                        // round.
                        try { t_result = (await Task.WhenAny(tcs_cancel.Task, tcs.Task, WaitTimer(1000, cts.Token))).Result; } catch { }
                        try { cts.Cancel(); } catch { }
                    }
                    switch (t_result)
                    {
                        case tcsresult.cancel:
                            break;
                        case tcsresult.lastfilename:
                            lock (tcslockobject)
                            {
                                // Replaced under the lock UdpStatusCB uses, so a file created
                                // during the download completes the new source and triggers
                                // another pass.
                                tcs = new TaskCompletionSource<tcsresult>();
                            }
                            // While suspended, signals are ignored until a successful connection
                            // check wakes the loop.
                            if (issuspension) break;
                            num_dl = 0;
                            var status = await DoDownload(true);
                            if (num_dl > 0) DoNotifyCB(CBInfo.CBStatus.DONE);
                            // A pass that does not end with CONTINUE suspends downloading until
                            // the next good check.
                            if (status != CBInfo.CBStatus.CONTINUE) issuspension = true;
                            break;
                        case tcsresult.timer:
                            // The connection is checked once per idle second. A timeout returns
                            // LastError null, which is not "NotExecuted", so it closes the session
                            // and leads to a reconnect.
                            var t = await DoCheckConnection();
                            if (t != null && t.Result)
                            {
                                if (issuspension)
                                {
                                    tcs.TrySetResult(tcsresult.lastfilename);   // スリープ状態から起きたので確認ルーチンを通すためにセット
                                    issuspension = false;
                                }
                            }
                            else if (t == null || t.LastError != "NotExecuted")
                            {
                                // Closing clears isconnected, which ends the inner loop so the
                                // outer loop reconnects.
                                await DoSessionClose();
                                if (c_multimodecamera && c_useenumeration)  // マルチカメラ対応モードの場合
                                {
                                    DoNotifyCB(CBInfo.CBStatus.C_REQ_DISCONNECT);   // マルチカメラ管理側にカメラ切断要求を通知
                                    await tcs_cancel.Task;  // 切断要求に応答するためカメラ単位タスクを停止
                                }
                            }
                            break;
                    }
                }
            }
            // Reached only after cancellation, so CANCELED is the only result.
            await DoSessionClose();
            ReleaseHttpClient();

            DoNotifyCB(CBInfo.CBStatus.CANCELED);
            return CBInfo.CBStatus.CANCELED;
        }

        /// <summary>
        /// 動作中のタスクを中断する
        /// </summary>
        public void CancelGetImageFromCameraAuto()
        {
            // A coordinator cancels by posting C_REQ_CANCEL to cameraCB. Single and child
            // instances abort HTTP and complete tcs_cancel directly.
            if (c_multimode)  // マルチカメラ対応モードの場合
            {
                CancelGetImageFromCameraAutoMulti();
            }
            else
            {
                if (hc != null) hc.Cancel();
                tcs_cancel?.TrySetResult(tcsresult.cancel);
            }
        }

        /// <summary>
        /// カメラ側からのHttp応答が停止した状態かを判断する
        /// </summary>
        /// <returns>切断されている場合：false、接続されている場合：true</returns>
        private async Task<WaitHttpTaskResultClass> DoCheckConnection()
        {
            // Gives the check 3 seconds through WaitHttpTask.
            return await WaitHttpTask(hc.CheckConnectionAsync(), 3000);
        }

        /// <summary>
        /// 指定時間経過するかキャンセルされたときに終了するタスクを返す
        /// </summary>
        /// <param name="wait">待機時間（ミリ秒）</param>
        /// <param name="ct">キャンセルトークン</param>
        /// <returns>経過した場合は、tcsresult.timer</returns>
        async Task<tcsresult> WaitTimer(int wait, CancellationToken ct)
        {
            // A non-positive wait becomes -1, which waits until cancelled. The cancellation
            // exception is swallowed, so timer is returned in both cases.
            try { await Task.Delay(wait > 0 ? wait : -1, ct); } catch { }
            return tcsresult.timer;
        }

        /// <summary>
        /// UDPのステータスを解釈してカメラカードにおけるファイル作成を検知する
        /// </summary>
        /// <param name="framedata">受信したUDPデータ</param>
        /// <param name="udpclass">受信元のUdpClass</param>
        void UdpStatusCB(UdpClass.FrameData framedata, UdpClass udpclass)
        {
            // Only frames with CommandID 1 carry status. A LastFileName different from the stored
            // one signals a new file on the card.
            if (framedata.header.CommandID != 1) return;
            var status = (UdpClass.StatusData)framedata.Payload;
            if (status.LastFileName == lastfilename) return;
            lastfilename = status.LastFileName;
            lock (tcslockobject)
            {
                tcs.TrySetResult(tcsresult.lastfilename);
            }
        }

        /// <summary>
        /// HTTPのタスクをタイムアウト指定して送受信できるようにする
        /// </summary>
        /// <param name="task">送受信を行うタスク</param>
        /// <param name="timeout">タイムアウト（ミリ秒）</param>
        /// <returns>送受信状態を含めた結果情報</returns>
        private async Task<WaitHttpTaskResultClass> WaitHttpTask(Task<bool> task, int timeout)
        {
            // Races the HTTP task against a timeout.
            var t_wait = Task.Delay(timeout);
            Task t_result = null;
            try { t_result = await Task.WhenAny(task, t_wait); } catch { }
            if (t_result.Equals(task))
            {
                var ret = new WaitHttpTaskResultClass();
                ret.Result = task.Result;
                // Only the part of LastError before the first underscore is kept, so
                // "OperationFailed_Busy" becomes "OperationFailed".
                var lasterror = (hc.LastError ?? "").Split('_');
                if (lasterror.Length > 0) ret.LastError = lasterror[0];
                return ret;
            }
            // On timeout the client is cancelled, the call blocks until the task ends, and the
            // client's cancel state is reset. The result is Result false with LastError null.
            hc.Cancel();
            task.Wait();
            hc.IsCanceled = false;
            hc.CancelPendingRequests();
            return new WaitHttpTaskResultClass();
        }

        #endregion

        #region タイムコード設定用I/F

        /// <summary>
        /// カメラ内蔵時刻を現在時刻に設定する
        /// </summary>
        /// <returns>タイムコード設定処理の結果</returns>
        public async Task<bool> SetCurrentTimeOnCamera()
        {
            // Same sequence as the manual download. The return is true only when DoTimeSync
            // reports DONE.
            CBInfo.CBStatus status = CBInfo.CBStatus.INITIAL;
            tcs_cancel = new TaskCompletionSource<tcsresult>(); // WaitTcpTask用

            GetHttpClient();
            GetUserSettings();
            status = await DoSessionOpen();
            if (status == CBInfo.CBStatus.CONTINUE) status = await DoTimeSync();
            await DoSessionClose();
            bool ret = status == CBInfo.CBStatus.DONE;
            if (!ret && tcs_cancel.Task.IsCompleted) status = CBInfo.CBStatus.CANCELED;
            ReleaseHttpClient();

            DoNotifyCB(status);
            return ret;
        }

        /// <summary>
        /// 動作中のタスクを中断する
        /// </summary>
        public void CancelSetCurrentTimeOnCamera()
        {
            // Cancels in the same way as CancelGetImageFromCamera.
            tcs_cancel?.TrySetResult(tcsresult.cancel); // WaitTcpTask用
            ReleaseDc();
            ReleaseUc();
            if (hc != null) hc.Cancel();
        }

        /// <summary>
        /// カメラ側の時刻設定更新処理
        /// </summary>
        /// <returns>時刻設定更新処理の結果</returns>
        private async Task<CBInfo.CBStatus> DoTimeSync()
        {
            // Reuses DOWNLOADING as the progress status for the clock setting.
            DoNotifyCB(CBInfo.CBStatus.DOWNLOADING);
            var dt = DateTime.Now;
            // Polls every 10 ms until the second changes, so the time is sent within about 10 ms
            // after a whole-second boundary. Starting at x.4 s sends at about (x+1).0 s.
            var s0 = dt.Second;
            while (true)
            {
                dt = DateTime.Now;
                if (dt.Second != s0) return await hc.SetDateTimeAsync(dt) ? CBInfo.CBStatus.DONE : CBInfo.CBStatus.ERROR;
                // Cancellation is checked between polls.
                if (hc.IsCanceled) return CBInfo.CBStatus.CANCELED;
                await Task.Delay(10);
            }
        }

        #endregion

        #region マルチカメラ対応I/F

        /// <summary>
        /// 本体側アプリから呼ばれるコールバックからマルチカメラ対応側に通知する
        /// </summary>
        /// <param name="status">状態を示す値</param>
        /// <param name="adddata">その他付属情報（内部用）</param>
        private void DoCameraCB(CBInfo.CBStatus status, object adddata = null)
        {
            // Routes coordination messages through the captured context instead of handling them
            // on the background tasks.
            context.Post(cameraCB, new CBInfo() { status = status, c_adddata = adddata });
        }

        /// <summary>
        /// 本体側アプリから呼ばれるコールバック
        /// </summary>
        /// <param name="o">送信データ</param>
        private void cameraCB(object o)
        {
            // The coordinator's dispatcher. Children's NotifyCB points here too, so their
            // notifications arrive with c_adddata set to the child.
            var d = o as CBInfo;
            switch (d.status)
            {
                case CBInfo.CBStatus.C_DISCOVER:
                    AddCamera(d.c_adddata as string);
                    break;
                case CBInfo.CBStatus.C_REQ_DISCONNECT:
                    DisconnectCamera(d.c_adddata as CameraHttpLink);
                    break;
                case CBInfo.CBStatus.C_DISCONNECTED:
                    RemoveCamera(d.c_adddata as CameraHttpLink);
                    NotifyStatus();
                    break;
                case CBInfo.CBStatus.C_REQ_CANCEL:
                    CancelAllCameras();
                    break;
                case CBInfo.CBStatus.INITIAL:
                case CBInfo.CBStatus.CONNECTING:
                case CBInfo.CBStatus.CONNECTED:
                case CBInfo.CBStatus.DODOWNLOADING:
                    (d.c_adddata as CameraHttpLink).c_cbstatus = d.status;
                    NotifyStatus();
                    break;
                default:
                    // Any other status goes to the host with its download counts.
                    DoNotifyCB(d.status, d.dl_total, d.dl_progress);
                    break;
            }
        }

        /// <summary>
        /// 本体側アプリにステータス通知する
        /// </summary>
        void NotifyStatus()
        {
            // Reports the most advanced state across all cameras. One CONNECTED and one
            // DODOWNLOADING give DODOWNLOADING; an empty list gives INITIAL.
            var sa = new[]{CBInfo.CBStatus.INITIAL, CBInfo.CBStatus.CONNECTING, CBInfo.CBStatus.CONNECTED, CBInfo.CBStatus.DODOWNLOADING};
            var max = c_cameras.Count > 0 ? c_cameras.Max(c => Array.IndexOf(sa, c.c_cbstatus)) : 0;
            DoNotifyCB(sa[max]);
        }

        /// <summary>
        /// カメラ単位のデータを追加する
        /// </summary>
        /// <param name="hostname">カメラの串に使うホスト名</param>
        private void AddCamera(string hostname)
        {
            // Ignored after a cancel or when a child for that name already exists.
            if (c_canceled) return;
            if (c_hostnames.Contains(hostname)) return;
            c_hostnames.Add(hostname);
            // The child shares the coordinator's context, and its NotifyCB routes its
            // notifications to this coordinator.
            var c = new CameraHttpLink(context);
            c.c_multimodecamera = true; // カメラ単位処理用フラグ
            c.c_useenumeration = c_useenumeration;
            c.NotifyCB = cameraCB;
            c.c_hostname = hostname;
            // The child loop runs on the thread pool. An exception becomes ERROR, and finally
            // always posts C_DISCONNECTED so the coordinator removes it.
            c.c_task = Task.Run(async () =>
            {
                try
                {
                    return await c.GetImagesFromCameraAuto();
                }
                catch (Exception)
                {
                    return CBInfo.CBStatus.ERROR;
                }
                finally
                {
                    c.DoNotifyCB(CBInfo.CBStatus.C_DISCONNECTED);
                }
            });
            c_cameras.Add(c);
        }

        /// <summary>
        /// カメラ単位の接続を切断する
        /// </summary>
        /// <param name="c">CameraHttpLinkオブジェクト</param>
        private void DisconnectCamera(CameraHttpLink c)
        {
            // Runs only once per child. The flag is set before cancelling so a child that has not
            // yet created tcs_cancel cancels at once when it does.
            if (c.c_canceled) return;
            c.c_canceled = true;
            c.CancelGetImageFromCameraAuto();
        }

        /// <summary>
        /// カメラ単位のデータを削除する
        /// </summary>
        /// <param name="c">CameraHttpLinkオブジェクト</param>
        private void RemoveCamera(CameraHttpLink c)
        {
            // Blocks until the child's task has fully finished before removing it.
            if (c.c_task != null) c.c_task.Wait();
            c_cameras.Remove(c);
            // Removing the name lets a later discovery of the same camera create a new child.
            c_hostnames.Remove(c.c_hostname);
            // The coordinator is itself in the list, so the set is done only after its discovery
            // task has also posted C_DISCONNECTED.
            if (c_cameras.Count == 0)
            {
                DoneImageFromCameraAutoMulti();
            }
        }

        /// <summary>
        /// カメラ接続全体を中断する
        /// </summary>
        private void CancelAllCameras()
        {
            // Ending discovery ends the coordinator's own task. Children are disconnected one by
            // one, and the coordinator's entry leaves through its task's finally block.
            if (c_canceled) return;
            c_canceled = true;
            c_cec?.Stop();
            c_tcs_nocec?.TrySetResult(true);
            foreach (var i in c_cameras.Where(o => o != this))
                DisconnectCamera(i);
        }

        /// <summary>
        /// 自動ダウンロード （マルチカメラ対応）
        /// </summary>
        /// <returns>処理結果（キャンセルでのみ完了する想定）</returns>
        private async Task<CBInfo.CBStatus> GetImagesFromCameraAutoMulti()
        {
            // The list starts with this instance so the whole set stays open while discovery runs.
            DoNotifyCB(CBInfo.CBStatus.INITIAL);
            c_cameras = new List<CameraHttpLink>() { this };
            c_hostnames = new List<string>();
            // Discovery uses enumeration when detail settings are off; otherwise it uses the
            // configured name list.
            c_useenumeration = !usewifidetailsetting;
            if (c_useenumeration)
            {
                c_cec = new CameraEnumerationClass();
                // Each discovered name is posted as C_DISCOVER, and AddCamera drops repeats.
                c_cec.CBAction = (hn, ip) =>
                {
                    DoCameraCB(CBInfo.CBStatus.C_DISCOVER, hn);
                };
            }
            else
            {
                c_tcs_nocec = new TaskCompletionSource<bool>();
            }
            c_task = Task.Run(async () =>
            {
                try
                {
                    // The coordinator's own entry starts as CONNECTING, so the combined state
                    // shows connecting while it searches.
                    DoCameraCB(CBInfo.CBStatus.CONNECTING, this);
                    if (c_useenumeration)
                    {
                        await c_cec.Start();
                    }
                    else
                    {
                        // Each configured name is posted once, then the task waits until
                        // CancelAllCameras completes c_tcs_nocec.
                        foreach (var hn in bonjourhostnamelist)
                        {
                            DoCameraCB(CBInfo.CBStatus.C_DISCOVER, hn);
                        }
                        await c_tcs_nocec.Task;
                    }
                }
                catch (Exception)
                {
                    // A discovery failure cancels every camera.
                    DoCameraCB(CBInfo.CBStatus.C_REQ_CANCEL);
                }
                finally
                {
                    DoCameraCB(CBInfo.CBStatus.C_DISCONNECTED, this);
                }
            });
            c_tcs = new TaskCompletionSource<bool>();   // マルチカメラ側完了用
            // Completes when RemoveCamera empties the list, so this always returns CANCELED.
            await c_tcs.Task;

            return CBInfo.CBStatus.CANCELED;
        }

        /// <summary>
        /// カメラ接続全体をキャンセルされて終わったことを通知する
        /// </summary>
        private void DoneImageFromCameraAutoMulti()
        {
            c_tcs?.TrySetResult(true);  // マルチカメラ用完了通知
        }

        /// <summary>
        /// マルチカメラ対応モード離脱する
        /// </summary>
        private void CancelGetImageFromCameraAutoMulti()
        {
            DoCameraCB(CBInfo.CBStatus.C_REQ_CANCEL);
        }

        /// <summary>
        /// bonjour名を逆引きして確立した最初のIPアドレスを返す
        /// </summary>
        /// <param name="hostnames">bonjour名（.localが省略された状態）</param>
        /// <param name="taskforcancel">キャンセル要求用のTask</param>
        /// <returns>IPアドレス（該当なしはnull）</returns>
        private async Task<IPAddress> QueryIPAddressMultiAsync(List<string> hostnames, Task taskforcancel = null)
        {
            // Queries every name at once with ".local" appended. An empty list returns null.
            var dcs = new List<mDnsClass>();
            var tasks = new List<Task<IPAddress>>();
            IPAddress ret = null;
            foreach (var hostname in hostnames)
            {
                var dc = new mDnsClass();
                dcs.Add(dc);
                tasks.Add(dc.QueryIPAddressAsync(hostname + ".local", taskforcancel));
            }
            while (tasks.Count > 0)
            {
                // Results are taken in completion order, not list order.
                var t = await Task.WhenAny(tasks);
                tasks.Remove(t);
                var ip = t.Result;
                // The first non-null address wins, and all lookups are then cancelled. The loop
                // still waits for every task to finish.
                if (ip != null && ret == null)
                {
                    ret = ip;
                    foreach (var dc in dcs)
                        dc.Cancel();
                }
            }
            return ret;
        }

        #endregion

        #region インスタンス変数

        /// <summary>
        /// Httpインスタンス
        /// </summary>
        HttpClass hc = null;

        /// <summary>
        /// UDPインスタンス
        /// </summary>
        UdpClass uc = null;

        /// <summary>
        /// mDNSインスタンス
        /// </summary>
        mDnsClass dc = null;

        /// <summary>
        /// STA接続の有無を記憶
        /// </summary>
        bool usestationmode = false;

        /// <summary>
        /// IPアドレス手動設定の有無を記憶
        /// </summary>
        bool usewifidetailsetting = false;

        /// <summary>
        /// bonjour使用の有無を記憶
        /// </summary>
        bool usebonjour = false;

        /// <summary>
        /// 接続先のIPアドレスを記憶
        /// </summary>
        string hostname = null;

        /// <summary>
        /// 接続先のbonjourホスト名を記憶
        /// </summary>
        string bonjourhostname = null;

        /// <summary>
        /// 接続先のbonjourホスト名のリストを記憶
        /// </summary>
        List<string> bonjourhostnamelist = null;

        /// <summary>
        /// Http接続の有無を記憶
        /// </summary>
        bool isconnected = false;

        /// <summary>
        /// 古くなった画像ファイルを削除する日数（-1で無効）
        /// </summary>
        int deleteafterdays = -1;

        /// <summary>
        /// 本体側を呼び出すためのSynchronizationContext
        /// </summary>
        SynchronizationContext context = SynchronizationContext.Current;

        /// <summary>
        /// 本体側アプリに通知するコールバック関数
        /// </summary>
        SendOrPostCallback notifycb = null;

        /// <summary>
        /// ダウンロードした画像数の記憶
        /// </summary>
        int num_dl = 0;

        /// <summary>
        /// 自動ダウンロード処理用のTaskCompletionSource
        /// </summary>
        TaskCompletionSource<tcsresult> tcs = null;

        /// <summary>
        /// 待機時間等経過前に途中中断用のTaskCompletionSource
        /// </summary>
        TaskCompletionSource<tcsresult> tcs_cancel = null;

        /// <summary>
        /// 最終ファイルの記憶
        /// </summary>
        string lastfilename = null;

        /// <summary>
        /// カメラの接続断を考慮して再接続試行中かを記憶
        /// </summary>
        bool issuspension = false;

        /// <summary>
        /// カメラ自動ダウンロードのマルチカメラ対応に機能全体の完了通知用
        /// </summary>
        TaskCompletionSource<bool> c_tcs = null;

        /// <summary>
        /// マルチカメラ対応用カメラ単位データ
        /// </summary>
        List<CameraHttpLink> c_cameras = null;

        /// <summary>
        /// マルチカメラ対応用のベースタスク
        /// </summary>
        Task c_task = null;

        /// <summary>
        /// マルチカメラ対応用のカメラ単位データに整理されたbonjour名
        /// </summary>
        string c_hostname = null;

        /// <summary>
        /// bonjour名を重複なく列挙するための退避場所
        /// </summary>
        List<string> c_hostnames = null;

        /// <summary>
        /// bonjour名をST側アプリで整理するか（無線設定は反映されない模様）
        /// </summary>
        bool c_useenumeration = false;

        /// <summary>
        /// bonjour名をST側アプリで整理する場合のインスタンス
        /// </summary>
        CameraEnumerationClass c_cec = null;

        /// <summary>
        /// マルチカメラ対応時のbonjour名をST側アプリで整理しない場合（無線設定使用時）の完了通知用
        /// </summary>
        TaskCompletionSource<bool> c_tcs_nocec = null;
        
        /// <summary>
        /// マルチカメラ対応時のキャンセル
        /// </summary>
        bool c_canceled = false;

        /// <summary>
        /// マルチカメラ対応か
        /// </summary>
        bool c_multimode = false;

        /// <summary>
        /// カメラ単位のマルチカメラ対応モードか
        /// </summary>
        bool c_multimodecamera = false;
        /// <summary>
        /// カメラ単位処理用ステータス
        /// </summary>
        CBInfo.CBStatus c_cbstatus = CBInfo.CBStatus.INITIAL;

        /// <summary>
        /// 待機時間等経過した場合のキャンセル切り替え処理で結果に使う値を示す列挙型
        /// </summary>
        enum tcsresult
        {
            /// <summary>
            /// init is the default when a wait throws; lastfilename comes from tcs, timer from
            /// WaitTimer, and cancel from tcs_cancel.
            /// </summary>
            init = 0,
            lastfilename,
            timer,
            cancel
        }

        /// <summary>
        /// The default values, Result false and LastError null, are what WaitHttpTask returns on
        /// timeout.
        /// </summary>
        class WaitHttpTaskResultClass
        {
            public bool Result { get; set; } = false;
            public string LastError { get; set; } = null;
        }

        /// <summary>
        /// 自動ダウンロード処理用TaskCompletionSourceの差し替え排他用
        /// </summary>
        private static object tcslockobject = new object();

        #endregion

        #region コンストラクタ
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public CameraHttpLink() { }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="context">本体部を呼び出すためのSynchronizationContext</param>
        public CameraHttpLink(SynchronizationContext context)
        {
            // Children get the coordinator's context here. The parameterless constructor keeps
            // SynchronizationContext.Current as it was at construction.
            this.context = context;
        }
        #endregion
    }
}
