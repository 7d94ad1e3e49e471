// A stand-in for a Jama server, which can't be had here. It serves over HTTP on 127.0.0.1 the REST
// calls that the integration plug-in makes, each answer computed from a store loaded from seed.json,
// and asks every request for the one user and password given at start.
// Start: mono JamaServer.exe PORT USERNAME PASSWORD [SEED]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JamaServer
{
    public class JamaServer
    {
        readonly HttpListener listener = new HttpListener();
        readonly string authorization;
        readonly JToken caller;

        /// <summary>users, picklistoptions, itemtypes, projects and items, as loaded and changed since.</summary>
        public readonly JObject Store;

        public JamaServer(string seedPath, string username, string password)
        {
            Store = JObject.Parse(File.ReadAllText(seedPath));
            authorization = "Basic " + Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password));
            caller = Store["users"].FirstOrDefault(u => (string)u["username"] == username)?["id"]
                ?? throw new ArgumentException("No user " + username + " in " + seedPath);
        }

        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: JamaServer.exe PORT USERNAME PASSWORD [SEED]");
                Environment.Exit(2);
            }
            string seed = args.Length > 3 ? args[3] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json");
            new JamaServer(seed, args[1], args[2]).Start(int.Parse(args[0]));
            Console.WriteLine("Jama stand-in listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        void Serve()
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
                int status;
                string body;
                try
                {
                    lock (Store)
                        status = Answer(context.Request, out body);
                }
                catch (Exception e)
                {
                    status = 500;
                    body = Message(e.Message);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        int Answer(HttpListenerRequest request, out string body)
        {
            body = Message("Not found");
            // Only a Basic header for the one configured user is accepted here, while Jama's REST
            // API also accepts OAuth bearer tokens.
            if (request.Headers["Authorization"] != authorization)
            {
                body = Message("Unauthorized");
                return 401;
            }
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            if (path.Length < 3 || path[0] != "rest" || path[1] != "v1")
                return 404;
            string resource = path[2], id = path.Length > 3 ? path[3] : null;
            var query = request.QueryString;
            JArray items = (JArray)Store["items"];

            if (request.HttpMethod == "GET" && resource == "projects" && id == null)
                body = Page(Store["projects"], query);
            else if (request.HttpMethod == "GET" && resource == "itemtypes" && id == null)
                body = Page(Store["itemtypes"], query);
            else if (request.HttpMethod == "GET" && resource == "items" && id == null)
                body = Page(items.Where(i => (string)i["project"] == query["project"]
                        && (query["rootOnly"] != "true" || i["location"]["parent"]["item"].Type == JTokenType.Null)), query);
            else if (request.HttpMethod == "GET" && resource == "items" && path.Length == 5 && path[4] == "children")
                body = Page(items.Where(i => (string)i["location"]["parent"]["item"] == id), query);
            else if (request.HttpMethod == "GET" && (resource == "users" || resource == "picklistoptions") && id != null)
            {
                JToken found = Store[resource].FirstOrDefault(u => (string)u["id"] == id);
                if (found == null)
                    return 404;
                body = new JObject { ["data"] = found }.ToString(Formatting.None);
            }
            else if (request.HttpMethod == "POST" && resource == "items" && id == null)
            {
                if (!TryReadBody(request, out JObject sent, out body))
                    return 400;
                int newId = items.Max(i => (int)i["id"]) + 1;
                string projectKey = (string)Store["projects"].First(p => (string)p["id"] == (string)sent["project"])["projectKey"];
                var item = new JObject
                {
                    ["id"] = newId,
                    ["documentKey"] = projectKey + "-" + newId,
                    ["globalId"] = "GID-" + newId,
                    ["itemType"] = sent["itemType"],
                    ["project"] = sent["project"],
                    ["createdDate"] = Now(),
                    ["modifiedDate"] = Now(),
                    ["createdBy"] = caller,
                    ["modifiedBy"] = caller,
                    ["fields"] = new JObject { ["name"] = sent["fields"]["name"], ["description"] = sent["fields"]["description"] },
                    ["location"] = Location(sent),
                    ["type"] = "items",
                };
                items.Add(item);
                body = new JObject { ["meta"] = new JObject { ["status"] = "Created", ["id"] = newId } }.ToString(Formatting.None);
                return 201;
            }
            else if (request.HttpMethod == "PUT" && resource == "items" && id != null && path.Length == 4)
            {
                JToken item = items.FirstOrDefault(i => (string)i["id"] == id);
                if (item == null)
                    return 404;
                if (!TryReadBody(request, out JObject sent, out body))
                    return 400;
                item["fields"]["name"] = sent["fields"]["name"];
                item["fields"]["description"] = sent["fields"]["description"];
                item["location"] = Location(sent);
                item["modifiedDate"] = Now();
                item["modifiedBy"] = caller;
                body = new JObject { ["meta"] = new JObject { ["status"] = "OK" } }.ToString(Formatting.None);
            }
            else
                return 404;
            return 200;
        }

        /// <summary>One page of a list, from startAt (0 when not given) and at most maxResults (20).</summary>
        static string Page(IEnumerable<JToken> all, NameValueCollection query)
        {
            // Any maxResults is served in full here, while Jama's REST API allows at most 50
            // results per page.
            int startAt = int.Parse(query["startAt"] ?? "0"), maxResults = int.Parse(query["maxResults"] ?? "20");
            var list = all.ToList();
            var page = list.Skip(startAt).Take(maxResults).ToList();
            var pageInfo = new JObject { ["startIndex"] = startAt, ["resultCount"] = page.Count, ["totalResults"] = list.Count };
            return new JObject { ["meta"] = new JObject { ["status"] = "OK", ["pageInfo"] = pageInfo }, ["data"] = new JArray(page) }.ToString(Formatting.None);
        }

        /// <summary>The location sent, with the item's project where the parent names an item alone.</summary>
        static JObject Location(JObject sent)
        {
            JToken parent = sent["location"]["parent"];
            JToken project = parent["project"].Type == JTokenType.Null ? sent["project"] : parent["project"];
            return new JObject { ["parent"] = new JObject { ["project"] = project, ["item"] = parent["item"] } };
        }

        static bool TryReadBody(HttpListenerRequest request, out JObject sent, out string error)
        {
            error = null;
            try
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    sent = JObject.Parse(reader.ReadToEnd());
                // Json.NET reads a missing value, as in {"project": ,...}, as undefined; JSON has none.
                if (sent.Descendants().Any(t => t.Type == JTokenType.Undefined))
                    throw new JsonReaderException("A value is missing.");
                return true;
            }
            catch (JsonException e)
            {
                sent = null;
                error = Message(e.Message);
                return false;
            }
        }

        static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

        static string Message(string text) =>
            new JObject { ["meta"] = new JObject { ["status"] = "Error", ["message"] = text } }.ToString(Formatting.None);
    }
}
