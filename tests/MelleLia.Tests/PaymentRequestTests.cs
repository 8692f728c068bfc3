/*
 * Exercises the middleware's payment-request flow against a shared gateway fixture. Each test
 * starts a sale on the fixture's paired device or on a directly built PaymentRequest, and gathers
 * status updates and completion or error callbacks into thread-safe collections. It then blocks on
 * them with the fixture's Take and Result helpers. The tests cover update order before completion,
 * signature capture, a repeated start with a zero timeout, cancellation, and reloading a finished
 * request by its key.
 */
namespace MelleLia.Tests
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Xunit;
    using static GatewayFixture;

    /// <summary>
    /// Joining the "Gateway" collection gives every test the same GatewayFixture instance and keeps
    /// these tests from running in parallel with each other.
    /// </summary>
    [Collection("Gateway")]
    public class PaymentRequestTests
    {
        private readonly GatewayFixture fixture;

        public PaymentRequestTests(GatewayFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void StartTransactionReportsStatusUpdatesThenTheResult()
        {
            var request = new TransactionRequest { Command = "sale", Amount = "12.34", Timeout = 299 };
            var (updates, status, result, _) = Pay(request);

            // Starting the transaction is expected to change the caller's own request object, so a
            // Timeout of 299 reads 298 afterwards.
            Assert.Equal(298, request.Timeout);
            Assert.Equal(new[] { "sending transaction to terminal", "waiting for card" }, updates);
            Assert.Equal("transaction complete", status);
            Assert.Equal("Approved", result.Result);
            Assert.Equal("12.34", result.AuthAmount);
            Assert.NotEmpty(result.AuthCode);
            Assert.NotEmpty(result.CreditCard.Number);
        }

        [Fact]
        public void CompletionWaitsUntilTheSignatureIsCaptured()
        {
            var (updates, status, result, _) = Pay(new TransactionRequest { Command = "sale", Amount = "5.00", PromptSignature = true });

            // With PromptSignature set, a third update, "capturing signature", must arrive before
            // completion, and the result must carry a signature.
            Assert.Equal(new[] { "sending transaction to terminal", "waiting for card", "capturing signature" }, updates);
            Assert.Equal("transaction complete", status);
            Assert.NotEmpty(result.CreditCard.Signature);
        }

        [Fact]
        public void APaymentRequestStartsOnceAndTimesOutWithoutAResult()
        {
            var request = new TransactionRequest { DeviceKey = fixture.PairedDevice.DeviceKey, Command = "sale", Amount = "1.00" };
            // The test relies on a Timeout of 0 so that the first start ends with the timeout
            // status rather than a card result.
            var payment = new PaymentRequest(fixture.Middleware, request) { Timeout = 0 };
            var events = new BlockingCollection<object>();
            payment.StartTransaction((status, result) => events.Add(status + (result == null ? "" : " with a result")), _ => { }, events.Add);
            // The second start on the same object must not run, and its rejection reaches the last
            // callback, which feeds the same events queue.
            payment.StartTransaction((status, result) => events.Add("second start completed"), _ => { }, events.Add);

            // The rejection of the second start is expected before the first start's timeout
            // arrives.
            Assert.Equal("Payment request already started", Assert.IsType<MiddlewareException>(Take(events)).Message);
            Assert.Equal("timeout waiting for payment to complete", Take(events));
        }

        [Fact]
        public void CancelTransactionStopsOnlyARunningPayment()
        {
            var idle = new PaymentRequest(fixture.Middleware, new TransactionRequest());
            // Cancelling before any start throws at the call rather than reporting through the
            // callback.
            Assert.Equal("Payment request not running", Assert.Throws<MiddlewareException>(() => idle.CancelTransaction(_ => { })).Message);

            var events = new BlockingCollection<string>();
            PaymentRequest payment = fixture.PairedDevice.StartTransaction(new TransactionRequest { Command = "sale", Amount = "7.00" },
                (status, result) => events.Add("completed " + status), events.Add);
            // Waiting for the first update makes sure the payment is running before the cancel is
            // sent.
            Assert.Equal("sending transaction to terminal", Take(events));
            // Both the success and error callbacks of CancelTransaction feed the same done, so
            // Result yields whichever arrives.
            Assert.Equal("Transaction cancelled", Result(done => payment.CancelTransaction(done, done)));
            // Polling has stopped: no update and no completion follow.
            Thread.Sleep(3000);
            Assert.Empty(events);
        }

        [Fact]
        public void LoadPaymentRequestByKeyReturnsItsStatusAndResult()
        {
            // A null key is reported through the error callback rather than thrown.
            var missing = Assert.IsType<MiddlewareException>(Result(done => fixture.Middleware.LoadPaymentRequestByKey(null, done, done)));
            Assert.Equal("RequestKey is required", missing.Message);

            var (_, _, result, payment) = Pay(new TransactionRequest { Command = "sale", Amount = "3.21" });
            // Loading by the RequestKey of a completed payment gives a PaymentRequest whose status
            // and result match what the original completion reported.
            var loaded = Assert.IsType<PaymentRequest>(Result(done => fixture.Middleware.LoadPaymentRequestByKey(payment.RequestKey, done, done)));
            Assert.Equal("transaction complete", loaded.Status);
            Assert.Equal(result.RefNum, loaded.Result.RefNum);
            Assert.Equal("3.21", loaded.Result.AuthAmount);
        }

        /// <summary>
        /// Takes a payment on the paired terminal and waits for its completion.
        /// </summary>
        private (List<string>, string, TransactionResult, PaymentRequest) Pay(TransactionRequest request)
        {
            // Updates are only queued as they arrive, while completion goes into a blocking
            // collection so Take can wait on it.
            var updates = new ConcurrentQueue<string>();
            var completed = new BlockingCollection<(string, TransactionResult)>();
            PaymentRequest payment = fixture.PairedDevice.StartTransaction(request, (status, result) => completed.Add((status, result)), updates.Enqueue);
            // Take blocks until completion, and ToList then captures every update received up to
            // that point.
            var (finalStatus, finalResult) = Take(completed);
            return (updates.ToList(), finalStatus, finalResult, payment);
        }
    }
}
