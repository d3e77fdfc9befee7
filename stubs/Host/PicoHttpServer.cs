// Stands in for the host's small HTTP server (FundamentalLib.PicoHttpServer): an HttpListener on
// 127.0.0.1 at Port, which the host sets from its settings. It starts with the first handler; a
// request's query string is bound onto a new, empty object of the handler's sample type.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FundamentalLib
{
    public static class PicoHttpServer
    {
        public static int Port = 8800;
        private static HttpListener _listener;
        private static readonly Dictionary<string, Func<HttpListenerRequest, string>> Handlers = new();

        /// <summary>Answers POSTs to route with the handler's text; the body is its second argument.</summary>
        public static void AddPostTextHandler<T>(string route, T sample, Func<T, string, string> handler)
        {
            Add(route, request =>
            {
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                return handler(Bind(sample, request.QueryString), reader.ReadToEnd());
            });
        }

        /// <summary>
        /// Answers GETs to route with the handler's result for the query bound onto sample: text
        /// as it is, anything else as JSON.
        /// </summary>
        public static void AddGetHandler<TRequest, TResponse>(string route, TRequest sample, Func<TRequest, TResponse> handler)
        {
            Add(route, request =>
            {
                object response = handler(Bind(sample, request.QueryString));
                return response as string ?? JsonConvert.SerializeObject(response);
            });
        }

        private static T Bind<T>(T sample, NameValueCollection query)
        {
            var fields = new JObject(); // the sample only shows the route's form; its values are no defaults
            foreach (string key in query.AllKeys)
                if (key != null) fields[key] = query[key];
            return (T)fields.ToObject(sample.GetType());
        }

        private static void Add(string route, Func<HttpListenerRequest, string> handler)
        {
            lock (Handlers)
            {
                Handlers[route] = handler;
                if (_listener != null) return;
                _listener = new HttpListener();
                _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
                _listener.Start();
                new Thread(Serve) { IsBackground = true, Name = "PicoHttpServer" }.Start();
            }
        }

        private static void Serve()
        {
            while (true)
            {
                var context = _listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            Func<HttpListenerRequest, string> handler;
            lock (Handlers) Handlers.TryGetValue(context.Request.Url.AbsolutePath, out handler);
            string body;
            try
            {
                body = handler == null ? "no handler for " + context.Request.Url.AbsolutePath : handler(context.Request);
                context.Response.StatusCode = handler == null ? 404 : 200;
            }
            catch (Exception e)
            {
                body = e.Message;
                context.Response.StatusCode = 500;
            }
            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
