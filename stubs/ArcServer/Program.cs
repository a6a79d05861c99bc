// Stands in for the Arc service on loopback, for the add-in's tests and host example: routes are static methods marked [Route("METHOD /path")] in this folder's files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace ArcServer
{
    [AttributeUsage(AttributeTargets.Method)]
    class RouteAttribute : Attribute
    {
        public RouteAttribute(string route) { Route = route; }
        public string Route { get; }
    }

    /// <summary>A request as the routes see it; a route answers with Status and Body (JSON unless ContentType says otherwise).</summary>
    class Exchange
    {
        public HttpListenerRequest Request;
        public byte[] RequestBody;
        public string Text => Encoding.UTF8.GetString(RequestBody);
        public int Status = 200;
        public string ContentType = "application/json";
        public string Body = "";
    }

    static class Program
    {
        /// <summary>Uploads and calls are appended here, one line each (the receivers' record).</summary>
        public static string RecordFile;

        static readonly Dictionary<string, MethodInfo> routes = typeof(Program).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(m => m.GetCustomAttribute<RouteAttribute>() != null)
            .ToDictionary(m => m.GetCustomAttribute<RouteAttribute>().Route, StringComparer.OrdinalIgnoreCase);

        // mono ArcServer.exe <port> <record file>
        static void Main(string[] args)
        {
            RecordFile = args.Length > 1 ? args[1] : "arc-record.log";
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Arc stand-in listening on http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                var exchange = new Exchange { Request = context.Request };
                using (var buffer = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(buffer);
                    exchange.RequestBody = buffer.ToArray();
                }
                string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                try
                {
                    if (routes.TryGetValue(context.Request.HttpMethod + " " + path, out MethodInfo route))
                        route.Invoke(null, new object[] { exchange });
                    else
                    {
                        exchange.Status = 404;
                        exchange.Body = "{\"error\":\"no route " + context.Request.HttpMethod + " " + path + "\"}";
                    }
                }
                catch (Exception e)
                {
                    exchange.Status = 500;
                    exchange.Body = Newtonsoft.Json.JsonConvert.SerializeObject(new { error = (e.InnerException ?? e).Message });
                }
                byte[] body = Encoding.UTF8.GetBytes(exchange.Body);
                context.Response.StatusCode = exchange.Status;
                context.Response.ContentType = exchange.ContentType;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>Appends one line to the record file.</summary>
        public static void Record(string what, string text)
        {
            lock (routes)
                File.AppendAllText(RecordFile, DateTime.Now.ToString("s") + "\t" + what + "\t" + text.Replace("\n", " ") + Environment.NewLine);
        }
    }
}
