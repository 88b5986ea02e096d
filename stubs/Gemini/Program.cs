// Stand-in for the AI model endpoint (Gemini generateContent): console entry that runs the stand-in server alone.
namespace GeminiStub
{
    public static class Program
    {
        /// <summary>
        /// Usage: GeminiStub.exe [port]  (default 5099). Serves http://127.0.0.1:&lt;port&gt; until
        /// Enter is pressed or, without a console input, until the process is ended.
        /// </summary>
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : GeminiStubServer.DefaultPort;
            using var server = new GeminiStubServer(port);
            server.Start();
            Console.WriteLine($"Gemini stand-in listening on {server.BaseUrl}");
            if (Console.IsInputRedirected)
            {
                Thread.Sleep(Timeout.Infinite);
            }
            Console.ReadLine();
        }
    }
}
