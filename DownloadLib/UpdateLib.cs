/*
 * Wraps HTTP calls and file downloads behind synchronous entry points that take JSON argument
 * strings and return integer codes or JSON strings. HttpLib builds a request from a numeric call
 * type, sends it with HttpClient and packs the status code and body into a JSON string.
 * DownloadDatabases checks whether fixed hosts can be reached, downloads zip archives and unpacks
 * .lsp and data files into per-name folders before writing a done marker, or downloads files into
 * the user's Personal folder while posting progress to a callback URL. Async work is blocked on
 * with .Result, so errors arrive as AggregateException and are written to debug files in the temp
 * folder. Negative return codes mark failures.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DownloadLib
{
    public class HttpLib
    {
        // Communication debug file
        private const string httpcalldebug = "idahttpcalldebug.txt";

        /// <summary>
        /// Blocks on the async call. When it throws, the AggregateException is written to the debug
        /// file and an empty string is returned, so callers must treat an empty result as failure.
        /// </summary>
        public static string HttpDoCall(string request, int callType, string postData)
        {
            using TextWriterTraceListener debugFile = new TextWriterTraceListener(
                System.IO.Path.GetTempPath() + httpcalldebug, "Debug");
            string jsonObject = "";

            try
            {
                jsonObject = HttpDoCallAsync(request, callType, postData, debugFile).Result;
            }
            catch (AggregateException ae)
            {
                debugFile.WriteLine(ae.ToString());
            }
            return jsonObject;
        }
        /// <summary>
        /// Performs a HTTP C(R)UD operation. 
        /// 
        /// Should do all possible CRUD operations.
        /// </summary>
        /// <param name="request">The request URL</param>
        /// <param name="callType">The type of operation (1 is Get, 2 Post, 3 Delete, 4 Put, 5 multipart Post)</param>
        /// <param name="postData">The message body</param>
        /// <param name="debugFile">The debug output</param>
        /// <returns>A Json object with the HTTP-response code, and the response body on success</returns>
        public static async Task<string> HttpDoCallAsync(string request, int callType, string postData, TextWriterTraceListener debugFile)
        {
            // A new HttpClient is created and disposed for each call.
            using (var client = new HttpClient())
            {
                HttpResponseMessage response = await HttpCall(client, request, callType, postData, debugFile);

                string res;
                // The body is read for every status but kept only for 200. Other statuses,
                // including other 2xx codes such as 201 or 204, produce only the code, e.g.
                // {"httpCode": 404}.
                var responseString = await response.Content.ReadAsStringAsync();

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // JsonConvert.ToString quotes and escapes the body, so a body of a"b becomes
                    // "a\"b" and the result stays valid JSON.
                    res = "{\"httpCode\": " + ((int)response.StatusCode).ToString() +
                        ", \"message\":" + JsonConvert.ToString(responseString) + "}";
                }
                else
                {
                    res = "{\"httpCode\": " + ((int)response.StatusCode).ToString() + "}";
                }
                return res;
            }
        }

        /// <summary>
        /// Performs a HTTP C(R)UD operation. 
        /// 
        /// Should do all possible CRUD operations.
        /// </summary>
        /// <param name="request">The request URL</param>
        /// <param name="callType">The type of operation (1 is Get)</param>
        /// <param name="postData">The message body (used in Create and Put)</param>
        /// <returns>The HTTPResponse object</returns>
        private static async Task<HttpResponseMessage> HttpCall(HttpClient client, string request,
                                        int callType, string postData, TextWriterTraceListener debugFile) 
        {
            // A callType outside 1 to 5 leaves this default request, which carries no URI. The
            // multipart content is created up front but attached only for type 5.
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage();
            var multipartFormDataContent = new MultipartFormDataContent();
            if (callType == 1)
            {
                httpRequestMessage = new HttpRequestMessage(System.Net.Http.HttpMethod.Get, request);
            }
            else if (callType == 2)
            {
                httpRequestMessage = new HttpRequestMessage(System.Net.Http.HttpMethod.Post, request);
                // StringContent defaults to text/plain, so the content type is replaced with
                // application/json.
                httpRequestMessage.Content = new StringContent(postData);
                httpRequestMessage.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
            }
            else if (callType == 3)
            {
                httpRequestMessage = new HttpRequestMessage(System.Net.Http.HttpMethod.Delete, request);
            }
            else if (callType == 4)
            {
                httpRequestMessage = new HttpRequestMessage(System.Net.Http.HttpMethod.Put, request);
                httpRequestMessage.Content = new StringContent(postData);
                httpRequestMessage.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
            }
            else if (callType == 5)
            {
                try
                {
                    // For type 5, postData is JSON holding the form fields and the path of the
                    // file to upload, and the file is sent as a stream. Any failure here, such as
                    // a missing file or a null field, is logged and rethrown, reaching HttpDoCall
                    // as an AggregateException.
                    LCAParams lcaParams = JsonConvert.DeserializeObject<LCAParams>(postData);

                    multipartFormDataContent.Add(new StringContent(lcaParams.fileToken), "fileToken");
                    FileStream impFile = File.OpenRead(lcaParams.importFile);
                    multipartFormDataContent.Add(new StreamContent(impFile), "importFile", Path.GetFileName(lcaParams.importFile));
                    multipartFormDataContent.Add(new StringContent(lcaParams.securityToken), "securityToken");
                    multipartFormDataContent.Add(new StringContent(lcaParams.importMapperId), "importMapperId");
                    multipartFormDataContent.Add(new StringContent(lcaParams.applicationId), "applicationId");
                    multipartFormDataContent.Add(new StringContent(lcaParams.originatingSystem), "originatingSystem");
                }
                catch (Exception e)
                {
                    debugFile.WriteLine(e.ToString());
                    throw;
                }

                httpRequestMessage = new HttpRequestMessage(System.Net.Http.HttpMethod.Post, request);
                httpRequestMessage.Content = multipartFormDataContent;
            }

            // No Accept header is sent, so the server picks the response format.
            httpRequestMessage.Headers.Accept.Clear();
            return await client.SendAsync(httpRequestMessage);
        }

        /// <summary>
        /// Field names are the JSON keys expected in postData for multipart posts.
        /// </summary>
        private class LCAParams
        {
            public string fileToken;
            public string securityToken;
            public string importFile;
            public string importMapperId;
            public string applicationId;
            public string originatingSystem;
        }
    }
    public class DownloadDatabases
    {
        // Debug file
        private const string debugFilePath = "idadownloaddebug.txt";

        /// <summary>
        /// Using the WebClient to throw a WebException on connections older than the timeout
        /// </summary>
        public class WebClientWithTimeout : WebClient
        {
            /// <summary>
            /// Every request from this client gets a 5-second timeout, after which it fails with a
            /// WebException, so the ping methods give up quickly.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri address)
            {
                var wr = base.GetWebRequest(address);
                wr.Timeout = 5000; // milliseconds
                return wr;
            }
        }

        /// <summary>
        /// Serialized as the JSON body posted to the progress callback, with the field names as
        /// keys.
        /// </summary>
        private class Progress
        {
            public string session_id;
            public string url;
            public double progress;
        }
        /// <summary>
        /// A WebClient that reports download progress to callbackUrl and exposes done and error, so
        /// a synchronous caller can poll for the end of DownloadFileAsync. downloadUrl and
        /// sessionId must be set before each download because they are copied into every report.
        /// </summary>
        public class WebClientWithProgress : WebClient
        {
            string callbackUrl;

            Progress myProgress;
            Stopwatch timeSinceEvent;

            public string downloadUrl;
            public bool done;
            public Exception error;
            public string sessionId;
            public WebClientWithProgress(string _callbackUrl)
            {
                // SecurityProtocol is a static setting, so this changes the TLS versions for every
                // later connection in the process, not only for this client.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                callbackUrl = _callbackUrl;

                myProgress = new Progress();
                // The stopwatch starts at construction, so a progress report can be sent on the
                // first progress event that comes more than two seconds later.
                timeSinceEvent = System.Diagnostics.Stopwatch.StartNew();
            }

            protected override void OnDownloadFileCompleted(System.ComponentModel.AsyncCompletedEventArgs e)
            {
                myProgress.url = downloadUrl;
                myProgress.progress = 100;
                myProgress.session_id = sessionId;
                string postData = JsonConvert.SerializeObject(myProgress);

                // A separate WebClient posts the report, because the downloading client is busy.
                // UploadString with an empty address posts to BaseAddress.
                WebClient web = new WebClient();
                web.BaseAddress = callbackUrl;
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                // Only a finished download reports 100; a report that fails does not stop it.
                try
                {
                    if (e.Error == null && !e.Cancelled) web.UploadString("", postData);
                }
                catch (WebException) { }
                // error is stored before done is set, so when the polling loop sees done, the
                // error for that download is already in place.
                base.OnDownloadFileCompleted(e);
                error = e.Error;
                done = true;
            }
            protected override void OnDownloadProgressChanged(DownloadProgressChangedEventArgs e)
            {
                // The stopwatch is paused while the check runs and resumed when no report is sent,
                // so it measures time since the last report. ElapsedTicks divided by Frequency is
                // whole seconds, so more than 2 means at least 3 seconds have passed.
                timeSinceEvent.Stop();

                // With no content length the total is -1, so no percentage is reported.
                if (timeSinceEvent.ElapsedTicks / Stopwatch.Frequency > 2 && e.TotalBytesToReceive > 0)
                {
                    // A fresh stopwatch restarts the interval from this report.
                    timeSinceEvent = System.Diagnostics.Stopwatch.StartNew();

                    myProgress.url = downloadUrl;
                    // Multiplying by 100.0 keeps the division in double, e.g. 3,000,000 of
                    // 12,000,000 bytes gives 25.0.
                    myProgress.progress = (e.BytesReceived * 100.0) / e.TotalBytesToReceive;
                    myProgress.session_id = sessionId;
                    string postData = JsonConvert.SerializeObject(myProgress);
                    WebClient web = new WebClient();
                    web.BaseAddress = callbackUrl;
                    web.Headers[HttpRequestHeader.ContentType] = "application/json";
                    try { web.UploadString("", postData); }
                    catch (WebException) { }
                }
                else
                {
                    timeSinceEvent.Start();
                }
                base.OnDownloadProgressChanged(e);
            }
        }

        /// <summary>
        /// One download entry: name picks the destination subfolder or file name, and url is the
        /// source.
        /// </summary>
        private class urlNames
        {
            public string name;
            public string url;
        }

        /// <summary>
        /// Deserialized from the JSON args of IDADownloadDatabase, with keys matching the field
        /// names.
        /// </summary>
        private class Inargs
        {
            public List<urlNames> urlnames;
            public string dbFolder;
            public string dataFileFolder;
        }

        /// <summary>
        /// Deserialized from the JSON args of IDADownloadFiles.
        /// </summary>
        private class FileInargs
        {
            public string licenses;
            public string message;
            public List<urlNames> urlnames;
        }

        /// <summary>
        /// Returns 0 if the product index opens over HTTPS. Otherwise it tries the same path over
        /// HTTP on a second host and returns -1 when the network is down or both attempts fail.
        /// Each attempt is bounded by the 5-second timeout.
        /// </summary>
        public static int IDAPing()
        {
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                try
                {
                    using (WebClientWithTimeout client = new WebClientWithTimeout())
                    {
                        IWebProxy proxy = WebRequest.DefaultWebProxy;
                        // Gives the shared default proxy the current user's credentials, so a
                        // proxy that needs Windows authentication accepts the request. This
                        // changes the process-wide default proxy.
                        proxy.Credentials = CredentialCache.DefaultCredentials;
                        client.Proxy = proxy;

                        // Opening the stream is enough to show the host can be reached, and the
                        // stream is disposed without being read.
                        using (client.OpenRead("https://ping.vendor.example/mpdis/index/ssf-products.db"))
                            return 0;
                        
                    }
                }
                catch
                {
                    try
                    {
                        using (WebClientWithTimeout client = new WebClientWithTimeout())
                        {
                            IWebProxy proxy = WebRequest.DefaultWebProxy;
                            proxy.Credentials = CredentialCache.DefaultCredentials;
                            client.Proxy = proxy;

                            using (client.OpenRead("http://mpdis.vendor.example/mpdis/index/ssf-products.db"))
                                return 0;

                        }
                    }
                    catch
                    {
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// Same check against a single HTTP page with no fallback: 0 when reachable, -1 otherwise.
        /// </summary>
        public static int IDAPingEquaonline()
        {
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                try
                {
                    using (WebClientWithTimeout client = new WebClientWithTimeout())
                    {
                        IWebProxy proxy = WebRequest.DefaultWebProxy;
                        proxy.Credentials = CredentialCache.DefaultCredentials;
                        client.Proxy = proxy;

                        using (client.OpenRead("http://www.vendoronline.example/ida-user/index.html"))
                            return 0;
                    }
                }
                catch
                {
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns 0 on success, a negative code from the async method, or -1 if it threw. Invalid
        /// JSON throws from DeserializeObject before the try, so that error reaches the caller.
        /// </summary>
        public static int IDADownloadDatabase(string args)
        {
            int ret = 0;
            Inargs inargs = JsonConvert.DeserializeObject<Inargs>(args);
            try
            {
                ret = IDADownloadDatabaseAsync(inargs.urlnames, inargs.dbFolder, inargs.dataFileFolder).Result;

            }
            catch (AggregateException ae)
            {
                using TextWriterTraceListener debugFile = new TextWriterTraceListener(System.IO.Path.GetTempPath() +
                    debugFilePath, "Debug");
                debugFile.WriteLine(ae.ToString());
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// Runs the blocking file downloads, tagging progress reports with sessionId, and returns 0
        /// or the negative code from IDADownloadFilesAsync.
        /// </summary>
        public static int IDADownloadFiles(string args, string sessionId)
        {
            int ret = 0;
            FileInargs inargs = JsonConvert.DeserializeObject<FileInargs>(args);
            try
            {
                ret = IDADownloadFilesAsync(inargs.urlnames, sessionId);
            }
            catch (AggregateException ae)
            {
                using TextWriterTraceListener debugFile = new TextWriterTraceListener(System.IO.Path.GetTempPath() +
                    debugFilePath, "Debug");
                debugFile.WriteLine(ae.ToString());
            }
            return ret;
        }
        /// <summary>
        /// Downloads each zip in order and unpacks it to a temp folder. It then replaces the .lsp
        /// in dbFolder\name and the data files in dataFileFolder\name, and writes done.txt only
        /// after every entry succeeds. The first failing entry returns at once: the negated
        /// WebExceptionStatus for download errors, -2 when the zip or its .lsp is missing, -3 when
        /// old files cannot be replaced, and -4 when done.txt cannot be written. Entries already
        /// processed stay updated.
        /// </summary>
        private static async Task<int> IDADownloadDatabaseAsync(List<urlNames> urlnames, string dbFileFolder, string dataFileFolder)
        {
            using TextWriterTraceListener debugFile = new TextWriterTraceListener(
                System.IO.Path.GetTempPath() + debugFilePath, "Debug");

            // Create a done.txt file marking that we have finished downloading
            string doneFile = dbFileFolder + "\\done.txt";

            // Delete any old done.txt
            if (File.Exists(doneFile))
            {
                try
                {
                    // Removing the marker first means a reader sees no done.txt until this run has
                    // finished every entry.
                    File.Delete(doneFile);
                }
                catch (DirectoryNotFoundException)
                {
                    debugFile.WriteLine("Could not find path: " + doneFile);
                    return (-3);
                }
                catch (IOException)
                {
                    debugFile.WriteLine("File: " + doneFile + " is in use.");
                    return (-3);
                }
                catch (UnauthorizedAccessException)
                {
                    debugFile.WriteLine("File: " + doneFile + " cannot be accessed.");
                    return (-3);
                }
            }

            using (var client = new WebClient())
            {
                foreach (urlNames download in urlnames)
                {
                    string name = download.name;
                    string zipUrl = download.url;

                    // Each zip gets a fresh GUID name in temp, and the same GUID names its extract
                    // folder, e.g. temp\<guid>.zip unpacks to temp\<guid>, so entries and runs do
                    // not collide.
                    string zipFile = String.Format("{0}{1}.zip",
                        System.IO.Path.GetTempPath(), System.Guid.NewGuid());
                    string zipSubFolder = System.IO.Path.GetFileNameWithoutExtension(zipFile);
                    // A malformed url makes new Uri throw UriFormatException. It is not caught
                    // here and becomes -1 in IDADownloadDatabase.
                    var uri = new Uri(zipUrl);
                    
                    // Both folders end with a backslash so that file names can be appended
                    // directly.
                    string dbSubFolder = dbFileFolder + "\\" + name + "\\";
                    string dataSubFolder = dataFileFolder + "\\" + name + "\\";

                    List<string> lspExtensions = new List<string> { ".lsp" };
                    List<string> dataExtensions = new List<string> { ".txt", ".cal" };

                    // Create a subfolder if there is none.
                    // Yes, ignore the returned folder since it could possibly exist.
                    Directory.CreateDirectory(dbSubFolder);
                    Directory.CreateDirectory(dataSubFolder);

                    IWebProxy proxy = WebRequest.DefaultWebProxy;
                    proxy.Credentials = CredentialCache.DefaultCredentials;
                    client.Proxy = proxy;
                    // Download Zip file from URL
                    try
                    {
                        // A WebException returns the negated status, e.g. an HTTP error status
                        // (WebExceptionStatus.ProtocolError, 7) gives -7.
                        client.DownloadFile(uri, zipFile);
                    }
                    catch (System.Net.WebException we)
                    {
                        return (-(int)we.Status);
                    }
                    catch (ArgumentNullException ane)
                    {
                        ane.ToString();
                    }
                    catch (NotSupportedException nse)
                    {
                        nse.ToString();
                    }
                    // This check is also reached after the ArgumentNullException or
                    // NotSupportedException handlers, in which case no zip exists and -2 is
                    // returned.
                    if (File.Exists(zipFile))
                    {
                        // Unzip to temp folder
                        string unzipSubFolder = System.IO.Path.GetTempPath() + zipSubFolder;

                        // A corrupt archive throws here and surfaces as -1 from
                        // IDADownloadDatabase.
                        ZipFile.ExtractToDirectory(zipFile, unzipSubFolder);
                        // EnumerateFiles lists only the top level of the extract folder, so files
                        // inside subfolders of the zip are ignored. The result is lazy and is
                        // enumerated again by each query below.
                        var entries = Directory.EnumerateFiles(unzipSubFolder);

                        // Find .lsp, with the same name as the product
                        var lspfiles = entries.Where(s => lspExtensions.Contains(Path.GetExtension(s)));

                        // Copy the data files we need.
                        var datafiles = entries.Where(s => dataExtensions.Contains(Path.GetExtension(s)));

                        // Copy the .lsp file we need to the Productdatabase
                        // Product- and datafolders are regularly cleaned up when an update arrives
                        var lspfile = lspfiles.FirstOrDefault();
                        // Extensions are compared case-sensitively, so a file named X.LSP does not
                        // match. Only the first .lsp found is used, and when there is none the
                        // temp files are removed and -2 is returned.
                        if (lspfile == null)
                        {
                            Directory.Delete(unzipSubFolder, true);
                            File.Delete(zipFile);
                            return (-2);
                        }
                        var destlspfile = dbSubFolder + Path.GetFileName(lspfile);
                        try
                        {
                            // File.Delete does nothing when the target is absent, so the first
                            // download into a new folder works. Deleting first lets File.Copy,
                            // which does not overwrite, succeed on updates. The data folder is
                            // then emptied so no old data files remain, and any failure in this
                            // block returns -3.
                            File.Delete(destlspfile);
                            File.Copy(lspfile, destlspfile);
                            // Was not able to find a straight forward way to just delete folder contents
                            foreach (var f in Directory.EnumerateFiles(dataSubFolder))
                            {
                                File.Delete(f);
                            }
                        }
                        catch (Exception)
                        {
                            return (-3);
                        }
                        foreach (var datafile in datafiles) 
                        {
                            var destdatafile = dataSubFolder + Path.GetFileName(datafile);
                            // Copying without overwrite succeeds because the data folder was
                            // emptied above. An exception here is not caught in this method and
                            // gives -1 from IDADownloadDatabase.
                            File.Copy(datafile, destdatafile);
                        }

                        // Clean up
                        try
                        {
                            // Cleanup failures are ignored, so a temp file that cannot be removed
                            // does not fail an otherwise complete update.
                            Directory.Delete(unzipSubFolder, true);
                            File.Delete(zipFile);
                        }
                        catch (Exception)
                        { }
                    }
                    else
                    {
                        return (-2);
                    }
                }

                // Create a done.txt file
                try
                {
                    // The marker is written only after the loop, so it exists only when every
                    // entry succeeded. StreamWriter creates or overwrites the file.
                    StreamWriter textFile = new StreamWriter(doneFile);
                    string downloadedTxt = "Finished\n";
                    textFile.WriteLine(downloadedTxt);
                    textFile.Close();
                }
                catch (IOException)
                {
                    debugFile.WriteLine("File: " + doneFile + " cannot be written to.");
                    return (-4);
                }
            }
            return (0);
        }

        /// <summary>
        /// Attached to the progress client in IDADownloadFilesAsync. These handlers do nothing, and
        /// the reports come from the WebClientWithProgress overrides instead.
        /// </summary>
        private static void DownloadFileCallback(object sender, AsyncCompletedEventArgs e)
        {
        }
        private static void DownloadProgressCallback(object sender, DownloadProgressChangedEventArgs e)
        {
        }

        /// <summary>
        /// Downloads each url to a file named by its name in a fixed subfolder of the user's
        /// Personal folder. It blocks on DownloadFileAsync by polling done every 20 ms. Returns 0,
        /// the negated WebExceptionStatus of the first failed download, or -2 if a file is missing
        /// afterwards.
        /// </summary>
        private static int IDADownloadFilesAsync(List<urlNames> urlnames, string sessionId)
        {
            TextWriterTraceListener debugFile = new TextWriterTraceListener(
                System.IO.Path.GetTempPath() + debugFilePath, "Debug");

            using (WebClientWithProgress client = new WebClientWithProgress("http://ecm.example:9000/esbo/ReportDownloadProgress"))
            {
                client.DownloadFileCompleted +=
                    new System.ComponentModel.AsyncCompletedEventHandler(DownloadFileCallback);

                client.DownloadProgressChanged +=
                    new DownloadProgressChangedEventHandler(DownloadProgressCallback);

                foreach (urlNames download in urlnames)
                {
                    string name = download.name;
                    string zipUrl = download.url;

                    // Set for each entry because the progress overrides copy these values into
                    // every report.
                    client.downloadUrl = zipUrl;
                    client.sessionId = sessionId;

                    var uri = new Uri(zipUrl);

                    string dbSubFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    dbSubFolder += "\\IDA ICE Projects\\";

                    // name is used as the whole file name in that folder, e.g. a name of model.zip
                    // gives ...\model.zip.
                    string zipFile = string.Format("{0}{1}",
                        dbSubFolder, name);

                    // Create a subfolder if there is none.
                    // Yes, ignore the returned folder since it could possibly exist.
                    Directory.CreateDirectory(dbSubFolder);

                    // Sets the shared default proxy's credentials to the current user's, as the
                    // ping methods do.
                    WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultCredentials;
                    try
                    {
                        // done is cleared before starting so the loop waits for this download and
                        // not the completion of the previous one.
                        client.done = false;
                        client.DownloadFileAsync(uri, zipFile);
                        while (!client.done) System.Threading.Thread.Sleep(20);
                        // A failed download is thrown here, so its status is returned below.
                        if (client.error != null) throw client.error;
                    }
                    catch (System.Net.WebException e)
                    {
                        // The status is negated into the return code, e.g. a timeout
                        // (WebExceptionStatus.Timeout, 14) gives -14.
                        System.Net.WebExceptionStatus status = e.Status;

                        return (-(int)status);
                    }
                    catch (ArgumentNullException ane)
                    {
                        ane.ToString();
                    }
                    catch (NotSupportedException nse)
                    {
                        nse.ToString();
                    }
                    // This check is also reached after the ArgumentNullException or
                    // NotSupportedException handlers, in which case a missing file gives -2.
                    if (!File.Exists(zipFile))
                    {
                        return (-2);
                    }
                }
            }
            return (0);
        }
        /// <summary>
        /// Builds requests the same way as HttpLib.HttpCall for types 1 to 4, with no multipart
        /// posting and no debug output. Any other callType leaves the default request, which has no
        /// URI.
        /// </summary>
        private static async Task<HttpResponseMessage> HttpCall(HttpClient client, string request, 
                                                int callType, string postData)
        {
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage();
            if (callType == 1)
            {
                httpRequestMessage = new HttpRequestMessage(System.Net.Http.HttpMethod.Get, request);
            }
            else if (callType == 2)
            {
                httpRequestMessage = new HttpRequestMessage(System.Net.Http.HttpMethod.Post, request);
                httpRequestMessage.Content = new StringContent(postData);
                httpRequestMessage.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
            }
            else if (callType == 3)
            {
                httpRequestMessage = new HttpRequestMessage(System.Net.Http.HttpMethod.Delete, request);
            }
            else if (callType == 4)
            {
                httpRequestMessage = new HttpRequestMessage(System.Net.Http.HttpMethod.Put, request);
                httpRequestMessage.Content = new StringContent(postData);
                httpRequestMessage.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
            }
            httpRequestMessage.Headers.Accept.Clear();
            return await client.SendAsync(httpRequestMessage);
        }

        /// <summary>
        /// Field names act as JSON keys when this is serialized or deserialized.
        /// </summary>
        private class CompanyData
        {
            public string company_name;
            public string version;
            public string download_date;
        }

        /// <summary>
        /// Field names act as JSON keys when this is serialized or deserialized.
        /// </summary>
        private class CompanyDbData
        {
            public string url;
            public string timestamp;
            public string db_version;
        }
    }
}
