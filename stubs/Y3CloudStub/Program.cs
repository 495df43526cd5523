// Stand-in for the billing cloud, work-mobile and speech-to-text servers: serves them all on the
// prefix given as the first argument until the process is stopped.
using System;
using System.Threading;

namespace Y3CloudStub
{
    public static class Program
    {
        /// <summary>
        /// dotnet run --project stubs/Y3CloudStub [-- prefix], http://127.0.0.1:5080/ by default.
        /// </summary>
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            new Y3CloudServer().Start(prefix);
            Console.WriteLine($"Y3CloudStub serving on {prefix}; the speech routes are under {prefix}vas/api/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
