/*
 * Models a payment terminal record that is loaded from and sent to a REST middleware, with
 * JSON-mapped properties that responses are merged into in place. Delete, Refresh and ResetPairing
 * each send one request through the shared Middleware instance and report through a success
 * callback or an onError callback. Two separate one-shot timers call Refresh every
 * POLLING_INTERVAL milliseconds: one until the status leaves the pairing wait, one to report
 * status changes. Each timer keeps polling by re-arming itself after a response or error arrives.
 * StartTransaction stamps a request with this device's key and hands it to a new PaymentRequest,
 * and Dispose stops and releases both timers.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace MelleLia
{
    /// <summary>
    /// Once a polling method has been called, the device owns live timers whose callbacks keep
    /// calling Refresh, and disposing it stops them.
    /// </summary>
    public class Device : IDisposable
    {
        #region Properties
        /// <summary>
        /// Every request path below is built by appending this value to "mellelia/devices/", so it
        /// must be set before Delete, Refresh, ResetPairing or StartTransaction.
        /// </summary>
        [JsonProperty("key")]
        public string DeviceKey { get; set; }

        [JsonProperty("terminal_type")]
        public string TerminalType { get; set; }

        /// <summary>
        /// TimerRegistration compares this against the pairing-wait text, and TimerRefresh compares
        /// it against its value before the poll; both use ordinal, case-sensitive string equality.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// ResetPairing's response overwrites this value and passes it to that method's callback.
        /// </summary>
        [JsonProperty("pairing_code")]
        public string PairingCode { get; set; }

        /// <summary>
        /// Json.NET converts the JSON date string; if a response leaves this key out, the earlier
        /// value is kept.
        /// </summary>
        [JsonProperty("expiration")]
        public DateTime PairingExpiration { get; set; }

        [JsonProperty("settings")]
        public DeviceSettings Settings { get; set; }

        [JsonProperty("terminal_info")]
        public DeviceDetails Details { get; set; }

        [JsonProperty("terminal_config")]
        public TerminalConfig Config { get; set; }
        #endregion

        #region Privates
        /// <summary>
        /// PaymentRequest objects created by StartTransaction use the same instance.
        /// </summary>
        protected Middleware mw;
        /// <summary>
        /// Status-polling timer; null whenever status polling is off.
        /// </summary>
        private System.Threading.Timer _timer = null;
        private bool _runningStatus = false;
        private System.Threading.Timer _timerReg = null;
        /// <summary>
        /// Together with a non-null _timerReg, gates every action in TimerRegistration, so a
        /// response that arrives after polling is switched off does nothing.
        /// </summary>
        private bool _runningReg = false;
        private System.Action<string> _callbackStatus = null;
        private System.Action _callbackReg = null;
        #endregion

        /// <summary>
        /// Used as the dueTime with an infinite period, so each timer fires once; if a response
        /// takes 1 s, polls start about 6 s apart, not at a fixed rate.
        /// </summary>
        const int POLLING_INTERVAL = 5000;
        private bool disposed = false;

        #region Constructor
        public Device(Middleware middleware)
        {
            this.mw = middleware;
            _runningReg = false;
            _runningStatus = false;
        }
        #endregion

        #region Delete
        public void Delete(System.Action callback, System.Action<MiddlewareException> onError)
        {
            try
            {
                // Errors reach onError either way: through the error callback, or through the
                // catch below if RestDelete throws a MiddlewareException synchronously.
                mw.RestDelete("mellelia/devices/" + DeviceKey, 
                    x =>
                    {
                        var reader = new StreamReader(x);
                        var response = reader.ReadToEnd();
                        Middleware.Debug(" - received: " + response);
                        // The response body is only logged, not parsed, before the caller is told
                        // the delete finished.
                        callback();
                    },
                    emw =>
                    {
                        onError?.Invoke(emw);
                    });
            }
            catch (MiddlewareException e)
            {
                onError?.Invoke(e);
            }
        }
        #endregion


        /// <summary>
        /// 
        /// </summary>
        /// <param name="callback"></param>
        #region Refresh
        public void Refresh(System.Action<string> callback, System.Action<MiddlewareException> onError = null)
        {
            //get
            mw.RestGet("mellelia/devices/" + DeviceKey,
                x =>
                {
                    var reader = new StreamReader(x);
                    var response = reader.ReadToEnd();
                    Middleware.Debug(" - received: " + response);
                    // PopulateObject overwrites only the properties present in the JSON, so fields
                    // missing from the response keep their earlier values.
                    JsonConvert.PopulateObject(response, this);
                    // The status is passed on only on success; a failed request goes to onError
                    // instead, where the polling chains re-arm their timer.
                    callback(this.Status);
                },
                onError);
        }
        #endregion


        #region ResetPairing
        public void ResetPairing(System.Action<string> callback, System.Action<MiddlewareException> onError)
        {
            // The POST sends no body; the response is merged into this object the same way Refresh
            // does it.
            try
            {
                //post
                mw.RestPost("mellelia/devices/" + DeviceKey + "/reset_pairing", null,
                    x =>
                    {
                        var reader = new StreamReader(x);
                        var response = reader.ReadToEnd();
                        Middleware.Debug(" - received: " + response);
                        JsonConvert.PopulateObject(response, this);
                        callback(this.PairingCode);
                    },
                    emw =>
                    {
                        onError?.Invoke(emw);
                    });

            }
            catch (MiddlewareException e)
            {
                onError?.Invoke(e);
            }
        }
        #endregion

        #region StartTransaction
        /// <summary>
        /// Starts the transaction.
        /// </summary>
        /// <param name="Request">The request.</param>
        /// <param name="onTransactionComplete">The on transaction complete.</param>
        /// <param name="onStatusUpdate">The on status update.</param>
        /// <returns>Payment Request</returns>
        public PaymentRequest StartTransaction( TransactionRequest Request, 
                                                  System.Action<string, TransactionResult> onTransactionComplete,
                                                  System.Action<string> onStatusUpdate)
        {
            // This changes the caller's request object itself, so the same request passed to
            // another device is re-stamped with that device's key.
            Request.DeviceKey = this.DeviceKey;

            PaymentRequest p = new PaymentRequest(this.mw, Request);
            // The PaymentRequest is returned right after starting, so the caller can hold it while
            // the callbacks arrive later.
            p.StartTransaction(onTransactionComplete, onStatusUpdate, null);

            return p;
        }
        #endregion


        #region OnRegistrationComplete

        /// <summary>
        /// Specify a callback for when device pairing completes.
        /// </summary>
        /// <param name="callback">The callback invoked once the device is no longer waiting for pairing</param>
        public void OnRegistrationComplete(System.Action callback)
        {
            // A null callback means stop; with no timer running there is nothing to stop.
            if (callback == null && _timerReg == null)
                return;

            if (callback == null)
            {
                _runningReg = false;
                _timerReg.Dispose();
                _timerReg = null;
                return;
            }

            // The flag and callback are set before the timer is created, so the first firing sees
            // them.
            _runningReg = true;
            _callbackReg = callback;

            // Create new timer
            _timerReg?.Dispose();
            // Calling this again disposes the previous timer first, so only one registration poll
            // runs at a time.
            _timerReg = new System.Threading.Timer(new System.Threading.TimerCallback(TimerRegistration), null, POLLING_INTERVAL, System.Threading.Timeout.Infinite);
        }

        private void TimerRegistration(Object state)
        {
            Refresh(
                 stat =>{
                   if (_runningReg == true && _timerReg != null)
                   {
                       // Any status other than this exact text counts as paired; for example,
                       // "idle" fires the callback once and ends polling by disposing the timer.
                       if (!stat.Equals("waiting for device pairing"))
                       {
                           _callbackReg();
                           _timerReg.Dispose();
                           _timerReg = null;
                       }
                       else
                       {
                           // Still waiting: re-arm for a single poll POLLING_INTERVAL from now.
                           if (_runningReg == true && _timerReg != null)
                               _timerReg.Change(POLLING_INTERVAL, System.Threading.Timeout.Infinite);
                       }
                   }
               },
               // A failed poll is followed by the next one, as an unfinished pairing is.
               emw =>
               {
                   if (_runningReg == true && _timerReg != null)
                       _timerReg.Change(POLLING_INTERVAL, System.Threading.Timeout.Infinite);
               }
               );
        }
        #endregion

        #region OnStatusChange

        /// <summary>
        /// Specify recurring status updates.
        /// </summary>
        /// <param name="callback">The callback passes along the latest status of the device</param>
        public void OnStatusChange(System.Action<string> callback = null)
        {
            // Stored before the null check, so passing null also clears the stored handler.
            _callbackStatus = callback;
            if (callback == null && _timer == null)
                return;

            // Passing null stops polling and releases the timer.
            if (callback == null)
            {
                _runningStatus = false;
                _timer.Dispose();
                _timer = null;
                return;
            }

            // Calling this again replaces the previous timer, which is disposed first, so only one
            // keeps firing the handler.
            _runningStatus = true;

            // Create new timer
            _timer?.Dispose();
            _timer = new System.Threading.Timer(new System.Threading.TimerCallback(TimerRefresh), null, POLLING_INTERVAL, System.Threading.Timeout.Infinite); 
        }

        private void TimerRefresh(Object state)
        {
            Middleware.Debug("Device.TimerRefresh fired");
            // Captured before Refresh, because Refresh's PopulateObject overwrites Status before
            // the callback runs.
            var oldStatus = this.Status;
            this.Refresh( 
                stat =>{
                    if (_runningStatus == true && _timer != null)
                    {
                        Middleware.Debug("Device.TimerRefresh received: " + stat + " old status: " + oldStatus);
                        // For example, an old status of "idle" and a new one of "busy" calls the
                        // handler with "busy", and the next poll compares against "busy"; an
                        // unchanged status calls nothing.
                        if (!stat.Equals(oldStatus))
                            _callbackStatus(stat);

                        if (_runningStatus == true && _timer != null)
                        {
                            try
                            {
                                // Change throws ObjectDisposedException if the timer was disposed
                                // after the check above; the exception is logged, and polling
                                // stops.
                                _timer.Change(POLLING_INTERVAL, System.Threading.Timeout.Infinite);
                            }
                            catch (Exception ee)
                            {
                                Middleware.Debug("_timer.Change: " + ee.Message);
                            }
                        }
                    }
                },
                // A failed poll is followed by the next one, as an unchanged status is.
                emw =>
                {
                    if (_runningStatus == true && _timer != null)
                        _timer.Change(POLLING_INTERVAL, System.Threading.Timeout.Infinite);
                }
            );
        }
        #endregion

        public string ToJSON()
        {
            // Only the public JSON-mapped properties are written; the middleware, timers and
            // callbacks are not.
            return JsonConvert.SerializeObject(this);
        }

        #region Cleanup Stuff
        private void DisableRegTimer()
        {
            if (_timerReg == null) return;
            // Infinite dueTime and period stop further firings without disposing the timer.
            _timerReg.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }
        private void DisableStatusTimer()
        {
            if (_timer == null) return;
            _timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }
        public void Dispose()
        {
            // Once the timers have been released, later calls return here at once.
            if (disposed)
                return;
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The timers are stopped before the disposed check, so this happens on every call,
            // even a repeated one.
            DisableStatusTimer();
            DisableRegTimer();

            if (disposed == true) return;
            // With no timer left (none created, or each already stopped), disposed stays false,
            // so a later Dispose repeats this work.
            if (_timer == null && _timerReg == null) return;

            // The timers are released but the fields are not set to null; the running flags stay
            // as they were.
            if (_timer != null) _timer.Dispose();
            if (_timerReg != null) _timerReg.Dispose();

            // This is set only after at least one timer was released.
            disposed = true;
        }
        #endregion
    }

    /// <summary>
    /// Nested under "settings"; Json.NET fills it as a separate object when a Device is
    /// deserialized or populated.
    /// </summary>
    public class DeviceSettings
    {
        #region Properties
        /// <summary>
        /// A plain integer from the JSON; no unit is assumed or converted here.
        /// </summary>
        [JsonProperty("timeout")]
        public int Timeout { get; set; }

        [JsonProperty("enable_standalone")]
        public bool EnableStandalone { get; set; }

        [JsonProperty("share_device")]
        public bool ShareDevice { get; set; }
        #endregion
    }

    /// <summary>
    /// Filled from "terminal_info"; all four values are kept as strings, exactly as received.
    /// </summary>
    public class DeviceDetails
    {
        #region Properties
        [JsonProperty("make")]
        public string Make { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("revision")]
        public string Revision { get; set; }

        [JsonProperty("serial")]
        public string Serial { get; set; }
        #endregion
    }

    /// <summary>
    /// Filled from "terminal_config"; each flag defaults to false when its key is missing on first
    /// deserialization.
    /// </summary>
    public class TerminalConfig
    {
        #region Properties
        [JsonProperty("enable_emv")]
        public bool EnableEMV { get; set; }

        [JsonProperty("enable_debit_msr")]
        public bool EnableDebitMSR { get; set; }

        [JsonProperty("tip_adjust")]
        public bool TipAdjustAfterAuth { get; set; }

        [JsonProperty("enable_contactless")]
        public bool EnableContactless { get; set; }
        #endregion
    }
}
