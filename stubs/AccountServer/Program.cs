// Stand-in for the account (sign-in) service: start with `dotnet run --project stubs/AccountServer -- <port>`.
using System;
using System.Threading;

namespace SelroFen.AccountServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            string accounts = args.Length > 1 ? args[1] : null;
            using var service = new AccountService(port, accounts);
            service.Start();
            Console.WriteLine("Account service stand-in listening on " + service.BaseUrl);

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            return 0;
        }
    }
}
