// Stand-in for a BIMserver, which can't be had here: a small working replacement that serves the one
// project of a model file on 127.0.0.1, written from the calls in BIMServerAPI and BIMTopicSession.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMServer
{
    /// <summary>
    /// Serves POST /json (serializers, the project, download topics), POST /download (a topic's
    /// objects as JSON) and the websocket /stream (a GeometryInfo topic as binary frames). The model
    /// file holds the poid, the roid of its one revision and the products ("_i", "_t", "bounds").
    /// </summary>
    public sealed class BIMServerStandIn
    {
        /// <summary>
        /// The server's serializers: plugin class name to the serializer's oid.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, long> serializers = new Dictionary<string, long>
        {
            { "org.bimserver.serializers.JsonStreamingSerializerPlugin", 2097154 },
            { geometryPlugin, 2162690 }
        };

        private const string geometryPlugin = "org.bimserver.serializers.binarygeometry.BinaryGeometryMessagingStreamingSerializerPlugin3";

        /// <summary>
        /// WebSocketSharp-netstandard 1.0.1 on .NET Core throws from the client's Connect when a
        /// message arrives while the client's OnOpen runs (it hands it on with delegate BeginInvoke),
        /// so the welcome, and every frame after it, waits this long after the socket opens.
        /// </summary>
        private static readonly TimeSpan openDelay = TimeSpan.FromMilliseconds(200);

        private sealed class Topic
        {
            public long roid;
            public long serializerOid;
            public JObject query;
        }

        /// <summary>
        /// Leaves Ctrl+C and SIGTERM to the process: a host in a library must not take them.
        /// </summary>
        private sealed class ProcessLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken)
            {
                return Task.CompletedTask;
            }

            public Task StopAsync(CancellationToken cancellationToken)
            {
                return Task.CompletedTask;
            }
        }

        private readonly string _token;
        private readonly long _poid;
        private readonly long _roid;
        private readonly List<JObject> _products;
        private readonly WebApplication _app;
        private readonly ConcurrentDictionary<long, Topic> _topics = new ConcurrentDictionary<long, Topic>();
        private long _lastTopicId;

        public BIMServerStandIn(int port, string token, string modelPath)
        {
            JObject model = JObject.Parse(File.ReadAllText(modelPath));
            _poid = (long)model["poid"];
            _roid = (long)model["roid"];
            _products = model["products"].Children<JObject>().ToList();
            _token = token;

            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.Services.AddSingleton<IHostLifetime, ProcessLifetime>();
            builder.WebHost.ConfigureKestrel(delegate (Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions options)
            {
                options.Listen(IPAddress.Loopback, port);
            });
            _app = builder.Build();
            _app.UseWebSockets();
            _app.MapPost("/json", new RequestDelegate(json));
            _app.MapPost("/download", new RequestDelegate(download));
            _app.Map("/stream", new RequestDelegate(stream));
        }

        public void start()
        {
            _app.StartAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Open sockets are dropped.
        /// </summary>
        public void stop()
        {
            _app.StopAsync().GetAwaiter().GetResult();
        }

        #region HTTP
        private async Task json(HttpContext context)
        {
            string body;
            using (StreamReader reader = new StreamReader(context.Request.Body, Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync();
            }
            await reply(context.Response, 200, call(body));
        }

        /// <summary>
        /// Answers {"request":{"interface","method","parameters"},"token"} with response.result, or
        /// with response.exception.message when the call fails.
        /// </summary>
        private JObject call(string body)
        {
            try
            {
                JObject message = JObject.Parse(body);
                if ((string)message["token"] != _token) { throw new Exception("Invalid token"); }
                JObject request = message["request"] as JObject;
                if (request == null) { throw new Exception("No request"); }
                JObject parameters = request["parameters"] as JObject ?? new JObject();

                string method = request["interface"] + "." + request["method"];
                JToken result;
                switch (method)
                {
                    case "org.bimserver.PluginInterface.getSerializerByPluginClassName":
                        result = serializer(parameters);
                        break;
                    case "org.bimserver.ServiceInterface.getProjectByPoid":
                        result = project(parameters);
                        break;
                    case "org.bimserver.ServiceInterface.download":
                        result = addTopic(parameters);
                        break;
                    default:
                        throw new Exception("Unknown method " + method);
                }
                return new JObject(new JProperty("response", new JObject(new JProperty("result", result))));
            }
            catch (Exception exception)
            {
                return failure(exception.Message);
            }
        }

        private static JToken serializer(JObject parameters)
        {
            string plugin = (string)parameters["pluginClassName"];
            long oid;
            if (plugin == null || !serializers.TryGetValue(plugin, out oid)) { throw new Exception("No serializer for plugin " + plugin); }
            return new JObject(new JProperty("oid", oid), new JProperty("pluginClassName", plugin));
        }

        private JToken project(JObject parameters)
        {
            long poid = number(parameters["poid"], "poid");
            if (poid != _poid) { throw new Exception("No project with poid " + poid); }
            return new JObject(new JProperty("oid", _poid), new JProperty("lastRevisionId", _roid));
        }

        /// <summary>
        /// Stores the revision, serializer and parsed query as a topic and returns the topic's id.
        /// </summary>
        private JToken addTopic(JObject parameters)
        {
            JArray roids = parameters["roids"] as JArray;
            if (roids == null || roids.Count != 1) { throw new Exception("Exactly one roid expected"); }
            long roid = number(roids[0], "roid");
            if (roid != _roid) { throw new Exception("No revision with roid " + roid); }
            long serializerOid = number(parameters["serializerOid"], "serializerOid");
            if (!serializers.Values.Contains(serializerOid)) { throw new Exception("No serializer with oid " + serializerOid); }
            JToken query = parameters["query"];
            if (query == null || query.Type != JTokenType.String) { throw new Exception("The query must be a JSON string"); }

            Topic topic = new Topic();
            topic.roid = roid;
            topic.serializerOid = serializerOid;
            topic.query = JObject.Parse((string)query);
            long topicId = Interlocked.Increment(ref _lastTopicId);
            _topics[topicId] = topic;
            return topicId;
        }

        /// <summary>
        /// Writes {"objects":[...]}, the topic's products as the model file holds them.
        /// </summary>
        private Task download(HttpContext context)
        {
            IQueryCollection query = context.Request.Query;
            long topicId;
            Topic topic;
            if (query["token"] != _token)
            {
                return reply(context.Response, 401, failure("Invalid token"));
            }
            if (!findTopic(query["topicId"], out topicId, out topic))
            {
                return reply(context.Response, 404, failure("No topic " + query["topicId"]));
            }
            if (query["serializerOid"] != topic.serializerOid.ToString(CultureInfo.InvariantCulture))
            {
                return reply(context.Response, 400, failure("The topic was made for serializer " + topic.serializerOid));
            }
            return reply(context.Response, 200, new JObject(new JProperty("objects", new JArray(select(topic.query)))));
        }

        private static Task reply(HttpResponse response, int status, JObject body)
        {
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            return response.WriteAsync(body.ToString(Formatting.None), Encoding.UTF8);
        }

        private static JObject failure(string message)
        {
            return new JObject(new JProperty("response", new JObject(
                new JProperty("exception", new JObject(new JProperty("message", message))))));
        }
        #endregion

        #region Queries
        /// <summary>
        /// "oids" selects those products; each entry of "queries" selects the products of its
        /// "type", or all of them for IfcProduct with includeAllSubtypes (the file holds only
        /// products). The products keep the file's order.
        /// </summary>
        private List<JObject> select(JObject query)
        {
            JArray oids = query["oids"] as JArray;
            JArray queries = query["queries"] as JArray;
            return _products.FindAll(delegate (JObject product)
            {
                return (oids != null && oids.Any(delegate (JToken oid) { return (long)oid == (long)product["_i"]; }))
                    || (queries != null && queries.Any(delegate (JToken each) { return selects(each, product); }));
            });
        }

        private static bool selects(JToken query, JObject product)
        {
            string type = (string)query["type"];
            return type == (string)product["_t"] || (type == "IfcProduct" && (bool?)query["includeAllSubtypes"] == true);
        }

        private bool findTopic(string topicId, out long id, out Topic topic)
        {
            topic = null;
            return long.TryParse(topicId, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                && _topics.TryGetValue(id, out topic);
        }

        /// <summary>
        /// A number sent either as a JSON number or as a string of digits.
        /// </summary>
        private static long number(JToken token, string name)
        {
            JValue value = token as JValue;
            long result;
            if (value == null || !long.TryParse(Convert.ToString(value.Value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                throw new Exception("Not a number: " + name);
            }
            return result;
        }
        #endregion

        #region Stream
        /// <summary>
        /// Sends {"welcome":...}, then answers each download request with its topic's frames. A
        /// request that can't be served closes the socket with the reason.
        /// </summary>
        private async Task stream(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            CancellationToken stopping = _app.Lifetime.ApplicationStopping;
            using (WebSocket socket = await context.WebSockets.AcceptWebSocketAsync())
            {
                await Task.Delay(openDelay, stopping);
                string welcome = new JObject(new JProperty("welcome", new JObject(new JProperty("version", "stand-in")))).ToString(Formatting.None);
                await socket.SendAsync(Encoding.UTF8.GetBytes(welcome), WebSocketMessageType.Text, true, stopping);
                while (true)
                {
                    MemoryStream message = new MemoryStream();
                    byte[] buffer = new byte[4096];
                    WebSocketReceiveResult received;
                    do
                    {
                        received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stopping);
                        message.Write(buffer, 0, received.Count);
                    }
                    while (!received.EndOfMessage);

                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, stopping);
                        return;
                    }
                    List<byte[]> frames;
                    try
                    {
                        if (received.MessageType != WebSocketMessageType.Text) { throw new Exception("Expected a text request"); }
                        frames = topicFrames(Encoding.UTF8.GetString(message.ToArray()));
                    }
                    catch (Exception exception)
                    {
                        // A close reason holds at most 123 bytes.
                        string reason = exception.Message.Length > 60 ? exception.Message.Substring(0, 60) : exception.Message;
                        await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, reason, stopping);
                        return;
                    }
                    foreach (byte[] frame in frames)
                    {
                        await socket.SendAsync(frame, WebSocketMessageType.Binary, true, stopping);
                    }
                }
            }
        }

        /// <summary>
        /// The frames of {"action":"download","token","topicId"} for a GeometryInfo topic on the
        /// geometry serializer: start (type 0), one per selected product (type 5: oid, then its
        /// bounds as six doubles), end (type 6). Throws why it can't.
        /// </summary>
        private List<byte[]> topicFrames(string request)
        {
            JObject message = JObject.Parse(request);
            long topicId;
            Topic topic;
            if ((string)message["action"] != "download") { throw new Exception("Unknown action"); }
            if ((string)message["token"] != _token) { throw new Exception("Invalid token"); }
            if (!findTopic((string)message["topicId"], out topicId, out topic)) { throw new Exception("No topic " + message["topicId"]); }
            if ((string)topic.query["type"] != "GeometryInfo" || !(topic.query["oids"] is JArray) || topic.serializerOid != serializers[geometryPlugin])
            {
                throw new Exception("Not a GeometryInfo topic on the geometry serializer");
            }

            List<byte[]> frames = new List<byte[]>();
            frames.Add(frame(topicId, 0, null));
            foreach (JObject product in select(topic.query))
            {
                frames.Add(frame(topicId, 5, product));
            }
            frames.Add(frame(topicId, 6, null));
            return frames;
        }

        /// <summary>
        /// An 8-byte little-endian topicId, the type byte, then the product's oid and bounds.
        /// </summary>
        private static byte[] frame(long topicId, byte type, JObject product)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(buffer))
                {
                    writer.Write(topicId);
                    writer.Write(type);
                    if (product != null)
                    {
                        writer.Write((long)product["_i"]);
                        foreach (JToken value in (JArray)product["bounds"])
                        {
                            writer.Write((double)value);
                        }
                    }
                }
                return buffer.ToArray();
            }
        }
        #endregion
    }
}
