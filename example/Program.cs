/*
 * Registers one terminal with the gateway and, once it has paired, runs a sale on it for the
 * amount given on the command line, printing the pairing code, each status and the result.
 * Registration, pairing and the transaction are chained through callbacks that run on other
 * threads. Main blocks on a shared event until the transaction completes or an error is reported,
 * then returns 0, or 1 after an error.
 */
namespace MelleLia.Example
{
    using System;
    using System.Threading;

    /// <summary>
    /// Registers a terminal, waits until it is paired and takes a payment on it.
    /// Usage: dotnet run --project example -- APIKEY PIN AMOUNT
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: Example APIKEY PIN AMOUNT");
                // Exit code 2 marks wrong usage, apart from 1, which marks a run that failed.
                return 2;
            }
            // Results arrive on thread-pool threads; done is set when the run has ended.
            var done = new ManualResetEvent(false);
            int exitCode = 0;
            // Both the catch below (errors thrown at once) and the library's callbacks (errors
            // reported later) use this handler, so either kind ends the run. exitCode is written
            // before done is set, so Main reads 1 after WaitOne.
            Action<MiddlewareException> onError = (ex) =>
            {
                Console.WriteLine("Error: " + ex.Message);
                exitCode = 1;
                done.Set();
            };
            try
            {
                var middleware = new Middleware(args[0], args[1]);
                middleware.RegisterDevice("Example terminal", (device) =>
                {
                    Console.WriteLine("Pairing code: " + device.PairingCode + " (waiting for the terminal to pair)");
                    device.OnRegistrationComplete(() =>
                    {
                        // The amount goes to the gateway as the command-line text, unparsed.
                        var request = new TransactionRequest { Command = "sale", Amount = args[2] };
                        device.StartTransaction(request, (status, result) =>
                        {
                            Console.WriteLine("Completed: " + status);
                            // A completion may carry no result, so only the status is printed
                            // then.
                            if (result != null)
                            {
                                Console.WriteLine("Result: " + result.Result + ", amount " + result.AuthAmount
                                    + ", auth code " + result.AuthCode + ", card " + result.CreditCard?.Number);
                            }
                            done.Set();
                        },
                        (status) => Console.WriteLine("Status: " + status));
                    });
                }, onError);
            }
            catch (MiddlewareException ex)
            {
                onError(ex);
            }
            // Main returns only once a completion or error callback has set done.
            done.WaitOne();
            return exitCode;
        }
    }
}
