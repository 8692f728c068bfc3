/*
 * Wraps a JSON REST gateway for devices and payment requests, with results and errors returned
 * through callbacks rather than return values. The public load and register methods build a
 * relative path and hand it to RestGet or RestPost, which add the gateway base URL and a fresh
 * signed Authorization header before HTTP sends the request. HTTP writes any body synchronously,
 * then waits for the response asynchronously and passes its stream to the caller's callback.
 * Failures at any stage are turned into MiddlewareException and delivered to the onError action
 * instead of being thrown to the caller. LoadDevices is the one method that blocks, paging through
 * results until the reported total is reached.
 */
namespace MelleLia
{
    using System;
    using System.Text;
    using Newtonsoft.Json;
    using System.Security.Cryptography;
    using System.Net;
    using System.IO;
    using Newtonsoft.Json.Linq;
    using System.Linq;
    using System.Collections.Generic;
    using System.Threading;
    /// <summary>
    /// Holds the credentials and chosen host for every request; they are set once in the
    /// constructor and read by BuildAuthHeader and BuildURL.
    /// </summary>
    public class Middleware
    {
        /// <summary>
        /// The API key goes into the Authorization header both as plain text and inside the hash
        /// input, so it must match the value the gateway holds.
        /// </summary>
        private string key;
        private string pin;
        /// <summary>
        /// Only ever holds a hostname that passed the constructor's whitelist, so BuildURL can rely
        /// on it being one of those values.
        /// </summary>
        private string gateway;
        /// <summary>
        /// Both credentials are stored before they are checked, and a null apiKey or pin fails on
        /// Length with a NullReferenceException rather than a MiddlewareException.
        /// </summary>
        public Middleware(string apiKey, string pin, string host = "api.mellelia.io")
        {
            this.key = apiKey;
            this.pin = pin;
            // The key must be exactly 32 characters; a 31- or 33-character key is refused before
            // any network call is made.
            if (this.key.Length != 32)
            {
                throw new MiddlewareException("Invalid API Key");
            }
            if (pin.Length == 0)
            {
                throw new MiddlewareException("An API Pin is required");
            }
            // The host is matched as an exact, case-sensitive string against a fixed list;
            // anything else, including a full URL or a host with a port, throws.
            switch (host)
            {
                case "api.mellelia.io":
                case "www.usaepay.com":
                case "secure.usaepay.com":
                case "usaepay.com":
                case "www-01.usaepay.com":
                case "www-02.usaepay.com":
                case "www-03.usaepay.com":
                case "www-04.usaepay.com":
                case "sandbox.usaepay.com":
                case "www-stage.usaepay.com":
                case "www-stage.sb.usaepay.com":
                case "sandbox.approvalcode.com":
                case "secure.approvalcode.com":
                case "sandbox.axiaepay.com":
                case "secure.axiaepay.com":
                case "secure2.axiaepay.com":
                case "sandbox.axiatech.com":
                case "secure.axiatech.com":
                case "secure-02.axiatech.com":
                case "sandbox.banquest.cc":
                case "secure.banquest.cc":
                case "secure-02.banquest.cc":
                case "sandbox.chargeitpro.com":
                case "secure.chargeitpro.com":
                case "secure2.chargeitpro.com":
                case "test.completegateway.com":
                case "secure.completegateway.com":
                case "alt.completegateway.com":
                case "sandbox.ebizcharge.com":
                case "secure.ebizcharge.com":
                case "secure2.ebizcharge.com":
                case "secure.elitepaymentprocessing.com":
                case "sandbox.emerchantgateway.com":
                case "emerchantgateway.net":
                case "www.emerchantgateway.net":
                case "secure.emerchantgateway.com":
                case "sandbox.emsmobilepay.com":
                case "secure.emsmobilepay.com":
                case "secure-02.emsmobilepay.com":
                case "evopostestbox.com":
                case "evoposportal.com":
                case "evoposportal-backup.com":
                case "sandbox.fidelipay.com":
                case "secure.fidelipay.com":
                case "secure2.fidelipay.com":
                case "sandbox.firstaccept.net":
                case "secure.firstaccept.net":
                case "secure-02.firstaccept.net":
                case "goastro.com":
                case "b.goastro.com":
                case "sandbox.gravitylink.net":
                case "gravitylink.net":
                case "gateway.gravitylink.net":
                case "alt.gravitylink.net":
                case "sandbox.groovv.com":
                case "secure.groovv.com":
                case "secure-02.groovv.com":
                case "sandbox.healpay.com":
                case "secure.healpay.com":
                case "secure-02.healpay.com":
                case "secure.moneygatepayments.com":
                case "www-02.moneygatepayments.com":
                case "sandbox.moneygatepayments.com":
                case "sandbox.newtekecommerce.com":
                case "secure.newtekecommerce.com":
                case "secure.paidyet.com":
                case "secure2.paidyet.com":
                case "tst-axisgwy.payprin.com":
                case "axisgwy.payprin.com":
                case "sandbox.payrixgateway.com":
                case "secure.payrixgateway.com":
                case "secure-02.payrixgateway.com":
                case "sandbox.payrover.com":
                case "gateway.payrover.com":
                case "sandbox.premiercharge.com":
                case "secure.premiercharge.com":
                case "premiercharge.net":
                case "sandbox.quiqpayments.com":
                case "secure.quiqpayments.com":
                case "secure-02.quiqpayments.com":
                case "secure-03.quiqpayments.com":
                case "uevtermsandbox.repayonline.com":
                case "uevterm.repayonline.com":
                case "demo.securebillpay.net":
                case "vterm.securebillpay.net":
                case "vterm2.securebillpay.net":
                case "secure.simplyswipeit.com":
                case "secure2.simplyswipeit.com":
                case "vterm.trustfunds.us.com":
                case "vterm2.trustfunds.us.com":
                case "sandbox.vaultgateway.com":
                case "secure.vaultgateway.com":
                case "secure2.vaultgateway.com":
                    {
                        this.gateway = host;
                        break;
                    }
                default:
                    {
                        throw new MiddlewareException("Invalid gateway hostname");
                    }
            }
        }


        #region Device

        /// <summary>
        /// Load a device by its key
        /// </summary>
        /// <param name="DeviceKey">Device's key value</param>
        /// <param name="callback">A callback with a Device object</param>
        /// <param name="onError">Called if there's an error during execution</param>        
        public void LoadDeviceByKey(string DeviceKey, Action<Device> callback, Action<MiddlewareException> onError = null)
        {
            try
            {
                if (DeviceKey == null)
                {
                    throw new MiddlewareException("DeviceKey is required");
                }
                // The key is appended to the path without encoding, so the result is the single
                // object at mellelia/devices/{key}.
                RestGet("mellelia/devices/" + DeviceKey, (x) =>
                   {
                       try
                       {
                           using (StreamReader sr = new StreamReader(x))
                           {
                               string content = sr.ReadToEnd();
                               Debug(" - received: " + content);
                               Device device = new Device(this);
                               // The object is built with this Middleware passed in and then
                               // filled from the JSON, so the Device keeps a link back to this
                               // instance.
                               JsonConvert.PopulateObject(content, device);
                               callback?.Invoke(device);
                           }
                       }
                       catch (MiddlewareException ex)
                       {
                           onError?.Invoke(ex);
                       }
                   }, (emw) =>
                   {
                       onError?.Invoke(emw);
                   });
            }
            catch (MiddlewareException ex)
            {
                onError?.Invoke(ex);
            }
        }

        /// <summary>
        /// Load devices
        /// </summary>
        /// <param name="callback">Callback.</param>
        /// <param name="onError">On error.</param>
        public void LoadDevices(Action<Device> callback, Action<MiddlewareException> onError = null)
        {
            try
            {
                // Turns the asynchronous RestGet into one blocking step per page; the loop waits
                // on it before working out the next offset.
                ManualResetEvent getDevicesDone = new ManualResetEvent(false);
                // Starting total at 1 guarantees the first request is made; the real total
                // replaces it once the first page arrives.
                int processed = 0, total = 1, offset = 0;
                while (processed < total)
                {
                    RestGet("mellelia/devices?offset=" + offset,
                            (x) =>
                            {
                                try
                                {
                                    using (StreamReader sr = new StreamReader(x))
                                    {
                                        string content = sr.ReadToEnd();
                                        Debug(" - received: " + content);
                                        JObject response = JObject.Parse(content);
                                        // Each element of the data array becomes its own Device
                                        // and is passed to the callback as soon as it is parsed,
                                        // before the page is finished.
                                        List<JToken> data = response["data"].Children().ToList();
                                        foreach (JToken child in data)
                                        {
                                            Device device = new Device(this);
                                            JsonConvert.PopulateObject(child.ToString(), device);
                                            callback?.Invoke(device);
                                            processed++;
                                        }
                                        // Example: with a total of 250 and pages of 100, offsets
                                        // go 0, 100, 200, and after the third page processed
                                        // reaches 250 and the loop ends.
                                        total = response.Value<int>("total");
                                        offset += data.Count;
                                        // Set only after processed, total and offset are updated,
                                        // so the waiting loop sees the new values when it wakes.
                                        getDevicesDone.Set();
                                    }
                                }
                                // this also means the process is
                                // considering as done
                                catch (MiddlewareException ex)
                                {
                                    // Forcing processed to equal total ends the paging loop after
                                    // this error instead of requesting further pages.
                                    processed = total;
                                    getDevicesDone.Set();
                                    onError?.Invoke(ex);
                                }
                            },
                            (emw) =>
                            {
                                processed = total;
                                getDevicesDone.Set();
                                onError?.Invoke(emw);
                            }
                           );
                    // Blocks the calling thread until one of the handlers signals; a JSON error in
                    // the page is caught by HTTP and routed to the error handler below, which also
                    // signals.
                    getDevicesDone.WaitOne();
                    // Resetting makes the next iteration wait for its own response instead of
                    // passing straight through on the previous signal.
                    getDevicesDone.Reset();
                }
            }
            catch (MiddlewareException ex)
            {
                onError?.Invoke(ex);
            }
        }

        /// <summary>
        /// Registers a device, using the 
        /// supplied registration type and
        /// the terminal device name supplied
        /// </summary>
        /// <param name="TerminalName">Terminal name.</param>
        /// <param name="RegistrationType">Registration type.</param>
        public void RegisterDevice(string TerminalName, Action<Device> callback, Action<MiddlewareException> onError, string RegistrationType = "standalone")
        {
            // Serialized by HTTP into a JSON body with the property names device_name and
            // registration_type exactly as written here.
            var data = new
            {
                device_name = TerminalName,
                registration_type = RegistrationType
            };
            RestPost("mellelia/devices", data,
                     (x) =>
                     {
                         try
                         {
                             string content = new StreamReader(x).ReadToEnd();
                             Debug(" - received: " + content);
                             Device device = new Device(this);
                             JsonConvert.PopulateObject(content, device);
                             callback(device);
                         }
                         catch (MiddlewareException ex)
                         {
                             onError?.Invoke(ex);
                         }
                     },
                     (emw) =>
                     {
                         onError?.Invoke(emw);
                     });
        }
        #endregion

        #region PaymentRequest
        public void LoadPaymentRequestByKey(string RequestKey, Action<PaymentRequest> callback, Action<MiddlewareException> onError = null)
        {
            try
            {
                if (RequestKey == null)
                {
                    throw new MiddlewareException("RequestKey is required");
                }
                // Loading is delegated to the new object's Refresh, which receives the same
                // callback and error handler.
                PaymentRequest pr = new PaymentRequest(this) { RequestKey = RequestKey };
                pr.Refresh(callback, onError);
            }
            catch (MiddlewareException mwe)
            {
                onError?.Invoke(mwe);
            }
        }

        #endregion

        #region Bunch o'methods!
        /// <summary>
        /// Each call makes a new nonce, so no two requests carry the same header.
        /// </summary>
        protected string BuildAuthHeader()
        {
            string nonce = Guid.NewGuid().ToString();
            // The hash covers key, nonce and pin concatenated in that order; the pin itself never
            // appears in the header.
            string apikeyHash = GenerateHash(key + nonce + pin);
            // Example shape: key, a colon, then s2/, the nonce, a slash and the 64-character hash,
            // giving key:s2/{nonce}/{hash}.
            string apihash = key + ":" + "s2/" + nonce + "/" + apikeyHash;
            // The combined string is Base64-encoded and prefixed with Basic, matching the usual
            // Basic authentication layout with the key as the user name.
            apihash = "Basic " + Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(apihash));
            return apihash;
        }

        /// <summary>
        /// Returns the SHA-256 digest as lowercase hex; 32 digest bytes at two digits each always
        /// give 64 characters.
        /// </summary>
        private static string GenerateHash(string input)
        {
            var hashBytes = SHA256.Create().ComputeHash(System.Text.Encoding.Default.GetBytes(input));
            var sb = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
                sb.Append(hashBytes[i].ToString("x2"));
            }
            return sb.ToString();
        }

        protected string BuildURL(string uri)
        {
            string url = "https://" + gateway + "/api/v2/" + uri;
            Debug(" - Endpoint: " + url);
            return url;
        }

        /// <summary>
        /// The body, when present, is written synchronously on the calling thread, while the
        /// response is received asynchronously and the callback runs when it completes.
        /// </summary>
        protected static void HTTP(string url, string auth, string method, object data, Action<Stream> callback, Action<MiddlewareException> onError)
        {
            try
            {
                var request = WebRequest.Create(url);
                request.Method = method;
                request.ContentType = " application/json;charset=utf-8";
                request.Headers["Authorization"] = auth;
                if (data != null)
                {
                    var payload = JsonConvert.SerializeObject(data);
                    Debug(" - sending: " + payload);
                    byte[] byteArray = new UTF8Encoding().GetBytes(payload);
                    // ContentLength must be set before GetRequestStream is called; it is the UTF-8
                    // byte count, which differs from the character count for non-ASCII text.
                    request.ContentLength = byteArray.Length;
                    using (Stream dataStream = request.GetRequestStream())
                    {
                        dataStream.Write(byteArray, 0, byteArray.Length);
                    }

                }
                // Returns at once; errors raised after this point reach onError only through the
                // handlers inside this lambda.
                request.BeginGetResponse((x) =>
                                         {
                                             try
                                             {
                                                 // The response and its stream are disposed when the
                                                 // callback returns, so a callback must read the
                                                 // stream completely before returning.
                                                 using (var response = request.EndGetResponse(x))
                                                 {
                                                     callback?.Invoke(response.GetResponseStream());
                                                 }
                                             }
                                             catch (WebException ex)
                                             {
                                                 // A WebException here usually means a non-success
                                                 // HTTP status, whose body may carry the gateway's
                                                 // own error details.
                                                 HandleWebException(method, ex, onError);
                                             }
                                             catch (Exception ex)
                                             {
                                                 // A reply the callback cannot handle, such as
                                                 // malformed JSON, also ends in onError.
                                                 Debug(" # " + method + "() Exception: " + ex.Message);
                                                 onError?.Invoke(new MiddlewareException("Error communicating with gateway", ex));
                                             }
                                         }, null);
            }
            catch (WebException exw)
            {
                HandleWebException(method, exw, onError);
            }
            catch (Exception ex)
            {
                Debug(" # " + method + "() Exception: " + ex.Message);
                onError?.Invoke(new MiddlewareException("Error communicating with gateway", ex));
            }
        }

        /// <summary>
        /// Throws and catches its own MiddlewareException so each of its three outcomes ends in a
        /// single onError call.
        /// </summary>
        private static void HandleWebException(string method, WebException exw, Action<MiddlewareException> onError)
        {
            try
            {
                // Without a response, as with a DNS or connection failure, the body is empty and
                // the code falls through to the message checks.
                string responseBody = exw.Response != null
                    ? new StreamReader(exw.Response.GetResponseStream()).ReadToEnd()
                    : string.Empty;
                // A substring test, so any body containing the word errorcode is parsed as the
                // error object.
                if (responseBody.Contains("errorcode"))
                {
                    var response = JsonConvert.DeserializeAnonymousType(responseBody, new
                    {
                        error = "",
                        errorcode = ""
                    });
                    // Example: a body {"error":"Card declined","errorcode":"10"} yields Message
                    // Card declined and ErrorCode 10.
                    throw new MiddlewareException(response.error) { ErrorCode = response.errorcode };
                }
                Debug(" - server responded: " + responseBody);
                string httpError = exw.Message;
                // Compared as exact English text, so a 401 is recognised only when the framework's
                // message matches this string.
                if (httpError == "The remote server returned an error: (401) Unauthorized.")
                {
                    throw new MiddlewareException("Invalid api key or pin");
                }
                else
                {
                    Debug(" # " + method + "() WebException: " + exw.Message);
                    throw new MiddlewareException("Error communicating with gateway", exw);
                }
            }
            catch (MiddlewareException ex)
            {
                onError?.Invoke(ex);
            }
        }


        /// <summary>
        /// Each of these four helpers differs only in the HTTP verb and whether a body is sent; GET
        /// and DELETE always pass null data.
        /// </summary>
        public void RestPost(string uri, object data, Action<Stream> callback, Action<MiddlewareException> onError = null)
        {
            HTTP(BuildURL(uri), BuildAuthHeader(), "POST", data, callback, onError);
        }

        public void RestPut(string uri, object data, Action<Stream> callback, Action<MiddlewareException> onError = null)
        {
            HTTP(BuildURL(uri), BuildAuthHeader(), "PUT", data, callback, onError);
        }

        public void RestGet(string uri, Action<Stream> callback, Action<MiddlewareException> onError = null)
        {
            HTTP(BuildURL(uri), BuildAuthHeader(), "GET", null, callback, onError);
        }

        public void RestDelete(string uri, Action<Stream> callback, Action<MiddlewareException> onError = null)
        {
            HTTP(BuildURL(uri), BuildAuthHeader(), "DELETE", null, callback, onError);
        }



        internal protected static void Debug(string message)
        {
        }
        #endregion

    }

    /// <summary>
    /// Carries an optional ErrorCode beside the message; it is set only when the gateway's error
    /// body contains an errorcode field.
    /// </summary>
    [Serializable()]
    public class MiddlewareException : Exception
    {
        private string _ErrorCode;

        public string ErrorCode
        {
            get
            {
                return _ErrorCode;
            }
            set
            {
                _ErrorCode = value;
            }
        }

        public MiddlewareException() : base() { }
        public MiddlewareException(string message) : base(message) { }
        public MiddlewareException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Restores ErrorCode from the _ErrorCode entry, which must match the name written in
        /// GetObjectData.
        /// </summary>
        protected MiddlewareException(System.Runtime.Serialization.SerializationInfo info,
                     System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
            if (info != null)
                _ErrorCode = info.GetString("_ErrorCode");

        }

        /// <summary>
        /// Adds ErrorCode to the serialized data so it survives serialization along with the base
        /// exception fields.
        /// </summary>
        public override void GetObjectData
            (System.Runtime.Serialization.SerializationInfo info,
             System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            if (info != null)
                info.AddValue("_ErrorCode", _ErrorCode);

        }

    }

}
