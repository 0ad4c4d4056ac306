/*
 * Talks to a product service over HTTP and waits for a poll file to appear. ZenrilixPollICD reads
 * a JSON argument holding a URL and a folder, clears any old swegonpoll.txt in that folder, and
 * downloads the URL into it. It retries every half second until the file exists and returns 0 on
 * success or a negative error code. HttpCall sends a GET, POST, DELETE or PUT chosen by a numeric
 * type and copies the response body to resu.txt in the given folder. The product chooser path uses
 * HttpCall with GET.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DownloadLib {
    public class ZenrilixDownloadProducts {
        /// <summary>
        /// Deserialized from the JSON string that ZenrilixPollICD receives: call is the URL to
        /// fetch, and folder is the target directory.
        /// </summary>
        private class ZenrilixInargs {
            public string call;
            public string folder;
        }

        private static async Task<string> ZenrilixCallProductChooserServiceAsync(string call, string dbFileFolder) {
            using (HttpClient client = new HttpClient())
            using (HttpResponseMessage response = await HttpCall(client, call, 1, "", dbFileFolder)) {
                return await response.Content.ReadAsStringAsync();
            }
        }

        /// <summary>
        /// Starts the lookup and returns at once without waiting for it; the reply reaches the
        /// caller only through the resu.txt file that HttpCall writes.
        /// </summary>
        public static string ZenrilixCallProductChooserService(string args, string folder) {

            try {
                ZenrilixCallProductChooserServiceAsync(args, folder);
            } catch (AggregateException) {
            }

            return "jk";
        }


        public static int ZenrilixPollICD(string args) {
	        ZenrilixInargs indata = JsonConvert.DeserializeObject<ZenrilixInargs>(args);
            // The path is built by plain concatenation, so folder must end with a path separator.
            string filePath = indata.folder + "swegonpoll.txt";

            if(File.Exists(filePath)) {
                try {
                    File.Delete(filePath);
                } catch (DirectoryNotFoundException) {
                    // -3 means the old poll file could not be removed.
                    return -3;
                } catch (IOException) {
                    return -3;
                } catch (UnauthorizedAccessException) {
                    return -3;
                }
            }

            using(WebClient client = new WebClient()) {

                IWebProxy defaultWebProxy = WebRequest.DefaultWebProxy;
                // Passes the current security context's credentials to the system default proxy.
                defaultWebProxy.Credentials = CredentialCache.DefaultCredentials;

                client.Proxy = defaultWebProxy;

                // The 500 ms sleep runs before every attempt, including the first.
                do {
                    Thread.Sleep(500);
                    try {
                        client.DownloadFile(indata.call, filePath);
                    } catch (WebException e) {
                        // Negates the WebExceptionStatus value, so each network failure kind maps
                        // to its own negative code.
                        return -(int)e.Status;
                    } catch (ArgumentNullException) {
                        // Address is NULL??
                        return -2;
                    } catch (NotSupportedException) {
                        // Not supported protocol
                        return -2;
                    }
                }
                while(!File.Exists(filePath));

            }

            return 0;
        }
        /// <summary>
        /// callType 1 sends GET, 2 POST, 3 DELETE and 4 PUT; POST and PUT send postData as
        /// application/json.
        /// </summary>
        private static async Task<HttpResponseMessage> HttpCall(HttpClient client, string request, int callType, string postData, string folder) {

            HttpRequestMessage theRequest = new HttpRequestMessage();
            if (callType == 1) {
                theRequest = new HttpRequestMessage(HttpMethod.Get, request);
            } else if (callType == 2) {
                theRequest = new HttpRequestMessage(HttpMethod.Post, request);
                theRequest.Content = new StringContent(postData);
                theRequest.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json");

            } else if (callType == 3) {
                theRequest = new HttpRequestMessage(HttpMethod.Delete, request);
            } else if (callType == 4) {
                theRequest = new HttpRequestMessage(HttpMethod.Put, request);
                theRequest.Content = new StringContent(postData);
                theRequest.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json");
            }
            theRequest.Headers.Accept.Clear();

            HttpResponseMessage ret = await client.SendAsync(theRequest);

	        // HttpClient buffers response content by default, so reading the body here still lets
	        // ZenrilixCallProductChooserServiceAsync read it again.
	        string reply = await ret.Content.ReadAsStringAsync();

			try {
				// save reply ?
				string filename = folder + "resu.txt";
				// Removes any previous reply first. Any failure while writing the copy is ignored,
				// and the response is still returned.
				File.Delete(filename);
				StreamWriter sw = new StreamWriter(filename);
				sw.WriteLine(reply);
				sw.Close();
			} catch (Exception) {
				// Don't care, just trying to be nice
			}
			
			return ret;

        }

    }
}
