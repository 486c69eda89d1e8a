/*
 * Sends HTTP requests through the .NET HttpWebRequest/WebRequest classes and hands back the
 * response body as text, logging and timing each call. Every method follows one path: start a
 * stopwatch, create the request, set process-wide ServicePointManager options, set the method and
 * the timeout from HttpTimeout, optionally add caller headers, write a UTF-8 body for POST or PUT,
 * then read the whole response into a string. On success or failure an SNMP timing trap goes out
 * through SNMPMonitor with a TrapList message, and a finally block logs time, URL and response
 * through TextLog. The methods differ mainly in how failure reaches the caller: a false result,
 * the server's error body, a marker text, or the exception message. Shared state is the cached
 * timeout field and the static ServicePointManager settings, and no call order is required.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;

using System.IO;
using WebPMS.Classes;

namespace WebPMS.Config
{
    /// <summary>
    /// All members are static and no per-call state is kept on the class; the only shared state is
    /// the cached timeout and the process-wide ServicePointManager settings that every method
    /// writes before sending.
    /// </summary>
    public class clsWebRequest
    {
        /// <summary>
        /// Request timeout in milliseconds, so 30000 is 30 seconds. It starts at that value and is
        /// overwritten whenever HttpTimeout finds a numeric WEBREQ_TIMEOUT setting, so after one
        /// such read it holds the configured value rather than the default.
        /// </summary>
        private static int httpTimeout = 30000;
        /// <summary>
        /// Read at least once per request by every method, so a change to the WEBREQ_TIMEOUT
        /// setting takes effect on the next call, as far as Tools.GetConfig returns the changed
        /// value.
        /// </summary>
        private static int HttpTimeout
        {
            get
            {
                // The setting is looked up twice, once for the check and once for the conversion.
                // If it is missing or not numeric the field keeps its last value: with "45000"
                // configured and later removed, the property still yields 45000, not 30000.
                if (Tools.IsNumeric(Tools.GetConfig("WEBREQ_TIMEOUT")))
                    httpTimeout = Convert.ToInt32(Tools.GetConfig("WEBREQ_TIMEOUT"));
                return httpTimeout;
            }
        }
        /// <summary>
        /// GET overload that reports success as a bool. On true, response holds the whole body; on
        /// false it holds the body the server sent with its error status, or stays empty when no
        /// response arrived (timeout, name resolution or connection failure) or a non-web exception
        /// occurred.
        /// </summary>
        public static bool Do(string sURL, ref string response, string sender, eTrapHttp TrapId)
        {
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            // Cleared first so the caller never sees its own earlier value after a failure with no
            // response body, and so the finally log starts from a known state.
            response = string.Empty;
            try
            {
                // Timing starts before the request is created, so the reported milliseconds cover
                // URL parsing and the ServicePointManager setup as well as the network round trip
                // and the body download.
                watch.Start();
                // WebRequest.Create throws for a null or malformed URL or an unregistered scheme;
                // those exceptions are not WebException and end in the general catch below,
                // leaving response empty.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(sURL);
                // ServicePointManager settings are static and process-wide, so setting them here
                // also affects later requests anywhere in the process. With Expect: 100-Continue
                // off, request bodies go out without waiting for an interim reply from the server.
                System.Net.ServicePointManager.Expect100Continue = false;
                // Caps concurrent connections per host for service points created after this
                // assignment; a service point that already exists for a host keeps the limit it
                // was created with.
                System.Net.ServicePointManager.DefaultConnectionLimit = ShopConfig.DefaultConnectionLimit;
                
                if(sURL.Trim().ToLower().StartsWith("https:"))
                {
                    // Replaces the process-wide protocol set with TLS 1.0, 1.1 and 1.2 together,
                    // so the client offers all three and the handshake settles on the highest
                    // version both sides support.
                    ServicePointManager.SecurityProtocol  = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                req.Method = "GET";
                // HttpWebRequest.Timeout counts milliseconds and bounds the wait in GetResponse;
                // reading HttpTimeout here may reload the value from configuration.
                req.Timeout = HttpTimeout;
                // GetResponse throws WebException for any non-success HTTP status such as 404 or
                // 500, as well as for timeouts and network failures, so only successful statuses
                // continue down this path.
                HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                StreamReader sr = new StreamReader(res.GetResponseStream());
                // A StreamReader without an explicit encoding decodes as UTF-8 unless a byte order
                // mark says otherwise; the charset in the response Content-Type is not consulted.
                response = sr.ReadToEnd();
                watch.Stop();
                // The success trap goes out after the body is fully read, so the reported time
                // includes the download. TrapList.GetMessageHttp builds the text from caller name,
                // URL, elapsed milliseconds and the word SUCCESS, and TrapId is passed as its hash
                // code.
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.INFO, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "SUCCESS"));
                req = null;
                // Reader and response are closed before returning true, which returns the
                // connection to the pool; if reading the body throws, these lines are skipped and
                // control goes to the catch blocks.
                sr.Close();
                res.Close();
                res = null;
                sr = null;
                return true;
            }
            catch (WebException webEx)
            {
                watch.Stop();
                // Failures use the same trap code as success, so times for both outcomes are
                // reported together and differ only in level and in the exception text appended to
                // the message.
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + webEx.Message));
                // WebException.Response is set when the server answered with an error status, such
                // as a 400 carrying a JSON error description; that body is passed back through
                // response. For timeouts or name resolution failures it is null and response stays
                // empty.
                if (webEx.Response != null)
                    using (WebResponse errorResponse = webEx.Response) response = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                TextLog.Error("", "WebRequest", "Web Exception ==> " + webEx.Message + ",Trace :" + webEx.StackTrace);
                return false; 
            }
            catch (Exception ex)
            {
                // Any other exception lands here, for example a malformed URL or an error while
                // reading the body; response is left empty so the caller gets false with no text.
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + ex.Message));
                TextLog.Error("", "WebRequest", "Exception ==> " + ex.Message + ",Trace :" + ex.StackTrace);
                return false; 
            }
            finally
            {
                // The finally block runs on every path after the return value is fixed, logging
                // elapsed time and URL, then the final response text, which on failure is the
                // error body or an empty string.
                TextLog.Info("", "WebRequest", watch.ElapsedMilliseconds.ToString()  + "|" + sURL);
                TextLog.Info("", "WebRequest", "Response->"+ response );
            }            
        }

        /// <summary>
        /// GET overload that returns the text itself. Callers tell outcomes apart by content: the
        /// body on success, the server's error body for an HTTP error status, "-5" when a
        /// WebException carries no response, or "Error: " followed by the message for any other
        /// exception.
        /// </summary>
        public static string Do(string sURL, string sender,eTrapHttp TrapId)
        {
            // "-5" survives to the caller only when a WebException has no Response; every other
            // path assigns response.
            string response = "-5";
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            try
            {
                // The stopwatch is created before the try so that each catch and the finally block
                // can read its elapsed time.
                watch.Start();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(sURL);
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.DefaultConnectionLimit = ShopConfig.DefaultConnectionLimit;

                if (sURL.Trim().ToLower().StartsWith("https:"))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                req.Method = "GET";
                // Same timeout handling as the bool overload; HttpTimeout is read once here, just
                // before sending.
                req.Timeout = HttpTimeout;
                // Any non-success status throws here, so the lines below run only for a response
                // the server marked as successful.
                HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                StreamReader sr = new StreamReader(res.GetResponseStream());
                response = sr.ReadToEnd();
                watch.Stop();
                // Here the reader and response are closed before the success trap is sent; the
                // reported time is not affected because the watch has already stopped.
                req =null;
                sr.Close();
                res.Close();
                res = null;
                sr = null;
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.INFO, TrapId.GetHashCode(), 
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "SUCCESS"));
            }
            catch (WebException webEx)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(), 
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(),"Exception>>"+ webEx.Message));
                // With an error status the server's body replaces "-5"; without a response "-5"
                // stays and is what this branch returns.
                if (webEx.Response != null)
                    using (WebResponse errorResponse = webEx.Response) response = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                TextLog.Error("", "WebRequest", "Web Exception ==> " + webEx.Message + ",Trace :" + webEx.StackTrace);
                // Returning from inside the catch still runs the finally block, so the log shows
                // the same text the caller receives.
                return response;
            }
            catch (Exception ex)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(), 
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + ex.Message));
                TextLog.Error("", "WebRequest", "Exception ==> " + ex.Message + ",Trace :" + ex.StackTrace);
                // The "Error: " prefix marks a local failure in the text itself, since this
                // overload has no separate success flag.
                response = "Error: " + ex.Message;
            }
            finally
            {
                TextLog.Info("", "WebRequest", watch.ElapsedMilliseconds.ToString()  + "|" + sURL);
                TextLog.Info("", "WebRequest", "Response->" + response );
            }
            // Reached after the success path and after the general-exception path, both of which
            // fall out of the try instead of returning.
            return response;
        }

        /// <summary>
        /// GET overload that also hands back response headers. headDic is passed by ref so a null
        /// argument can be replaced by a new dictionary the caller then sees. Headers are copied
        /// only after a successful response; on any failure the dictionary is left as it was passed
        /// in.
        /// </summary>
        public static bool Do(string sURL, ref string response, ref Dictionary<string, string> headDic, string sender, eTrapHttp TrapId)
        {
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            response = string.Empty;
            try
            {
                watch.Start();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(sURL);
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.DefaultConnectionLimit = ShopConfig.DefaultConnectionLimit;

                if (sURL.Trim().ToLower().StartsWith("https:"))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                req.Method = "GET";
                // The timeout bounds the wait for the response; header copying below happens after
                // the body is read and is not timed separately.
                req.Timeout = HttpTimeout;
                HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                StreamReader sr = new StreamReader(res.GetResponseStream());
                // The whole body is read before the headers are copied, so a read failure sends
                // control to the catch blocks with no headers copied.
                response = sr.ReadToEnd();
                watch.Stop();

                // A caller may pass null; the new dictionary is assigned through the ref parameter
                // so the caller receives it.
                if (headDic == null)
                    headDic = new Dictionary<string, string>();

                // Any exception while copying ends the copy without notice; the request still
                // counts as a success and returns true with whatever headers were copied up to
                // that point.
                try
                {
                    // Headers are copied by index. A key already in the dictionary is skipped, so
                    // values the caller put in beforehand win over the server's: with
                    // {"Server":"x"} passed in, the response's Server header is not copied.
                    for (int hc = 0; hc < res.Headers.Count; hc++)
                    {
                        // WebHeaderCollection.Get by index returns repeated header values joined
                        // with commas, so a header the server sent twice arrives here as one
                        // comma-separated string.
                        if (!headDic.ContainsKey(res.Headers.GetKey(hc)))
                            headDic.Add(res.Headers.GetKey(hc), res.Headers.Get(hc));
                    }
                }
                catch { }
                
                // The success trap is sent after header copying, so a header problem never changes
                // the reported outcome.
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.INFO, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "SUCCESS"));
                req = null;
                sr.Close();
                res.Close();
                res = null;
                sr = null;
                return true;
            }
            catch (WebException webEx)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + webEx.Message));
                // The error body is returned through response, while headDic receives none of the
                // error response's headers on this path.
                if (webEx.Response != null)
                    using (WebResponse errorResponse = webEx.Response) response = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                TextLog.Error("", "WebRequest", "Web Exception ==> " + webEx.Message + ",Trace :" + webEx.StackTrace);
                return false; 
            }
            catch (Exception ex)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + ex.Message));
                TextLog.Error("", "WebRequest", "Exception ==> " + ex.Message + ",Trace :" + ex.StackTrace);
                return false; 
            }
            finally
            {
                TextLog.Info("", "WebRequest", watch.ElapsedMilliseconds.ToString() + "|" + sURL);
                TextLog.Info("", "WebRequest", "Response->" + response);
            }
        }

        /// <summary>
        /// GET overload that sends caller-supplied request headers; unlike the ref overload above,
        /// headDic is only read and response headers are not returned.
        /// </summary>
        public static bool Do(string sURL, ref string response, Dictionary<string, string> headDic, string sender, eTrapHttp TrapId)
        {
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            response = string.Empty;
            try
            {
                watch.Start();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(sURL);
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.DefaultConnectionLimit = ShopConfig.DefaultConnectionLimit;

                if (sURL.Trim().ToLower().StartsWith("https:"))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                req.Method = "GET";
                // The timeout is set before headers are added; the order between these does not
                // matter as long as both happen before GetResponse.
                req.Timeout = HttpTimeout;

                // A null dictionary sends the request with only the default headers.
                if (headDic != null)
                {
                    try
                    {
                        // Entries are added in the dictionary's enumeration order. If any
                        // Headers.Add throws, for example for a name HttpWebRequest requires to be
                        // set through a property, the catch ends the loop, so later entries are
                        // not sent while the request still goes out.
                        foreach (KeyValuePair<string, string> kvp in headDic)
                        {
                            // The key is compared after ToUpper, so "user_agent" or "User_Agent"
                            // also set the UserAgent property. The same entry is then still passed
                            // to Headers.Add under its own name.
                            if (kvp.Key.ToUpper() == "USER_AGENT")
                                req.UserAgent = kvp.Value;

                            // Dictionary keys that differ only in case, such as "X-Id" and "x-id",
                            // are distinct entries but the same header name, so Headers.Add
                            // appends the second value to the first rather than replacing it.
                            req.Headers.Add(kvp.Key, kvp.Value);
                        }
                    }
                    catch { }
                }

                // All headers must be in place at this point, since an HttpWebRequest's headers
                // can no longer be changed once the request has been sent.
                HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                StreamReader sr = new StreamReader(res.GetResponseStream());
                response = sr.ReadToEnd();
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.INFO, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "SUCCESS"));
                req = null;
                sr.Close();
                res.Close();
                res = null;
                sr = null;
                return true;
            }
            catch (WebException webEx)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + webEx.Message));
                // On an error status the server's body is returned through response together with
                // a false result.
                if (webEx.Response != null)
                    using (WebResponse errorResponse = webEx.Response) response = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                TextLog.Error("", "WebRequest", "Web Exception ==> " + webEx.Message + ",Trace :" + webEx.StackTrace);
                return false;
            }
            catch (Exception ex)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + ex.Message));
                TextLog.Error("", "WebRequest", "Exception ==> " + ex.Message + ",Trace :" + ex.StackTrace);
                return false;
            }
            finally
            {
                TextLog.Info("", "WebRequest", watch.ElapsedMilliseconds.ToString() + "|" + sURL);
                TextLog.Info("", "WebRequest", "Response->" + response);
            }
        }

        

        #region Post Methods

        /// <summary>
        /// Performs a GET request against the url
        /// </summary>
        public static string PostData(string sURL,string sender,eTrapHttp TrapId)
        {
            // Issues a GET through the base WebRequest type. Returns the body, the server's error
            // body, "-5" when a WebException has no response, or the fixed text "Error while post
            // data" for any other exception.
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            string response = "-5";
            try
            {
                watch.Start();
                // WebRequest.Create chooses the implementation from the URL scheme; for http and
                // https this is an HttpWebRequest, but only WebRequest members are used here.
                WebRequest req = WebRequest.Create(sURL);
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.DefaultConnectionLimit = ShopConfig.DefaultConnectionLimit;

                if (sURL.Trim().ToLower().StartsWith("https:"))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                req.Method = "GET";
                req.Timeout = HttpTimeout;
                // The base WebResponse exposes no status code, so only the body is read; the
                // success or failure decision comes from whether GetResponse throws.
                WebResponse res = req.GetResponse();
                StreamReader sr = new StreamReader(res.GetResponseStream());
                response = sr.ReadToEnd();
                watch.Stop();
                req = null;
                sr.Close();
                res.Close();
                res = null;
                sr = null;
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.INFO, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "SUCCESS"));
            }
            catch (WebException webEx)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + webEx.Message));
                // As in the string Do overload, "-5" stays as the return value when the
                // WebException carries no response.
                if (webEx.Response != null)
                    using (WebResponse errorResponse = webEx.Response) response = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                TextLog.Error("", "WebRequest", "Web Exception ==> " + webEx.Message + ",Trace :" + webEx.StackTrace);
                return response;
            }
            catch (Exception ex)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + ex.Message));
                TextLog.Error("", "WebRequest", "Exception ==> " + ex.Message + ",Trace :" + ex.StackTrace);
                // Fixed text rather than the exception message, so the detail of the failure
                // reaches only the trap and the error log, not the caller.
                response = "Error while post data";
            }
            finally
            {
                TextLog.Info("", "WebRequest", watch.ElapsedMilliseconds.ToString() + "|" + sURL);
                TextLog.Info("", "WebRequest", "Response->" + response);
            }
            return response;
        }

        /// <summary>
        /// Performs an HTTP XML Request with POST content type
        /// </summary>
        public static string DoRestPostRequest(string strURL,string strData,string sender,eTrapHttp TrapId)
        {
            // POST with a text/xml body. Returns the response body on success, the server's error
            // body or an empty string on WebException, and an empty string on any other exception,
            // so an empty result alone does not say which failure happened.
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            string responseData="";
            try
            {
                watch.Start();
                System.Net.WebRequest req;
                // A null strData is not checked here; Encoding.GetBytes throws for it and the
                // general catch then returns an empty string.
                req = System.Net.WebRequest.Create(strURL);
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.DefaultConnectionLimit = ShopConfig.DefaultConnectionLimit;

                if (strURL.Trim().ToLower().StartsWith("https:"))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                // Method, timeout and content type must all be set before GetRequestStream,
                // because opening the request stream starts sending the request.
                req.Method = "POST";
                req.Timeout = HttpTimeout;
                // The content type is fixed; strData is sent as given and is expected to already
                // be the complete XML document.
                req.ContentType = "text/xml";

                // Create Byte array of the data we want to send
                byte[] bits = System.Text.Encoding.UTF8.GetBytes(strData);

                // Set the content length in the request headers
                req.ContentLength = bits.Length;

                // write the data out to the request stream

                System.IO.Stream requestStream = req.GetRequestStream();
                // ContentLength holds the byte count, not the string length: "é" is one char but
                // two UTF-8 bytes, so "<a>é</a>" is 8 chars and 9 bytes. Writing exactly
                // bits.Length bytes keeps the body in step with that header.
                requestStream.Write(bits, 0, bits.Length);
                // The request stream is closed before GetResponse so the body is complete when the
                // response is requested.
                requestStream.Close();

                // get the response back and do something with it
                using (System.Net.HttpWebResponse  webResponse = (System.Net.HttpWebResponse )req.GetResponse())
                {
                    // The using blocks dispose the response and its stream even if reading throws;
                    // the reader decodes the body explicitly as UTF-8.
                    using (System.IO.Stream responseStream = webResponse.GetResponseStream())
                    {
                        // create a stream reader and get the response
                        System.IO.StreamReader readStream = new System.IO.StreamReader(responseStream, System.Text.Encoding.UTF8);
                        responseData = readStream.ReadToEnd();
                    }

                }
                // The watch stops only after both using blocks have released the response, so the
                // time covers the full read and the cleanup.
                watch.Stop();
                // clean up
                req = null;
                // The trap follows the cleanup; returning from inside the try still runs the
                // finally block before the caller gets the data.
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.INFO, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, strURL, watch.ElapsedMilliseconds.ToString(), "SUCCESS"));
                return responseData;
            }
            catch (WebException webEx)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, strURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + webEx.Message));
                TextLog.Error("", "WebRequest", "Web Exception ==> " + webEx.Message + ",Trace :" + webEx.StackTrace);
                // A using statement accepts a null resource, so when webEx.Response is null
                // nothing is disposed and "" is returned. The error body is returned directly and
                // never stored in responseData, so the finally log shows an empty response on this
                // path.
                using (WebResponse errorResponse = webEx.Response) return errorResponse != null ? new StreamReader(errorResponse.GetResponseStream()).ReadToEnd() : "";
            }
            catch (Exception ex)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, strURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + ex.Message));
                TextLog.Error("", "WebRequest", "Exception ==> " + ex.Message + ",Trace :" + ex.StackTrace);
                // A non-web failure, such as one from encoding a null body or writing the request
                // stream, returns an empty string with the detail only in the logs.
                return "";
            }
            finally
            {
                // Besides URL and time, the request body is logged in full, so whatever strData
                // holds ends up in the log on every path.
                TextLog.Info("", "WebRequest", watch.ElapsedMilliseconds.ToString() + "|" + strURL);
                TextLog.Info("", "WebRequest", "Request->" + strData);
                TextLog.Info("", "WebRequest", "Response->" + responseData);
            }
        }

        /// <summary>
        /// Performs an HTTP form-encoded Request with POST method
        /// </summary>
        public static string DoRestPostRequestXML(string strURL, string strData, string sender, eTrapHttp TrapId)
        {

            // POST with strData as an already encoded form body such as "a=1&b=x%20y"; nothing
            // here escapes it. Returns the body, the server's error body or an empty string on
            // WebException, and an empty string otherwise.
            string response = "";
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            try
            {
                watch.Start();
                WebRequest req = WebRequest.Create(strURL);
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.DefaultConnectionLimit = ShopConfig.DefaultConnectionLimit;
                if (strURL.Trim().ToLower().StartsWith("https:"))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                req.Method = "POST";
                req.Timeout = HttpTimeout;
                // The form content type tells the server to parse the body as name=value pairs
                // joined by "&".
                req.ContentType = "application/x-www-form-urlencoded";

                // Create Byte array of the data we want to send
                byte[] bits = System.Text.Encoding.UTF8.GetBytes(strData);

                // Set the content length in the request headers
                req.ContentLength = bits.Length;

                // write the data out to the request stream
                System.IO.Stream requestStream = req.GetRequestStream();
                // The same byte-count rule applies as for the XML post: ContentLength and the
                // number of bytes written are both bits.Length.
                requestStream.Write(bits, 0, bits.Length);
                requestStream.Close();

                WebResponse res;
                // Base WebResponse is used, so the status code is not inspected; any status that
                // does not throw simply yields its body.
                res = req.GetResponse();
                StreamReader sr = new StreamReader(res.GetResponseStream());
                response = sr.ReadToEnd();
                watch.Stop();
                sr.Close();
                res.Close();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.INFO, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, strURL, watch.ElapsedMilliseconds.ToString(), "SUCCESS"));
                return response;
            }
            catch (WebException webEx)
            {
                // A WebException here goes to two log categories: first this one, then the general
                // WebRequest category after the trap.
                TextLog.Error("", "UMP_REPORTS", "DoRestPostRequestXML->" + webEx.Message + " Trace " + webEx.StackTrace);
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, strURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + webEx.Message));
                TextLog.Error("", "WebRequest", "Web Exception ==> " + webEx.Message + ",Trace :" + webEx.StackTrace);
                // As in the XML post, the error body is returned directly, so response stays empty
                // for the finally log.
                using (WebResponse errorResponse = webEx.Response) return errorResponse != null ? new StreamReader(errorResponse.GetResponseStream()).ReadToEnd() : "";
            }
            catch (Exception ex)
            {
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, strURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + ex.Message));
                TextLog.Error("", "WebRequest", "Exception ==> " + ex.Message + ",Trace :" + ex.StackTrace);
                return "";
            }
            finally
            {
                // response is assigned only on the success path, so on both failure paths the
                // logged response is empty even when the caller received an error body.
                TextLog.Info("", "WebRequest", watch.ElapsedMilliseconds.ToString() + "|" + strURL);
                TextLog.Info("", "WebRequest", "Request->" + strData);
                TextLog.Info("", "WebRequest", "Response->" + response);
            }
        }

        

        /// <summary>
        /// Performs an HTTP JSON Request with POST method
        /// </summary>
        public static string DoJsonPost(string strURL, string strData, Dictionary<string, string> headDic, string sender, eTrapHttp TrapId)
        {
            // POST whose body is strData with content type text/json, sent after applying caller
            // headers. Returns the body, the server's error body or an empty string on
            // WebException, and an empty string on any other exception.
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            string response = string.Empty;
            try
            {
                watch.Start();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(strURL);
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.DefaultConnectionLimit = ShopConfig.DefaultConnectionLimit;

                if (strURL.Trim().ToLower().StartsWith("https:"))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                req.Method = "POST";
                req.Timeout = HttpTimeout;

                // Header handling matches the GET overloads: a USER_AGENT key of any case sets
                // UserAgent, and the first failing Headers.Add ends the loop without notice.
                if (headDic != null)
                {
                    try
                    {
                        foreach (KeyValuePair<string, string> kvp in headDic)
                        {
                            if (kvp.Key.ToUpper() == "USER_AGENT")
                                req.UserAgent = kvp.Value;

                            req.Headers.Add(kvp.Key, kvp.Value);
                        }
                    }
                    catch { }
                }

                // ContentType is set through its property after the header loop; a Content-Type
                // entry in headDic cannot take its place, because HttpWebRequest rejects that name
                // in Headers.Add, which ends the loop.
                req.ContentType = "text/json";

                // Create Byte array of the data we want to send
                byte[] bits = System.Text.Encoding.UTF8.GetBytes(strData);

                // Set the content length in the request headers
                req.ContentLength = bits.Length;

                // write the data out to the request stream
                System.IO.Stream requestStream = req.GetRequestStream();
                // bits.Length bytes are written, matching ContentLength; closing the stream then
                // completes the body before GetResponse.
                requestStream.Write(bits, 0, bits.Length);
                requestStream.Close();

                HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                StreamReader sr = new StreamReader(res.GetResponseStream());
                response = sr.ReadToEnd();
                watch.Stop();
                sr.Close();
                res.Close();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.INFO, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, strURL, watch.ElapsedMilliseconds.ToString(), "SUCCESS"));
                return response;
            }
            catch (WebException webEx)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, strURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + webEx.Message));
                // On an error status the server's body becomes both the return value and the
                // logged response.
                if (webEx.Response != null)
                    using (WebResponse errorResponse = webEx.Response) response = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                TextLog.Error("", "WebRequest", "Web Exception ==> " + webEx.Message + ",Trace :" + webEx.StackTrace);
                return response;
            }
            catch (Exception ex)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, strURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + ex.Message));
                TextLog.Error("", "WebRequest", "Exception ==> " + ex.Message + ",Trace :" + ex.StackTrace);
                // The general-exception result is an empty string, the same as a WebException
                // without a response.
                return "";
            }
            finally
            {
                TextLog.Info("", "WebRequest", watch.ElapsedMilliseconds.ToString() + "|" + strURL);
                TextLog.Info("", "WebRequest", "Request->" + strData);
                TextLog.Info("", "WebRequest", "Response->" + response);
            }
        }

        /// <summary>
        /// Performs an HTTP JSON Request with POST method
        /// </summary>
        public static string DoJsonPostData(string strURL, string strData, Dictionary<string, string> headDic, string sender, eTrapHttp TrapId)
        {
            // Same flow as DoJsonPost but with application/json and different failure results: a
            // WebException without response returns empty, while any other exception returns its
            // message text, which a caller cannot tell apart from a body by type alone.
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            string response = string.Empty;
            try
            {
                watch.Start();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(strURL);
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.DefaultConnectionLimit = ShopConfig.DefaultConnectionLimit;

                if (strURL.Trim().ToLower().StartsWith("https:"))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                req.Method = "POST";
                req.Timeout = HttpTimeout;

                if (headDic != null)
                {
                    try
                    {
                        foreach (KeyValuePair<string, string> kvp in headDic)
                        {
                            if (kvp.Key.ToUpper() == "USER_AGENT")
                                req.UserAgent = kvp.Value;

                            req.Headers.Add(kvp.Key, kvp.Value);
                        }
                    }
                    catch { }
                }

                // The content type here is fixed at application/json; the overload below takes it
                // as a parameter instead.
                req.ContentType = "application/json";

                // Create Byte array of the data we want to send
                byte[] bits = System.Text.Encoding.UTF8.GetBytes(strData);

                // Set the content length in the request headers
                req.ContentLength = bits.Length;

                // write the data out to the request stream
                System.IO.Stream requestStream = req.GetRequestStream();
                requestStream.Write(bits, 0, bits.Length);
                requestStream.Close();

                HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                StreamReader sr = new StreamReader(res.GetResponseStream());
                response = sr.ReadToEnd();
                watch.Stop();
                sr.Close();
                res.Close();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.INFO, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, strURL, watch.ElapsedMilliseconds.ToString(), "SUCCESS"));
                return response;
            }
            catch (WebException webEx)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, strURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + webEx.Message));
                // The WebException is logged under its own category and before the error body is
                // read, whereas the other methods log after.
                TextLog.Error("", "ServiceActions::RuleUpdateAPI", "Web Exception ==> " + webEx.Message + ",Trace :" + webEx.StackTrace);
                if (webEx.Response != null)
                    using (WebResponse errorResponse = webEx.Response) response = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                return response;
            }
            catch (Exception ex)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, strURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + ex.Message));
                TextLog.Error("", "WebRequest", "Exception ==> " + ex.Message + ",Trace :" + ex.StackTrace);
                // Returning the message means the finally log still shows an empty response, since
                // response was never assigned on this path.
                return ex.Message;
            }
            finally
            {
                TextLog.Info("", "WebRequest", watch.ElapsedMilliseconds.ToString() + "|" + strURL);
                TextLog.Info("", "WebRequest", "Request->" + strData);
                TextLog.Info("", "WebRequest", "Response->" + response);
            }
        }

        /// <summary>
        /// Performs an HTTP Request with POST method and the given content type
        /// </summary>
        public static string DoJsonPostData(string strURL, string strData, Dictionary<string, string> headDic, string contentType, string sender, eTrapHttp TrapId)
        {
            // General form of the JSON post where the caller picks the content type, for example
            // "application/xml; charset=utf-8"; the body is still encoded as UTF-8 whatever
            // charset the type names. Failure results match the fixed-type overload.
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            string response = string.Empty;
            try
            {
                watch.Start();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(strURL);
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.DefaultConnectionLimit = ShopConfig.DefaultConnectionLimit;

                if (strURL.Trim().ToLower().StartsWith("https:"))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                req.Method = "POST";
                req.Timeout = HttpTimeout;

                if (headDic != null)
                {
                    try
                    {
                        foreach (KeyValuePair<string, string> kvp in headDic)
                        {
                            if (kvp.Key.ToUpper() == "USER_AGENT")
                                req.UserAgent = kvp.Value;

                            req.Headers.Add(kvp.Key, kvp.Value);
                        }
                    }
                    catch { }
                }

                // Set after the header loop, so the parameter alone decides the Content-Type
                // header sent.
                req.ContentType = contentType;

                // Create Byte array of the data we want to send
                byte[] bits = System.Text.Encoding.UTF8.GetBytes(strData);

                // Set the content length in the request headers
                req.ContentLength = bits.Length;

                // write the data out to the request stream
                System.IO.Stream requestStream = req.GetRequestStream();
                requestStream.Write(bits, 0, bits.Length);
                requestStream.Close();

                HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                StreamReader sr = new StreamReader(res.GetResponseStream());
                response = sr.ReadToEnd();
                watch.Stop();
                sr.Close();
                res.Close();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.INFO, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, strURL, watch.ElapsedMilliseconds.ToString(), "SUCCESS"));
                return response;
            }
            catch (WebException webEx)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, strURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + webEx.Message));
                TextLog.Error("", "WebRequest", "Web Exception ==> " + webEx.Message + ",Trace :" + webEx.StackTrace);
                // The error body read here is also what the finally block logs as the response.
                if (webEx.Response != null)
                    using (WebResponse errorResponse = webEx.Response) response = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                return response;
            }
            catch (Exception ex)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, strURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + ex.Message));
                TextLog.Error("", "WebRequest", "Exception ==> " + ex.Message + ",Trace :" + ex.StackTrace);
                // The caller receives the bare exception message, while the finally log shows an
                // empty response.
                return ex.Message;
            }
            finally
            {
                TextLog.Info("", "WebRequest", watch.ElapsedMilliseconds.ToString() + "|" + strURL);
                TextLog.Info("", "WebRequest", "Request->" + strData);
                TextLog.Info("", "WebRequest", "Response->" + response);
            }
        }

        /// <summary>
        /// Performs an HTTP JSON Request with PUT method
        /// </summary>
        public static string DoJsonPutData(string strURL, string strData, Dictionary<string, string> headDic, string sender, eTrapHttp TrapId)
        {
            // PUT with a JSON body; otherwise the same steps and the same failure results as
            // DoJsonPostData.
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            string response = string.Empty;
            try
            {
                watch.Start();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(strURL);
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.DefaultConnectionLimit = ShopConfig.DefaultConnectionLimit;

                if (strURL.Trim().ToLower().StartsWith("https:"))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                req.Method = "PUT";
                req.Timeout = HttpTimeout;
                // This reads HttpTimeout a second time, which repeats the configuration lookup, so
                // the logged value can differ from the one just set on the request if the setting
                // changed in between.
                TextLog.Info("", "ServiceActions::RuleUpdateAPI", "HTTPTIME " + HttpTimeout);

                if (headDic != null)
                {
                    try
                    {
                        foreach (KeyValuePair<string, string> kvp in headDic)
                        {
                            if (kvp.Key.ToUpper() == "USER_AGENT")
                                req.UserAgent = kvp.Value;

                            req.Headers.Add(kvp.Key, kvp.Value);
                        }
                    }
                    catch { }
                }

                // application/json is set after the header loop, as in the POST variants.
                req.ContentType = "application/json";

                // Create Byte array of the data we want to send
                byte[] bits = System.Text.Encoding.UTF8.GetBytes(strData);

                // Set the content length in the request headers
                req.ContentLength = bits.Length;

                // write the data out to the request stream
                System.IO.Stream requestStream = req.GetRequestStream();
                requestStream.Write(bits, 0, bits.Length);
                requestStream.Close();

                HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                StreamReader sr = new StreamReader(res.GetResponseStream());
                response = sr.ReadToEnd();
                watch.Stop();
                sr.Close();
                res.Close();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.INFO, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, strURL, watch.ElapsedMilliseconds.ToString(), "SUCCESS"));
                return response;
            }
            catch (WebException webEx)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, strURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + webEx.Message));
                TextLog.Error("", "WebRequest", "Web Exception ==> " + webEx.Message + ",Trace :" + webEx.StackTrace);
                if (webEx.Response != null)
                    using (WebResponse errorResponse = webEx.Response) response = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                // On an error status the server's body is returned; without a response the empty
                // initial value is returned.
                return response;
            }
            catch (Exception ex)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, strURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + ex.Message));
                TextLog.Error("", "WebRequest", "Exception ==> " + ex.Message + ",Trace :" + ex.StackTrace);
                // Any other exception returns its message text, as in DoJsonPostData.
                return ex.Message;
            }
            finally
            {
                TextLog.Info("", "WebRequest", watch.ElapsedMilliseconds.ToString() + "|" + strURL);
                TextLog.Info("", "WebRequest", "Request->" + strData);
                TextLog.Info("", "WebRequest", "Response->" + response);
            }
        }

        /// <summary>
        /// Performs an HTTP Request with GET method
        /// </summary>
        public static string DoJsonGetData(string sURL, Dictionary<string, string> headDic, string sender, eTrapHttp TrapId)
        {
            // GET with caller headers that always falls through to a single return after the
            // finally block. Results: the body, the server's error body, an empty string for a
            // WebException without response, or "ERROR:" plus the message for other exceptions.
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            string response = string.Empty;
            try
            {
                watch.Start();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(sURL);
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.DefaultConnectionLimit = ShopConfig.DefaultConnectionLimit;

                if (sURL.Trim().ToLower().StartsWith("https:"))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                req.Method = "GET";
                req.Timeout = HttpTimeout;

                if (headDic != null)
                {
                    try
                    {
                        foreach (KeyValuePair<string, string> kvp in headDic)
                        {
                            if (kvp.Key.ToUpper() == "USER_AGENT")
                                req.UserAgent = kvp.Value;

                            req.Headers.Add(kvp.Key, kvp.Value);
                        }
                    }
                    catch { }
                }
                
                // Any header entries added before a failing Headers.Add were applied; the request
                // goes out with those.
                HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                StreamReader sr = new StreamReader(res.GetResponseStream());
                response = sr.ReadToEnd();
                watch.Stop();
                // The success trap is sent before the reader and response are closed; the time is
                // unaffected because the watch has already stopped.
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.INFO, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "SUCCESS"));
                req = null;
                sr.Close();
                res.Close();
                res = null;
                sr = null;
            }
            catch (WebException webEx)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + webEx.Message));
                // The error body replaces the empty initial value; no marker is added, so a server
                // error body looks like an ordinary result.
                if (webEx.Response != null)
                    using (WebResponse errorResponse = webEx.Response) response = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                TextLog.Error("", "WebRequest", "Web Exception ==> " + webEx.Message + ",Trace :" + webEx.StackTrace);
            }
            catch (Exception ex)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + ex.Message));
                // The marker here is "ERROR:" in capitals with no space, unlike the "Error: " text
                // of the string Do overload, so callers must check for the exact prefix of the
                // method they call.
                response = "ERROR:" + ex.Message;
                TextLog.Error("", "WebRequest", "Exception ==> " + ex.Message + ",Trace :" + ex.StackTrace);
            }
            finally
            {
                TextLog.Info("", "WebRequest", watch.ElapsedMilliseconds.ToString() + "|" + sURL);
                TextLog.Info("", "WebRequest", "Response->" + response);
            }
            // Reached on every path, since none of the blocks above returns early.
            return response;
        }

        /// <summary>
        /// Sends a request with any method name and the caller's headers but no body, such as
        /// DELETE or HEAD. Returns the body, the server's error body or an empty string on
        /// WebException, and the bare exception message otherwise.
        /// </summary>
        public static string Do(string sURL, Dictionary<string, string> headDic, string sender, eTrapHttp TrapId, string method)
        {
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            string response = string.Empty;
            try
            {
                watch.Start();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(sURL);
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.DefaultConnectionLimit = ShopConfig.DefaultConnectionLimit;

                if (sURL.Trim().ToLower().StartsWith("https:"))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }

                // An empty or invalid method name makes the Method setter throw ArgumentException,
                // which the general catch turns into its message as the return value. POST or PUT
                // can be given but go out with no body written.
                req.Method = method;
                req.Timeout = HttpTimeout;

                if (headDic != null)
                {
                    try
                    {
                        foreach (KeyValuePair<string, string> kvp in headDic)
                        {
                            if (kvp.Key.ToUpper() == "USER_AGENT")
                                req.UserAgent = kvp.Value;

                            req.Headers.Add(kvp.Key, kvp.Value);
                        }
                    }
                    catch { }
                }

                // For HEAD the server sends no body, so a success yields an empty string,
                // indistinguishable from an empty body.
                HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                StreamReader sr = new StreamReader(res.GetResponseStream());
                response = sr.ReadToEnd();
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.INFO, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "SUCCESS"));
                req = null;
                sr.Close();
                res.Close();
                res = null;
                sr = null;
                return response;
            }
            catch (WebException webEx)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + webEx.Message));
                if (webEx.Response != null)
                    using (WebResponse errorResponse = webEx.Response) response = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                TextLog.Error("", "WebRequest", "Web Exception ==> " + webEx.Message + ",Trace :" + webEx.StackTrace);
                return response;
            }
            catch (Exception ex)
            {
                watch.Stop();
                SNMPMonitor.Send(SNMPCodes.HTTP_GET_TIME, eTrapLevel.ERROR, TrapId.GetHashCode(),
                    TrapList.GetMessageHttp(sender, sURL, watch.ElapsedMilliseconds.ToString(), "Exception>>" + ex.Message));
                // response is assigned before logging so the finally block records the same
                // message the caller gets.
                response = ex.Message;
                TextLog.Error("", "WebRequest", "Exception ==> " + ex.Message + ",Trace :" + ex.StackTrace);
                return response;
            }
            finally
            {
                // Only time, URL and response are logged; this overload has no request body to
                // record.
                TextLog.Info("", "WebRequest", watch.ElapsedMilliseconds.ToString() + "|" + sURL);
                TextLog.Info("", "WebRequest", "Response->" + response);
            }
        }
        #endregion Post Methods

    }
}
