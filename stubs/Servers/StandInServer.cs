// Stand-ins for the outside servers the parts talk to (fiscal device, box office, hotel PMS, loyalty service, TSE,
// settings cloud), written for this project's runs and tests: each is one class on HttpListener bound to 127.0.0.1,
// computes its answers from what it is sent and keeps its state in memory.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace StandInServers
{
    public abstract class StandInServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private Thread thread;

        protected StandInServer(int port)
        {
            Port = port;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public int Port { get; }
        public string BaseUrl => $"http://127.0.0.1:{Port}";

        /// <summary>Answers one request through Reply; body is the request body.</summary>
        protected abstract void Handle(HttpListenerContext context, string body);

        public StandInServer Start()
        {
            listener.Start();
            thread = new Thread(Loop) { IsBackground = true, Name = GetType().Name };
            thread.Start();
            return this;
        }

        private void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        body = reader.ReadToEnd();
                    lock (this)
                        Handle(context, body);
                }
                catch (Exception e)
                {
                    Reply(context, 500, "text/plain", e.Message);
                }
            }
        }

        protected static void Reply(HttpListenerContext context, int status, string contentType, string body)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType + "; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.OutputStream.Close();
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
        }
    }

    public static class Program
    {
        /// <summary>Starts every stand-in server (or those named on the command line) until Enter or end of input.</summary>
        public static void Main(string[] args)
        {
            var servers = typeof(StandInServer).Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(StandInServer)) && !t.IsAbstract && (args.Length == 0 || args.Contains(t.Name)))
                .Select(t => ((StandInServer)Activator.CreateInstance(t)).Start()).ToList();
            foreach (var server in servers)
                Console.WriteLine($"{server.GetType().Name} listening on {server.BaseUrl}");
            if (Console.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite);
            servers.ForEach(s => s.Dispose());
        }
    }
}
