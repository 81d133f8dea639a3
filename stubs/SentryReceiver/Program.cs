// Stand-in for the error-reporting server: a console program that listens on the loopback URL it is given,
// accepts each posted event (POST .../api/<project>/store/ with an X-Sentry-Auth header), keeps it as one
// file in the folder it is given and answers with the event's id.
// Usage: mono SentryReceiver.exe http://127.0.0.1:PORT/ FOLDER   (then SENTRY_DSN=http://key:secret@127.0.0.1:PORT/1)
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SentryReceiver
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SentryReceiver <prefix, e.g. http://127.0.0.1:9000/> <folder>");
                Environment.Exit(2);
            }
            using (HttpListener listener = Start(args[0], args[1]))
            {
                Console.WriteLine("Listening on {0}, keeping events in {1}; Enter stops.", args[0], args[1]);
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Starts listening and serves requests on the thread pool until the listener is closed.
        /// </summary>
        public static HttpListener Start(string prefix, string folder)
        {
            Directory.CreateDirectory(folder);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            listener.BeginGetContext(OnRequest, Tuple.Create(listener, folder));
            return listener;
        }

        private static void OnRequest(IAsyncResult result)
        {
            var state = (Tuple<HttpListener, string>)result.AsyncState;
            HttpListenerContext context;
            try
            {
                context = state.Item1.EndGetContext(result);
                state.Item1.BeginGetContext(OnRequest, state);
            }
            catch (Exception)
            {
                return; // the listener was closed
            }
            using (HttpListenerResponse response = context.Response)
            {
                string answer;
                string auth = context.Request.Headers["X-Sentry-Auth"];
                if (context.Request.HttpMethod != "POST" || !context.Request.Url.AbsolutePath.EndsWith("/store/")
                    || auth == null || !auth.Contains("sentry_key="))
                {
                    response.StatusCode = 400;
                    answer = "{\"error\":\"expected a POST to /api/<project>/store/ with X-Sentry-Auth\"}";
                }
                else
                {
                    try
                    {
                        string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        string id = (string)JObject.Parse(body)["event_id"] ?? Guid.NewGuid().ToString("N");
                        File.WriteAllText(Path.Combine(state.Item2, id + ".json"), body);
                        answer = new JObject { ["id"] = id }.ToString();
                    }
                    catch (Exception e)
                    {
                        response.StatusCode = 400;
                        answer = new JObject { ["error"] = e.Message }.ToString();
                    }
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                response.ContentType = "application/json";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
