/*
 * Keeps a WebSocket open to a configured endpoint and handles each message that is not a hello. It
 * parses the JSON list of files, downloads each file and uploads it to a file service, then swaps
 * each download reference for the returned package ID and posts the rewritten JSON back over HTTP.
 * The constructor loads its URLs from MesContext and retries the first connection every 30 seconds
 * until it succeeds, then starts a background heartbeat thread. Any message containing "hello"
 * sets a flag that the heartbeat thread consumes every 15 seconds. Five checks in a row without
 * one, or any socket error, trigger Reconnect, which is serialized by a static lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using WebSocketSharp;
using net.Yw.cmlog.log;
using System.IO;
using System.Net.Http;
using com.rallarex.working;
using com.rallarex.working.tool;
using System.Web;

namespace com.rallarex.working
{
    public class AppMesEventService : IMesEventService
    {
        private static Log LOG = LogFactory.getLog<AppMesEventService>(typeof(AppMesEventService));
        /// <summary>
        /// Static, so reconnects are serialized across every instance of the service, not just this
        /// one.
        /// </summary>
        private static readonly object Lock = new object();
        private WebSocket ws = null;
        /// <summary>
        /// Set by the message handler when a hello arrives and by Reconnect; read and reset to
        /// false by the heartbeat thread on each pass.
        /// </summary>
        private bool helloReceived = false;
        private bool IsConnect = false;
        private string CoreServerURI;
        private string YumPkg;
        private string AppDownLoadURI;
        private string AppServerUrl;
        private string AppSendMsg;
        private string AppPostFile;
        private string SavePath;
        /// <summary>
        /// Counts consecutive 15-second heartbeat checks with no hello; it is reset to 0 by any
        /// hello or reconnect, and reaching 5 triggers Reconnect.
        /// </summary>
        private int missedHeartBeats = 0;

        public AppMesEventService()
        {
            CoreServerURI = MesContext.Get_ConfigValue("CoreServerURI");
            YumPkg = MesContext.Get_ConfigValue("YumPkg");
            AppDownLoadURI = MesContext.Get_ConfigValue("AppDownLoad");
            AppServerUrl = MesContext.Get_ConfigValue("AppServerUrl");
            AppSendMsg = MesContext.Get_ConfigValue("AppSendMsg");
            AppPostFile = MesContext.Get_ConfigValue("AppPostFile");
            // The root directory and AppSavePath are concatenated directly, so any path separator
            // between them must come from one of the two values.
            SavePath = AppEngine.GetRootDir() + MesContext.Get_ConfigValue("AppSavePath");
            if (ws == null)
            {
                ws = new WebSocket(MesContext.Get_ConfigValue("AppWebSocket"));
                ws.OnMessage += OnWebSocketMessageEvent;
                ws.OnError += OnWebSocketErrorEvent;
                ws.OnOpen += (sender, es) =>
                {
                };
                // Loops until both Connect and the initial send succeed, waiting 30 seconds after
                // each failure before the next attempt.
                while (!IsConnect)
                {
                    LOG.debug("AppWebSocket 正在连接");
                    try
                    {
                        ws.Connect();
                        ws.Send("9392");
                        IsConnect = true;
                        LOG.debug("AppWebSocket 连接成功");
                    }
                    catch (Exception E)
                    {
                        IsConnect = false;
                        Thread.Sleep(30000);
                        LOG.debug(E.ToString());
                    }
                }
                // The heartbeat starts only after the first connection, so its early checks count
                // as missed unless a hello has already arrived.
                StartWebSocketHeartBeatThread();//开启心跳线程
            }

        }


        /// <summary>
        ///  接受到webSocket的信息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnWebSocketMessageEvent(object sender, MessageEventArgs e)
        {
            // Any message whose text contains "hello" counts as a heartbeat and is not parsed
            // further, even if it also carries data.
            if (!e.Data.Contains("hello"))
            {
                LOG.debug("AppWebSocket 接收到 e.data={0}", e.Data);
                // Removing every backslash unescapes JSON that arrives as a quoted string:
                // "{\"a\":1}" becomes "{"a":1}" here, and the quote stripping below turns that
                // into {"a":1}.
                string json = e.Data.Replace("\\", "");  //放出JSON
                // Strips one outer pair of quotes, and only when the text both starts and ends
                // with a quote character.
                if (json.IndexOf("\"") == 0 && json.LastIndexOf("\"") == json.Length - 1)
                {
                    json = json.Substring(1, json.Length - 2);
                }
                LOG.debug("json={0}", json);
                // The message kind is chosen by substring tests on the raw text: Apptypes plus
                // pkgIDs means image data, otherwise submittype means event data; anything else is
                // logged and dropped.
                if (e.Data.Contains("Apptypes")&&e.Data.Contains("pkgIDs")) //接受到的是影像资料
                {
                    AppImageDownLoad imageMsg = YwJson.JsonParse<AppImageDownLoad>(json);
                    // An empty Apptypes array ends handling without posting anything back.
                    if (imageMsg.Apptypes.Length <= 0)
                    {
                        return;
                    }
                    LOG.debug("检测到有文件下载");
                    foreach (Apptype type in imageMsg.Apptypes) //遍历获取文件压缩包地址 去 App服务器 下载文件 保存文件地址
                    {
                        // Each pkgIDs value is replaced in place before the whole object is
                        // re-serialized. The new value is the uploaded package ID plus extension,
                        // or an empty string when DownLoadAndSend returns empty.
                        type.pkgIDs = DownLoadAndSend(type.pkgIDs);
                    }
                    json = YwJson.ToJson(imageMsg);
                    LOG.debug("生成json={0}", json);
                    // The rewritten JSON is posted as a single form field named json to
                    // AppPostFile joined with AppSendMsg.
                    YwHttpWorker.Post(AppPostFile + AppSendMsg, new string[] { "json", json });//发送自己生成的 json
                }
                else if (e.Data.Contains("submittype")) //接受到的事件资料
                {
                    AppEventDownLoad EventMsg = YwJson.JsonParse<AppEventDownLoad>(json);
                    LOG.debug("检测到有文件下载");
                    foreach (Submittype submittype in EventMsg.submittype)
                    {
                        // Each entry has its own try/catch, so one failing URL does not stop the
                        // others or the final post. The failed entry keeps the pkgIDs value it
                        // arrived with.
                        try
                        {
                            // The URL is percent-decoded as GB2312, and this decoded value is also
                            // what gets serialized back.
                            submittype.file_url = HttpUtility.UrlDecode(submittype.file_url,Encoding.GetEncoding("GB2312"));//GB2312解码
                            LOG.debug("submittype.file_url={0}", submittype.file_url);
                            
                            // Blank URLs skip the download and leave pkgIDs unchanged.
                            if (submittype.file_url.Trim() != "")
                            {
                                submittype.pkgIDs = DownLoadAndSend(submittype.file_url);
                            }

                        }
                        catch (Exception E)
                        {
                            LOG.debug("submittype.file_url={0},发生错误,{1}", submittype.file_url, E.ToString());
                        }
                    }
                    json = YwJson.ToJson(EventMsg);
                    LOG.debug("生成json={0}", json);
                    YwHttpWorker.Post(AppPostFile + AppSendMsg, new string[] { "json", json });

                }
            }
            else
            {
                helloReceived = true;
            }
        }

        /// <summary>
        ///  文件下载保存 上传 返回pkgids
        /// </summary>
        /// <param name="pkgID"></param>
        /// <returns></returns>
        public string DownLoadAndSend(string pkgID)
        {
            // Returns the uploaded package ID with the local file's extension, e.g. ID "abc" and
            // file "x.pdf" give "abc.pdf". Returns an empty string when the path is empty or the
            // upload returns no IDs.
            string AppFilePath = "";
            // Input containing "http" is treated as a full URL; anything else is treated as a
            // package ID appended to AppServerUrl and AppDownLoadURI.
            if (pkgID.Contains("http"))
            {
                AppFilePath = YwHttpWorker.DownloadFile(pkgID, SavePath);
                if (File.Exists(AppFilePath))
                {
                    //为httpresponse解析Content-Type获取文件类型
                    string FileExtension = "." + PostFileType(pkgID);  
                    File.Move(AppFilePath, AppFilePath + FileExtension);
                    LOG.debug("AppFilePath + FileExtension={0}", AppFilePath + FileExtension);
                    // The renamed path is adopted only if a file exists there after the move;
                    // otherwise the original path is kept.
                    if (File.Exists(AppFilePath + FileExtension))
                    {
                        AppFilePath = AppFilePath + FileExtension;
                    }
                    LOG.debug("AppFilePath={0}", AppFilePath);
                }   
            }
            else
            {
                AppFilePath = YwHttpWorker.DownloadFile(AppServerUrl + AppDownLoadURI + pkgID, SavePath);
            }
            LOG.debug("已下载文件地址 AppFilePath={0}", AppFilePath);
            // A missing file is only logged; the upload below is still attempted whenever the path
            // is non-empty.
            if (!File.Exists(AppFilePath))
            {
                LOG.debug("下载文件不存在,可能下载失败");
            }
            if (AppFilePath != "")
            {
                //文件上传
                PkgVo vo = YwHttpWorker.PostFile(AppPostFile + YumPkg, AppFilePath);
                // Only the first returned ID is used.
                if (vo.pkgIDs.Length == 0)
                {
                    LOG.debug("文件上传失败");
                    return "";
                }
                // The local copy is deleted only after a successful upload, so a failed upload
                // leaves the file in SavePath.
                if (File.Exists(AppFilePath))
                {
                    File.Delete(AppFilePath);
                }
                return vo.pkgIDs[0] + Path.GetExtension(AppFilePath);
            }
            else
            {
                return "";
            }
        }

        //通过httpclient模拟发送获取response content-type 为型获取文件类型
        //return jpg，pdf，png
        public string PostFileType(string url)
        {
            // Sends a form POST carrying the szUserAgent value to the same URL. It reads
            // Content-Type from the response's ToString() text rather than from the headers
            // collection.
            HttpClient client = null;

            try
            {
                client = new HttpClient();
                var formData = new List<KeyValuePair<string, string>>();
                formData.Add(new KeyValuePair<string, string>("szUserAgent", MesEngine.Get_szUserAgent()));
                // .Result blocks the calling thread, here the WebSocket message handler, until the
                // response arrives.
                var response = client.PostAsync(new Uri(url), new FormUrlEncodedContent(formData)).Result;
                string result = response.ToString();
                if (result.Contains("Content-Type"))
                {
                    // For example, "Content-Type: application/pdf; charset=..." is cut at the
                    // first ';' or line break to "Content-Type: application/pdf". Everything after
                    // the first '/' then gives "pdf".
                    result = result.Substring(result.IndexOf("Content-Type"));
                    result = result.Split(';', '\r', '\n')[0];
                    result = result.Substring(result.IndexOf("/") + 1);
                    // A subtype containing characters not allowed in file names returns empty
                    // rather than being used as an extension.
                    if (result.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    {
                        LOG.debug("文件类型无效,{0}", result);
                        return "";
                    }
                    return result;
                }

            }
            catch (Exception e)
            {
                LOG.debug("获取文件类型出错,{0}", e.Message);
            }finally{
                if (client != null)
                {
                    client.Dispose();
                }
            }
            // Reached on any exception or when no Content-Type appears; on every path, finally
            // disposes the client.
            return "";
        }

        /// <summary>
        ///   webSocket错误信息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnWebSocketErrorEvent(Object sender, WebSocketSharp.ErrorEventArgs e)
        {
            LOG.debug("AppWebSocket 发生错误 {0}", e.Message);
            // Each socket error triggers a full Reconnect on the calling thread, which waits 30
            // seconds if that reconnect fails.
            Reconnect();
        }

        /// <summary>
        ///   开启心跳线程
        /// </summary>
        public void StartWebSocketHeartBeatThread()
        {
                // The loop never exits; being a background thread, it does not keep the process
                // alive.
                new Thread(() =>
                    {
                        LOG.debug("AppWebSocket心跳线程已启动...");
                        while (true)
                        {
                            // Reading and clearing the flag on each pass means one hello credits
                            // only the current 15-second window.
                            if (helloReceived)
                            {
                                missedHeartBeats = 0;
                                helloReceived = false;
                            }
                            else
                            {
                                missedHeartBeats++;
                            }
                            if (missedHeartBeats >= 5)
                            {
                                LOG.debug("AppWebSocket没有接受到hello ,5次 ");
                                // Reconnect resets missedHeartBeats, so the count restarts from
                                // zero after each attempt, successful or not.
                                Reconnect();
                            }
                            Thread.Sleep(15000);
                        }

                    })
                {
                    Name = "HeartBeat WebSocket APP",
                    IsBackground = true
                }.Start();
        }

        /// <summary>
        ///  webSocket重连机制
        /// </summary>
        public void Reconnect()
        {
            // The lock stops the heartbeat thread and the error handler from closing and reopening
            // the socket at the same time. A failure sleeps 30 seconds while still holding it, so
            // other callers wait too.
            lock (Lock)
            {
                LOG.debug("AppWebSocket 重连");
                missedHeartBeats = 0;
                try
                {
                    if (ws != null)
                    {
                        ws.Close();
                        ws.Connect();
                        ws.Send("9392");
                        IsConnect = true;
                        // Setting helloReceived to true gives the heartbeat a fresh window, so the
                        // reconnect period is not counted as missed.
                        helloReceived = true;
                    }
                }
                catch (Exception)
                {
                    // A failed reconnect is not retried here; the next error event or five more
                    // missed heartbeats start another attempt.
                    IsConnect = false;
                    Thread.Sleep(30000);
                }
            }
        }

        /// <summary>
        /// 重写消息事件
        /// </summary>
        /// <param name="eventName"></param>
        /// <param name="eventKey"></param>
        /// <param name="eventObj"></param>
        /// <returns></returns>
        public int onMesEvent(string eventName, string eventKey, string eventObj)
        {
            // Returns 0 without acting; this service reacts only to WebSocket traffic, not to MES
            // events passed to this method.
            return 0;
        }
    }
}
