/*
 * Drives a card payment through the middleware's REST interface. StartTransaction posts the
 * TransactionRequest and fills this object from the JSON reply. It then arms a one-shot timer that
 * polls the request by its key. Each poll repopulates RequestKey, Status and Result and reports
 * status changes. The timer is re-armed until a result arrives outside signature capture, Timeout
 * elapses, or CancelTransaction deletes the request. The callbacks and start time are stored only
 * once the post succeeds, and polling depends on them. Refresh fetches the same resource once,
 * without polling.
 */
using Newtonsoft.Json;
using System.IO;
using System;
using System.Threading;

namespace MelleLia
{
    /// <summary>
    /// Implements a PaymentRequest transaction.
    /// </summary>
    public class PaymentRequest
    {
        /// <summary>
        /// Used as the due time of a one-shot timer that is re-armed only after each reply is
        /// handled, so the next poll starts 1000 ms after the previous one finished and polls never
        /// overlap.
        /// </summary>
        private const int POLLING_INTERVAL = 1000;      //  How often to poll the PR for updates after sending it out

        protected Middleware mw;
        private bool _running;
        private System.DateTime _startTime;
        protected TransactionRequest TransactionRequest;
        private Timer _timer;
        private Action<string> _onStatusUpdate;
        private Action<string, TransactionResult> _onTransactionComplete;
        private Action<MiddlewareException> _onError;

        [JsonProperty("key")]
        public string RequestKey { get; set; }
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("transaction")]
        public TransactionResult Result { get; set; }

        /// <summary>
        /// Seconds of polling allowed, measured from the successful post; TimerRefresh compares
        /// whole elapsed seconds against it.
        /// </summary>
        public int Timeout = 300;
        
        public PaymentRequest(Middleware middleware, TransactionRequest Request)
        {
            mw = middleware;
            TransactionRequest = Request;
            _running = false;

            // Timeout is still 300 here, so the default request timeout of 298 passes unchanged
            // (300 < 300 is false); a request timeout of 299 gives 300 < 301 and is lowered to
            // 298, keeping the device timeout at least 2 seconds below the polling limit.
            if (Timeout < TransactionRequest.Timeout + 2)
                TransactionRequest.Timeout = Timeout - 2;
        }

        internal PaymentRequest(Middleware middleware)
        {
            mw = middleware;
            TransactionRequest = null;
            _running = false;
        }
        
        /// <summary>
        /// Refreshes the PaymentRequest from the servers. This is useful, for example, if you newly need the Result value
        /// and don&apos;t have it stored.
        /// </summary>
        public void Refresh(Action<PaymentRequest> callback, Action<MiddlewareException> onError = null)
        {
            try
            {
                mw.RestGet("mellelia/payrequests/" + RequestKey, (x) =>
                {
                    using (StreamReader sr = new StreamReader(x))
                    {
                        string response = sr.ReadToEnd();
                        Middleware.Debug(" - received: " + response);
                        // PopulateObject overwrites only the properties present in the reply (key,
                        // status, transaction) and leaves the rest of this object as it was.
                        JsonConvert.PopulateObject(response, this);
                        callback(this);
                    }
                }, (emw) => { if (onError != null) onError(emw); });
            }
            catch (MiddlewareException emw)
            {
                if (onError != null) onError(emw);
            }
        }

        /// <summary>
        /// Begins processing the PaymentRequest on the device, sending status update messages along the way.
        /// </summary>
        public void StartTransaction(Action<string, TransactionResult> onTransactionComplete, Action<string> onStatusUpdate, Action<MiddlewareException> onError = null)
        {
            try
            {
                // These guards throw inside the try, so a second start is reported through onError
                // rather than escaping to the caller.
                if (_running)
                    throw new MiddlewareException("Payment request already started");
                if (Result != null)
                    throw new MiddlewareException("Payment already procesed");
                // Set before the post is sent, so a second call made while the post is still
                // pending is rejected.
                _running = true;
                mw.RestPost("mellelia/payrequests", TransactionRequest, (x) =>
                {
                    string response = new StreamReader(x).ReadToEnd();

                    Middleware.Debug(" - received: " + response);
                    JsonConvert.PopulateObject(response, this);

                    if (onStatusUpdate != null) onStatusUpdate("sending transaction to terminal");
                    _onStatusUpdate = onStatusUpdate;
                    _onTransactionComplete = onTransactionComplete;
                    _onError = onError;
                    _startTime = DateTime.Now;
                    // A period of Infinite makes the timer fire once; TimerRefresh re-arms it
                    // after each reply.
                    _timer = new Timer(TimerRefresh, null, POLLING_INTERVAL, System.Threading.Timeout.Infinite);
                }, (emw) => { if (onError != null) onError(emw); });
            }
            catch (MiddlewareException emw)
            {
                if (onError != null) onError(emw);
            }
        }

        public void CancelTransaction(Action<string> callback, Action<MiddlewareException> onError = null)
        {
            // The timer is stopped before the running check, so polling stops even when the method
            // then throws. Clearing _running keeps a poll still in flight from re-arming it.
            if (_timer != null)
                _timer.Dispose();
            // Unlike the other methods, this exception is not caught here and reaches the caller.
            if (!_running)
                throw new MiddlewareException("Payment request not running");
            _running = false;
            mw.RestDelete("mellelia/payrequests/" + RequestKey, (x) =>
            {
                new StreamReader(x).ReadToEnd();
                // The server's last status is replaced with a local message before the callback
                // runs.
                Status = "Transaction cancelled";
                callback(Status);
            }, (emw) => { if (onError != null) onError(emw); });
        }

        private void TimerRefresh(Object state)
        {
            Middleware.Debug("TimerRefresh " + (int)DateTime.Now.Subtract(_startTime).TotalSeconds + "s of " + Timeout + "s");
            // Example: with Timeout 300, a poll at 301 seconds stops polling and reports
            // completion with a null result.
            if (DateTime.Now.Subtract(_startTime).TotalSeconds > Timeout)
            {
                _running = false;
                _timer.Dispose();
                Middleware.Debug("timeout hit");
                _onTransactionComplete("timeout waiting for payment to complete", null);
                return;
            }
            // A failed poll calls the stored error handler and does not re-arm the timer, so
            // polling stops.
            mw.RestGet("mellelia/payrequests/" + RequestKey, (x) =>
            {
                string response = new StreamReader(x).ReadToEnd();
                string oldstatus = Status;
                Middleware.Debug(" - received: " + response);
                JsonConvert.PopulateObject(response, this);
                if (Result != null && !Status.Equals("capturing signature"))       // We only concerned about this being finished if we don't have to wait on a signature to complete
                {
                    _running = false;
                    _timer.Dispose();
                    _onTransactionComplete(Status, Result);
                    return;
                }
                else if (!Status.Equals(oldstatus))
                    _onStatusUpdate(Status);
                // Cancellation clears _running, so a poll already in flight ends here without
                // restarting the timer.
                if (_timer != null && _running)
                    _timer.Change(POLLING_INTERVAL, System.Threading.Timeout.Infinite);
            }, (emw) => { if (_onError != null) _onError(emw); });
        }
    }
}
