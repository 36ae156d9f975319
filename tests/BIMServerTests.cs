/*
 * Runs BIMServerAPI's HTTP calls and BIMTopicSession's WebSocket streams against a
 * BIMServerStandIn that serves model.json on a free loopback port. The same file is parsed into
 * _file, so its roid, poid and products are the expected answers. xUnit makes a new instance for
 * each test, so the constructor gives each test its own server and a _model with matching token
 * and URLs, and Dispose stops that server. Session callbacks can arrive on another thread, so they
 * are queued in _calls. nextCall takes them in order, which lets each test check the exact
 * sequence: open, then frames, then a foot or a single failure.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using BIMServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BIMUnity.Tests
{
    /// <summary>
    /// BIMServerAPI and BIMTopicSession against the BIMserver stand-in, started per test on a free
    /// loopback port and serving model.json.
    /// </summary>
    public sealed class BIMServerTests : IDisposable
    {
        private readonly JObject _file = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "model.json")));
        private readonly BIMServerStandIn _server;
        private readonly BIMServerModel _model = new BIMServerModel();
        /// <summary>
        /// Each entry holds one callback's arguments. The count field goes 0 for the open signal,
        /// then 1, 2, ... for each frame, and stays 0 on a failure.
        /// </summary>
        private readonly BlockingCollection<(BIMTopicSession session, object frame, byte[] raw, long count)> _calls =
            new BlockingCollection<(BIMTopicSession, object, byte[], long)>();

        public BIMServerTests()
        {
            int port = freePort();
            _server = new BIMServerStandIn(port, "session-token", Path.Combine(AppContext.BaseDirectory, "model.json"));
            _server.start();
            // The token must equal the one given to the server at 33; topicsAreAppliedOrRefused
            // changes it later to get a refusal.
            _model.token = "session-token";
            // HTTP and WebSocket share one port. streamClosedBeforeTheFootReportsOneFailure later
            // moves only wsURL to a separate peer.
            _model.httpURL = "http://127.0.0.1:" + port;
            _model.wsURL = "ws://127.0.0.1:" + port;
            _model.poid = (long)_file["poid"];
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free loopback port, which is read back and released
        /// so the caller can bind it.
        /// </summary>
        private static int freePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            _server.stop();
        }

        private long roid { get { return (long)_file["roid"]; } }
        /// <summary>
        /// The products keep the file's order; the geometry test expects product frames in this
        /// same order.
        /// </summary>
        private JToken[] products { get { return _file["products"].ToArray(); } }

        /// <summary>
        /// Fails the test with a message rather than blocking forever when no callback is queued
        /// within 10 s.
        /// </summary>
        private (BIMTopicSession session, object frame, byte[] raw, long count) nextCall()
        {
            (BIMTopicSession, object, byte[], long) call;
            Assert.True(_calls.TryTake(out call, TimeSpan.FromSeconds(10)), "no callback within 10 s");
            return call;
        }

        /// <summary>
        /// Opens a topic over the given serializer for every product oid in the file. It consumes
        /// the first callback, which must be the open signal: the same session, no frame, no bytes
        /// and count 0. Callers then read the data callbacks with nextCall.
        /// </summary>
        private BIMTopicSession startSession(long serializerOid, out long topicId)
        {
            BIMTopicSession session = new BIMTopicSession("serial", _model);
            topicId = session.startTopicSession(serializerOid, roid, products.Select(p => (long)p["_i"]).ToArray(),
                (s, frame, raw, count) => _calls.Add((s, frame, raw, count)));
            var open = nextCall();
            Assert.Equal((session, null, null, 0L), (open.session, open.frame, open.raw, open.count));
            return session;
        }

        [Fact]
        public void serializersAndRevisionComeFromTheServer()
        {
            // The serializer oids looked up by plugin name must match the server's serializers
            // table, and they must differ from each other.
            long json = BIMServerAPI.applySerializerId(_model, BIMServerAPI.JsonStreamingPlugin);
            long geometry = BIMServerAPI.applySerializerId(_model, BIMServerAPI.BinaryGeomMessagingPlugin);
            Assert.Equal(BIMServerStandIn.serializers[BIMServerAPI.JsonStreamingPlugin], json);
            Assert.Equal(BIMServerStandIn.serializers[BIMServerAPI.BinaryGeomMessagingPlugin], geometry);
            Assert.NotEqual(json, geometry);
            Assert.Equal(roid, BIMServerAPI.fetchLastRevisionId(_model));
        }

        [Fact]
        public void topicsAreAppliedOrRefused()
        {
            long json = BIMServerAPI.applySerializerId(_model, BIMServerAPI.JsonStreamingPlugin);
            // The 0 among the oids does not end up in the index: only 1001 and 1002 are found, so
            // count is 2.
            long topicId = BIMServerAPI.applyTopicId(_model, roid, json, new long[] { 1001, 0, 1002 });
            BIMMetaSortedIndex selected = BIMServerAPI.syncLargeMetaDownload(_model, json, topicId);
            Assert.Equal(2, selected.count);
            Assert.NotNull(selected.find(1001));
            Assert.NotNull(selected.find(1002));
            // An empty oid list makes applyTopicId throw. applyTopicIdForSocket accepts the empty
            // list and returns a topic id different from the first one.
            Assert.Throws<Exception>(() => BIMServerAPI.applyTopicId(_model, roid, json, new long[0]));
            Assert.NotEqual(topicId, BIMServerAPI.applyTopicIdForSocket(_model, roid, json, new long[0]));

            _model.token = "wrong-token";
            // The server's rejection of the token comes back as an Exception whose message carries
            // both the parse-error text and the server's own "Invalid token".
            Exception refused = Assert.Throws<Exception>(() => BIMServerAPI.applyTopicId(_model, roid, json, new long[] { 1001 }));
            Assert.Contains("response parse error", refused.Message);
            Assert.Contains("Invalid token", refused.Message);
        }

        [Fact]
        public void metaDataDownloadIndexesEveryProduct()
        {
            long json = BIMServerAPI.applySerializerId(_model, BIMServerAPI.JsonStreamingPlugin);
            // A metadata topic takes no oid list; the index then holds every product, each found
            // by _i with _t as its type.
            long topicId = BIMServerAPI.applyTopicIdForDownloadMetaData(_model, roid, json);
            BIMMetaSortedIndex index = BIMServerAPI.syncLargeMetaDownload(_model, json, topicId);
            Assert.Equal(products.Length, index.count);
            foreach (JToken product in products)
            {
                Assert.Equal((string)product["_t"], index.find((long)product["_i"]).type);
            }
        }

        [Fact]
        public void geometryStreamReportsEachFrameThenCloses()
        {
            long topicId;
            BIMTopicSession session = startSession(BIMServerAPI.applySerializerId(_model, BIMServerAPI.BinaryGeomMessagingPlugin), out topicId);

            var start = nextCall();
            // Frame 1 is a BIMServerData for this topic; its raw bytes have 0 at offset 8.
            Assert.Equal(topicId, Assert.IsType<BIMServerData>(start.frame).topicId);
            Assert.Equal((session, 1L, (byte)0), (start.session, start.count, start.raw[8]));
            for (int index = 0; index < products.Length; index++)
            {
                var info = nextCall();
                byte[] raw = info.raw;
                // Layout of each product frame: bytes 0–7 are the topic id, byte 8 is 5, and bytes
                // 9–16 are the product oid. Six little-endian doubles follow at 17, 25, ..., 57
                // and must equal the file's bounds. Counts run 2, 3, ..., so the third product
                // arrives with count 4.
                Assert.Equal((topicId, 5, index + 2L), (BinaryPrimitives.ReadInt64LittleEndian(raw), raw[8], info.count));
                Assert.Equal((long)products[index]["_i"], BinaryPrimitives.ReadInt64LittleEndian(raw.AsSpan(9)));
                double[] bounds = Enumerable.Range(0, 6).Select(i => BinaryPrimitives.ReadDoubleLittleEndian(raw.AsSpan(17 + 8 * i))).ToArray();
                Assert.Equal(products[index]["bounds"].Select(b => (double)b), bounds);
            }
            var foot = nextCall();
            // The foot closes the stream with count products.Length + 2; for three products that
            // would be 5.
            Assert.Equal(topicId, Assert.IsType<BIMServerFootData>(foot.frame).topicId);
            Assert.Equal(products.Length + 2L, foot.count);

            // The foot's handler closes the socket inside this lock; after it no failure can come.
            lock (Globals.socketLock) { }
            // Once the lock is free, any callback raised after the foot would already be queued,
            // so an empty queue shows the foot was the last.
            Assert.Empty(_calls);
        }

        [Fact]
        public void streamClosedBeforeTheFootReportsOneFailure()
        {
            long topicId;
            // Over the JSON streaming serializer, the callback after open is a plain Exception
            // with count 0 rather than a data frame.
            BIMTopicSession session = startSession(BIMServerAPI.applySerializerId(_model, BIMServerAPI.JsonStreamingPlugin), out topicId);

            var failure = nextCall();
            Assert.IsType<Exception>(failure.frame);
            Assert.Equal((session, 0L), (failure.session, failure.count));
            // Closing the session after the failure must not raise another callback.
            session.closeTopicSession();
            Assert.Empty(_calls);

            // A stream peer that sends one empty binary frame: the session reports one failure.
            HttpListener peer = new HttpListener();
            // The peer accepts the WebSocket upgrade on its own free port and sends one
            // zero-length binary message. It then drains the socket until the client's Close and
            // answers with its own close.
            int port = freePort();
            peer.Prefixes.Add("http://127.0.0.1:" + port + "/");
            peer.Start();
            Task.Run(async () =>
            {
                WebSocket socket = (await (await peer.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
                await Task.Delay(200); // as the stand-in waits after a socket opens
                await socket.SendAsync(new ArraySegment<byte>(new byte[0]), WebSocketMessageType.Binary, true, CancellationToken.None);
                // The loop keeps the peer's side open, so the session is the side that starts
                // closing.
                while ((await socket.ReceiveAsync(new ArraySegment<byte>(new byte[4096]), CancellationToken.None)).MessageType != WebSocketMessageType.Close) { }
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            });
            // Only wsURL is repointed. httpURL still names the server, so the socket reaches the
            // peer while the other calls go to the server.
            _model.wsURL = "ws://127.0.0.1:" + port;
            session = startSession(BIMServerAPI.applySerializerId(_model, BIMServerAPI.BinaryGeomMessagingPlugin), out topicId);

            failure = nextCall();
            Assert.IsType<Exception>(failure.frame);
            Assert.Equal((session, 0L), (failure.session, failure.count));
            // Waits for Globals.socketLock, as after a foot, before checking that no second
            // failure was reported for the empty frame.
            lock (Globals.socketLock) { }
            Assert.Empty(_calls);
            peer.Stop();
        }
    }
}
