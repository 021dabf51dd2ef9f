// Stand-in for the replay server that the pause menu posts the current save to
// (http://localhost:8008). It reads the posted save and answers with what it read: the run's seed
// and its number of moves.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ReplayServer
{
    public class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public Server(string prefix = "http://localhost:8008/")
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                Answer(context);
            }
        }

        /// <summary>The answer to one posted save.</summary>
        public static (int status, string body) Read(string save)
        {
            try
            {
                using var json = JsonDocument.Parse(save);
                var root = json.RootElement;
                string seed = root.GetProperty("rngSeed").GetString();
                int moves = root.GetProperty("moves").GetArrayLength();
                return (200, JsonSerializer.Serialize(new { seed, moves }));
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is System.Collections.Generic.KeyNotFoundException)
            {
                return (400, JsonSerializer.Serialize(new { error = "not a save: " + e.Message }));
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            string posted;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) posted = reader.ReadToEnd();
            var (status, body) = context.Request.HttpMethod == "POST" ? Read(posted) : (405, "{\"error\":\"post a save\"}");
            Console.WriteLine("replay server: " + context.Request.HttpMethod + " " + status + " " + body);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose() => listener.Close();

        public static void Main(string[] args)
        {
            using var server = new Server(args.Length > 0 ? args[0] : "http://localhost:8008/");
            Console.WriteLine("replay server listening on http://localhost:8008/ (Ctrl+C ends it)");
            new System.Threading.ManualResetEvent(false).WaitOne();
        }
    }
}
