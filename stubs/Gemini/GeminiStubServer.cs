// Stand-in for the AI model endpoint (Gemini generateContent): the HTTP server part.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace GeminiStub
{
    /// <summary>
    /// Answers POST .../models/&lt;model&gt;:generateContent on 127.0.0.1:&lt;port&gt; in the shape the
    /// Google.GenAI client reads; the reply text is computed by <see cref="ModelAnswers"/>. A
    /// request the stand-in cannot answer gets HTTP 400 with a Gemini error object.
    /// </summary>
    public class GeminiStubServer : IDisposable
    {
        public const int DefaultPort = 5099;

        private readonly HttpListener listener = new HttpListener();

        public int Port { get; }
        public string BaseUrl => $"http://127.0.0.1:{Port}";

        /// <summary>Number of generateContent requests answered so far.</summary>
        public int RequestCount { get; private set; }

        public GeminiStubServer(int port)
        {
            Port = port;
            listener.Prefixes.Add(BaseUrl + "/");
        }

        /// <summary>A loopback port that is free right now.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "GeminiStub" }.Start();
        }

        public void Stop()
        {
            if (listener.IsListening)
            {
                listener.Stop();
            }
            listener.Close();
        }

        public void Dispose() => Stop();

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            int status;
            JObject reply;
            var path = context.Request.Url.AbsolutePath;
            // No API key is checked here and only generateContent is answered. The Gemini service
            // rejects a request without a valid key, and it also serves streamGenerateContent and
            // countTokens.
            if (context.Request.HttpMethod != "POST" || !path.EndsWith(":generateContent"))
            {
                status = 404;
                reply = ErrorObject(404, $"The stand-in serves only POST .../models/<model>:generateContent, not {context.Request.HttpMethod} {path}", "NOT_FOUND");
            }
            else
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                try
                {
                    var text = ModelAnswers.Answer(JObject.Parse(body));
                    RequestCount++;
                    status = 200;
                    var model = path.Substring(path.LastIndexOf('/') + 1).Replace(":generateContent", "");
                    // The reply has no usageMetadata, which the Gemini service includes.
                    reply = new JObject
                    {
                        ["candidates"] = new JArray(new JObject
                        {
                            ["content"] = new JObject { ["role"] = "model", ["parts"] = new JArray(new JObject { ["text"] = text }) },
                            ["finishReason"] = "STOP",
                            ["index"] = 0
                        }),
                        ["modelVersion"] = model
                    };
                }
                catch (Exception ex)
                {
                    status = 400;
                    reply = ErrorObject(400, ex.Message, "INVALID_ARGUMENT");
                }
            }

            var bytes = Encoding.UTF8.GetBytes(reply.ToString(Newtonsoft.Json.Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static JObject ErrorObject(int code, string message, string status) =>
            new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message, ["status"] = status } };
    }
}
