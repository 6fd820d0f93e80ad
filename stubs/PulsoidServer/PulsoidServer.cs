// Stand-in for the Pulsoid heart-rate service. Serves the latest-heart-rate address on 127.0.0.1
// with the last BPM that was read from standard input (one number a line).
// Start: dotnet run --project stubs/PulsoidServer -- PORT
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;

namespace PulsoidStandIn
{
    public sealed class PulsoidServer : IDisposable
    {
        public const string LatestHeartRatePath = "/api/v1/data/heart_rate/latest";

        private readonly HttpListener listener = new HttpListener();
        private int bpm;

        public PulsoidServer(int port)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            LatestHeartRateUrl = $"http://127.0.0.1:{port}{LatestHeartRatePath}";
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string LatestHeartRateUrl { get; }

        /// <summary>The BPM served from now on; 0 until the first one.</summary>
        public int Bpm
        {
            get => Volatile.Read(ref bpm);
            set => Volatile.Write(ref bpm, value);
        }

        public static void Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: PulsoidServer PORT");
                return;
            }

            using PulsoidServer server = new PulsoidServer(port);
            Console.WriteLine($"Serving {server.LatestHeartRateUrl}; type a BPM a line.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (int.TryParse(line.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value > 0)
                {
                    server.Bpm = value;
                }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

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

                try
                {
                    Answer(context);
                }
                catch (Exception)
                {
                    // The client went away, or the server was closed, while answering.
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string authorization = context.Request.Headers["Authorization"] ?? string.Empty;
            int current = Bpm;
            string body;
            if (context.Request.Url.AbsolutePath != LatestHeartRatePath)
            {
                context.Response.StatusCode = 404;
                body = "{\"error\":\"not found\"}";
            }
            else if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || authorization.Length <= 7)
            {
                context.Response.StatusCode = 401;
                body = "{\"error\":\"missing bearer token\"}";
            }
            else if (current <= 0)
            {
                context.Response.StatusCode = 412;
                body = "{\"error\":\"no heart rate yet\"}";
            }
            else
            {
                body = $"{{\"measured_at\": {DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}, \"data\": {{\"heart_rate\": {current}}}}}";
            }

            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
