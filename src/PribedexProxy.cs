/*
 * Resolves the system proxy for a URL, finds proxy credentials in an in-memory cache, the Windows
 * credential store or a login dialog, and calls three HTTP endpoints under a base URL for native
 * callers that pass and receive unmanaged string pointers. Each entry point first runs SetProxy.
 * SetProxy probes the URL with TrialConnect and, on a 407 answer, prompts through SetCredential
 * and rebuilds the proxy through GetProxy and GetCredential. _credentialCache is the state shared
 * between the prompt and later lookups. Two endpoints return their text letter-shifted by Encrypt,
 * and protocol errors append the server's body to a log file.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using CredentialManagement;

namespace TaltaTia
{
    public static class PribedexProxy
    {
        /// <summary>
        /// Holds unsaved proxy credentials for the life of the process, keyed by proxy URI and the
        /// "Basic" scheme; SetCredential writes it and GetCredential reads it.
        /// </summary>
        private static CredentialCache _credentialCache = new CredentialCache();

        /// <summary>
        /// URL先のhttp status を取得。格納はしない
        /// </summary>
        public static HttpStatusCode TrialConnect(string url)
        {
            //try to connect with current setting
            HttpStatusCode statusCode = HttpStatusCode.InternalServerError;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = 5000;
                request.Method = "GET";

                //Get Proxy
                WebProxy proxy = GetProxy(url);
                request.Proxy = proxy;

                using (HttpWebResponse res = (HttpWebResponse)request.GetResponse())
                {
                    statusCode = res.StatusCode;
                }
            }
            catch (WebException e)
            {
                // 4xx and 5xx answers arrive as a ProtocolError exception that still carries the
                // response, which is how a 407 from the proxy reaches SetProxy.
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    using (HttpWebResponse res = (HttpWebResponse)e.Response)
                    {
                        statusCode = res.StatusCode;
                    }
                }
            }
            catch { }
            return statusCode;
        }
        public static WebProxy GetProxy(string url)
        {
            // Throws UriFormatException on a malformed or relative URL; callers do not catch it.
            Uri baseUri = new Uri(url);
            //　システムの設定（プロキシ構成スクリプト等の経由も考慮）より、対象URLに関するプロキシを取得する
            Uri proxyUri = WebRequest.GetSystemWebProxy().GetProxy(baseUri);
            // The system proxy returns the target URI itself when the URL bypasses the proxy, so
            // null here means a direct connection.
            if (baseUri == proxyUri)
            {
                return null;
            }

            // プロキシ情報からクレデンシャルを取得できない場合は、プロキシ設定のみ行う
            WebProxy proxy = new WebProxy(proxyUri);

            // 該当プロキシのユーザー認証情報を取得し設定を行う
            NetworkCredential credential = GetCredential(url);
            if (credential != null)
            {
                proxy.Credentials = credential;
            }
            return proxy;
        }
        public static NetworkCredential GetCredential(string url)
        {
            // Repeats the proxy lookup of GetProxy so it can be called on its own; returns null
            // for direct connections.
            Uri baseUri = new Uri(url);

            //　システムの設定（プロキシ構成スクリプト等の経由も考慮）より、対象URLに関するプロキシを取得する
            Uri proxyUri = WebRequest.GetSystemWebProxy().GetProxy(baseUri);
            if (baseUri == proxyUri)
            {
                return null;
            }

            // プロキシに関するクレデンシャルが _credentialCache に保存されているか確認をし、保存されている場合は認証情報を取得する
            NetworkCredential cache = _credentialCache.GetCredential(proxyUri, "Basic");
            if (cache != null)
            {
                // 認証情報を戻り値としてクレデンシャルのUsernameフィールドとSecurePasswordフィールドを返却する
                return cache;
            }

            // 保存されていない場合は、 Windows資格情報 より乱暴だけど総当たりで取得してみる
            Credential credential = new Credential
            {
                Target = proxyUri.Host
            };
            if (credential.Load())
            {
                // Hitしたら返却する
                return new NetworkCredential(credential.Username, credential.SecurePassword);
            }

            return null;
        }
        public static void SetCredential(string url)
        {
            Uri baseUri = new Uri(url);

            //　システムの設定（プロキシ構成スクリプト等の経由も考慮）より、対象URLに関するプロキシを取得する
            Uri proxyUri = WebRequest.GetSystemWebProxy().GetProxy(baseUri);
            // No proxy means nothing to authenticate, so no dialog is shown.
            if (baseUri == proxyUri)
            {
                return;
            }

            // ダイアログを作成する
            using (VistaPrompt credential = new VistaPrompt())
            {
                // Shows the proxy host as the dialog's domain, which is the same key GetCredential
                // later loads by.
                credential.Domain = proxyUri.Host;
                credential.GenericCredentials = true;
                credential.Title = "認証が必要です。";
                credential.Message = string.Format("インターネットにアクセスできるように、プロキシサーバーを認証する必要があります。\n\n {0}:{1}", proxyUri.Host, proxyUri.Port);
                // 保存のチェックボックス
                credential.ShowSaveCheckBox = true;

                // ダイアログを表示する
                var userResult = credential.ShowDialog();
                if (userResult == DialogResult.OK)
                {
                    // 保存するなら Windows資格情報に格納する
                    // 今回はアプリケーション固有のものなので専用に保存する
                    if (credential.SaveChecked)
                    {

                        // A saved entry is keyed by host and persisted for the local computer, so
                        // GetCredential finds it in later runs too.
                        Credential cred = new Credential
                        {
                            Target = proxyUri.Host,
                            Type = CredentialType.Generic,
                            PersistanceType = PersistanceType.LocalComputer,
                            Username = credential.Username,
                            SecurePassword = credential.SecurePassword
                        };
                        cred.Save();
                    }
                    else
                    {
                        NetworkCredential cred = new NetworkCredential(credential.Username, credential.SecurePassword);
                        // CredentialCache.Add throws if an entry with the same URI and scheme
                        // already exists, so the old one is removed first; re-entering a password
                        // replaces it.
                        _credentialCache.Remove(proxyUri, "Basic");
                        _credentialCache.Add(proxyUri, "Basic", cred);

                    }
                }
            }
        }
        /// <summary>
        /// Returns null for direct connections. Otherwise it returns a proxy, re-read after
        /// prompting if the first probe got 407.
        /// </summary>
        public static WebProxy SetProxy(string url, bool isSetDefaultProxy = false)
        {
            WebProxy proxy = GetProxy(url);
            if (proxy == null)
            {
                return null;
            }
            else
            {
                // A probe is made on every call, so a request through an authenticating proxy
                // costs one extra round trip each time.
                if (TrialConnect(url) == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    SetCredential(url);
                    // Rebuilt so the credential just stored by SetCredential is attached. If the
                    // dialog was cancelled the proxy comes back without credentials.
                    proxy = GetProxy(url);
                    // DefaultWebProxy is only replaced on the 407 path; when the proxy needed no
                    // login the global default is left alone.
                    if (isSetDefaultProxy)
                    {
                        WebRequest.DefaultWebProxy = proxy;
                    }
                }
                return proxy;
            }
        }

        /// <summary>
        /// Shifts each letter forward by key within its own case and copies all other characters
        /// unchanged. Example with key 3: 'x' gives ('x'-'a'+3)%26 = 0, so it becomes 'a', and
        /// "error" becomes "huuru".
        /// </summary>
        private static String Encrypt(String text, int key)
        {
            StringBuilder result = new StringBuilder(text.Length);
            foreach (var anElement in text)
            {
                if (Char.IsLetter(anElement))
                {
                    var limit = Char.IsUpper(anElement) ? 'A' : 'a'; // note: small letters have higher ascii code than capital
                    var newLetterIndex = (anElement - limit + key) % 26;
                    result.Append((char)(newLetterIndex + limit));
                    continue;
                }
                result.Append(anElement);
            }

            return result.ToString();
        }

        public static void SetProxyCpp(IntPtr url, int isSetDefaultProxy)
        {
            // A native value of 0 is passed as true, so 0 turns on setting the default proxy.
            SetProxy(Marshal.PtrToStringAuto(url), isSetDefaultProxy == 0);
        }

        /// <summary>
        /// 時刻取得
        /// </summary>
        public static IntPtr GetCurrentTime(IntPtr url, int isSetDefaultProxy, int shift)
        {
            // Replaces the process-wide protocol setting with TLS 1.2 only, which affects every
            // later request in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            string urlString = Marshal.PtrToStringAuto(url);

            WebProxy proxy = SetProxy(urlString, isSetDefaultProxy == 0);
            // Appended as is, so a base URL ending in '/' produces a double slash.
            string apiUrl = urlString + "/core/usb/currenttime/v2";
            //Make request
            string resultStr = "error";

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(apiUrl);
                request.Method = "GET";
                // Sends a fixed Basic Authorization header for the API, separate from the proxy
                // credentials.
                request.Headers.Add("Authorization", "Basic <BASIC_AUTH_TOKEN>");
                request.Accept = "application/json";
                request.Timeout = 5000;
                request.Proxy = proxy;

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream st = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(st))
                {
                    // Get Response
                    if ((int)response.StatusCode > 300)
                    {
                        // The returned pointer is unmanaged memory from StringToHGlobalAuto; the
                        // native caller owns it and must free it with FreeHGlobal or an
                        // equivalent.
                        return Marshal.StringToHGlobalAuto(Encrypt(resultStr, shift));
                    }
                    resultStr = reader.ReadToEnd();
                }
            }
            catch (WebException e)
            {
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    using (StreamReader reader = new StreamReader(((HttpWebResponse)e.Response).GetResponseStream()))
                    {
                        string resultStr2 = reader.ReadToEnd();
                        // Writes to a path relative to the current working directory, not the
                        // assembly's folder.
                        File.AppendAllText("./log.txt", resultStr2 + "\n");
                    }
                }
                // Every failure path returns the shifted "error" text, so the caller must compare
                // against the shifted form.
                return Marshal.StringToHGlobalAuto(Encrypt(resultStr, shift));
            }
            catch
            {
                return Marshal.StringToHGlobalAuto(Encrypt(resultStr, shift));
            }
            return Marshal.StringToHGlobalAuto(Encrypt(resultStr, shift));
        }
        /// <summary>
        /// Unlike the other two endpoints, the result is not shifted. It is "success", the numeric
        /// status code when it is above 300, or "error".
        /// </summary>
        public static IntPtr PingUsbAPI(IntPtr url, IntPtr request, int isSetDefaultProxy)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;


            string urlString = Marshal.PtrToStringAuto(url);

            WebProxy proxy = SetProxy(urlString, isSetDefaultProxy == 0);
            string apiUrl = urlString + "/core/usb/ping";
            string requestInfo = Marshal.PtrToStringAuto(request);
            //Make request
            string resultStr = "error";
            //Execute request
            try
            {

                HttpWebRequest apiRequest = (HttpWebRequest)WebRequest.Create(apiUrl);

                apiRequest.Method = "POST";
                apiRequest.Headers.Add("Authorization", "Basic <BASIC_AUTH_TOKEN>");
                apiRequest.Accept = "application/json";
                apiRequest.ContentType = "application/json";
                apiRequest.Timeout = 5000;
                apiRequest.Proxy = proxy;

                using (StreamWriter streamWriter = new StreamWriter(apiRequest.GetRequestStream()))
                {
                    // The request text from the caller is sent as the JSON body unchanged, with no
                    // validation.
                    streamWriter.Write(requestInfo);
                }

                using (HttpWebResponse response = (HttpWebResponse)apiRequest.GetResponse())
                {
                    int code = (int)response.StatusCode;
                    if (code > 300)
                    {
                        return Marshal.StringToHGlobalAuto(code.ToString());
                    }
                    resultStr = "success";
                }
            }
            catch (WebException e)
            {
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    using (StreamReader reader = new StreamReader(((HttpWebResponse)e.Response).GetResponseStream()))
                    {
                        string resultStr2 = reader.ReadToEnd();
                        // Logs both the request body sent and the error body received, one line
                        // each.
                        File.AppendAllText("./log.txt", requestInfo + "\n");
                        File.AppendAllText("./log.txt", resultStr2 + "\n");
                    }
                }
                // The error body is only logged here; the caller still receives "error".
                return Marshal.StringToHGlobalAuto(resultStr);
            }
            catch
            {
                return Marshal.StringToHGlobalAuto(resultStr);
            }
            return Marshal.StringToHGlobalAuto(resultStr);
        }

        public static IntPtr GetUsbAPI(IntPtr url, IntPtr request, int isSetDefaultProxy, int shift)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;


            string urlString = Marshal.PtrToStringAuto(url);

            WebProxy proxy = SetProxy(urlString, isSetDefaultProxy == 0);
            string apiUrl = urlString + "/core/usb/update";
            string requestInfo = Marshal.PtrToStringAuto(request);
            //Make request
            string resultStr = "error";
            //Execute request
            try
            {

                HttpWebRequest apiRequest = (HttpWebRequest)WebRequest.Create(apiUrl);

                apiRequest.Method = "POST";
                apiRequest.Headers.Add("Authorization", "Basic <BASIC_AUTH_TOKEN>");
                apiRequest.Accept = "application/json";
                apiRequest.ContentType = "application/json";
                apiRequest.Timeout = 5000;
                apiRequest.Proxy = proxy;

                using (StreamWriter streamWriter = new StreamWriter(apiRequest.GetRequestStream()))
                {
                    streamWriter.Write(requestInfo);
                }

                using (HttpWebResponse response = (HttpWebResponse)apiRequest.GetResponse())
                using (Stream st = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(st))
                {
                    // Update state
                    resultStr = reader.ReadToEnd();
                    // The body is read before the status check, so a status above 300 returns the
                    // shifted body instead of "error".
                    if ((int)response.StatusCode > 300)
                    {
                        return Marshal.StringToHGlobalAuto(Encrypt(resultStr, shift));
                    }
                }
            }
            catch (WebException e)
            {
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    using (StreamReader reader = new StreamReader(((HttpWebResponse)e.Response).GetResponseStream()))
                    {
                        string resultStr2 = reader.ReadToEnd();
                        File.AppendAllText("./log.txt", requestInfo + "\n");
                        File.AppendAllText("./log.txt", resultStr2 + "\n");
                        // Unlike the other endpoints, a protocol error hands the server's error
                        // body back to the caller, shifted the same way as a success.
                        resultStr = resultStr2;
                    }
                }
                return Marshal.StringToHGlobalAuto(Encrypt(resultStr, shift));
            }
            catch (Exception)
            {
                // Non-web failures such as timeouts outside WebException or stream errors return
                // the shifted "error".
                return Marshal.StringToHGlobalAuto(Encrypt(resultStr, shift));
            }
            return Marshal.StringToHGlobalAuto(Encrypt(resultStr, shift));
        }
    }
}
