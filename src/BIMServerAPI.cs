/*
 * Wraps calls to a model server's JSON API and its download endpoint. The BIMServerModel passed to
 * each method supplies the HTTP base URL, the project poid and the token. Each API call is sent as
 * an interface/method/parameters object with the token beside it, posted to httpURL + "/json". The
 * reply is read with JObject at a fixed path, and a missing value raises parseException carrying
 * the raw reply. A typical flow gets a serializer oid by plugin class name, reads the project's
 * last revision id, asks for a download topic id for a query on that revision, and then fetches
 * the prepared data by topic id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BIMUnity
{
    public static class BIMServerAPI
    {
        /// <summary>
        /// Plugin class name that applySerializerId can turn into the JSON streaming serializer's
        /// oid.
        /// </summary>
        public static string JsonStreamingPlugin
        {
            get { return "org.bimserver.serializers.JsonStreamingSerializerPlugin"; }
        }
        /// <summary>
        /// Plugin class name of the binary geometry streaming serializer, looked up the same way
        /// through applySerializerId.
        /// </summary>
        public static string BinaryGeomMessagingPlugin
        {
            get { return "org.bimserver.serializers.binarygeometry.BinaryGeometryMessagingStreamingSerializerPlugin3"; }
        }

        #region Async Wrapper
        /// <summary>
        /// Asynchronous form of syncJson. responseAction gets either an exception or the whole
        /// reply body as text, never both. A null body is reported as nullDataException, and a null
        /// responseAction drops the outcome silently.
        /// </summary>
        private static void asyncJson(BIMServerModel model, string interf, string method, Dictionary<string, object> parameters, Action<Exception, string> responseAction)
        {
            Dictionary<string, object> request = new Dictionary<string, object>();
            request["interface"] = interf;
            request["method"] = method;
            request["parameters"] = parameters;

            // The token sits beside "request", not inside it, e.g.
            // {"request":{"interface":...,"method":...,"parameters":{...}},"token":"..."}.
            Dictionary<string, object> req = new Dictionary<string, object>();
            req["request"] = request;
            req["token"] = model.token;

            HttpSession.asyncPOSTJSON(model.httpURL + "/json", JsonConvert.SerializeObject(req), null, delegate (Exception exception, Stream result)
            {
                if (exception != null)
                {
                    if (responseAction != null) { responseAction(exception, null); }
                    return;
                }
                if (result == null)
                {
                    if (responseAction != null) { responseAction(nullDataException(), null); }
                    return;
                }
                string sourceResult = string.Empty;
                // The stream is read to the end and disposed before the callback runs, so the
                // callback gets only the text.
                using (StreamReader reader = new StreamReader(result)) { sourceResult = reader.ReadToEnd(); }
                if (responseAction != null) { responseAction(null, sourceResult); }
                return;
            });
        }
        #endregion

        #region Sync Wrapper
        /// <summary>
        /// Blocking form of the same envelope. It returns the raw JSON reply, and each caller
        /// extracts its own path from it.
        /// </summary>
        private static string syncJson(BIMServerModel model, string interfaceName, string method, Dictionary<string, object> parameters)
        {
            Dictionary<string, object> request = new Dictionary<string, object>();
            request["interface"] = interfaceName;
            request["method"] = method;
            request["parameters"] = parameters;

            string req = JsonConvert.SerializeObject(new Dictionary<string, object>()
            {
                { "request", request },
                { "token", model.token }
            });

            string result = HttpSession.syncPOSTJSON<string>(model.httpURL + "/json", req, null, null);
            // A null reply becomes an exception rather than a null return, so callers can parse
            // the result without checking.
            if (result == null) { throw nullDataException(); }
            return result;
        }

        //Download Streaming Meta
        public static BIMMetaSortedIndex syncLargeMetaDownload(BIMServerModel model, long oid, long topicId, Func<Stream, BIMMetaSortedIndex> streamHandle = null)
        {
            // Fetches the data prepared for a topic by one of the applyTopicId methods and turns
            // the response stream into a BIMMetaSortedIndex, using the default parser unless a
            // streamHandle is supplied.
            Debug.LogFormat("start request meta data------{0}", DateTime.Now);
            // Everything travels as query parameters. For example, serializer oid 42 and topic 7
            // give ".../download?token=<token>&serializerOid=42&topicId=7", with "D" producing
            // plain decimal digits.
            string download = model.httpURL + "/download" +
                string.Format("?token={0}&serializerOid={1}&topicId={2}",
                              model.token, oid.ToString("D"), topicId.ToString("D"));
            // The default handler streams the JSON instead of loading it whole. It skips tokens up
            // to the first array start and then deserializes each object it meets into a BIMMeta.
            if (streamHandle == null)
            {
                streamHandle = delegate (Stream stream)
                {
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        using (JsonTextReader jsonReader = new JsonTextReader(sr))
                        {
                            JsonSerializer serializer = new JsonSerializer();
                            // This stops at the first StartArray anywhere in the document. If
                            // there is none, the reader is exhausted, the next loop reads nothing,
                            // and an empty index is returned.
                            while (jsonReader.Read())
                            {
                                if (jsonReader.TokenType == JsonToken.StartArray)
                                {
                                    //fetch product
                                    break;
                                }
                            }
                            //read product array
                            List<BIMMetaSortedIndex.BIMMeta> tmpList = new List<BIMMetaSortedIndex.BIMMeta>();
                            while (jsonReader.Read())
                            {
                                // Deserialize consumes a whole object, including any objects
                                // nested in it, so only objects whose start this loop reaches are
                                // added. The loop runs to the end of the stream rather than
                                // stopping at the array's end.
                                if (jsonReader.TokenType == JsonToken.StartObject)
                                {
                                    BIMMetaSortedIndex.BIMMeta productInfo = serializer.Deserialize(jsonReader, typeof(BIMMetaSortedIndex.BIMMeta)) as BIMMetaSortedIndex.BIMMeta;
                                    tmpList.Add(productInfo);
                                }
                            }
                            return new BIMMetaSortedIndex(tmpList.ToArray());
                        }
                    }
                };
            }


            // Posts an empty body to the download URL. The handler's return value becomes this
            // method's result.
            return HttpSession.syncPOSTJSON<BIMMetaSortedIndex>(download, string.Empty, null, streamHandle);
        }
        #endregion

        private static Exception nullDataException()
        {
            return new Exception("BIMServerSession: response data null");
        }

        /// <summary>
        /// The raw reply goes into the message so that an error response or an unexpected shape can
        /// be inspected.
        /// </summary>
        private static Exception parseException(string result)
        {
            return new Exception(string.Format("BIMServerSession: response parse error\n{0}", result));

        }

        /// <summary>
        /// Requests a download topic for specific objects of revision roid. It sends a
        /// {"oids":[...]} query and returns the id found at response.result, which
        /// syncLargeMetaDownload takes as topicId.
        /// </summary>
        public static long applyTopicId(BIMServerModel model, long roid, long serializerOid, long[] oids)
        {
            // Only a null or empty array is rejected. An array holding only zeros passes this
            // check and produces {"oids":[]}.
            if (oids == null || oids.Length == 0)
            {
                throw new Exception("BIMServerSession: oids empty");
            }

            List<string> oidsArray = new List<string>();
            for (int index = 0; index < oids.Length; index++)
            {
                long eachOid = oids[index];
                // Zero oids are dropped, e.g. {5, 0, 9} yields {"oids":[5,9]}.
                if (eachOid != 0)
                {
                    oidsArray.Add(eachOid.ToString());
                }
            }

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            // The query is built by hand as JSON text and then serialized again as a string value
            // inside parameters.
            parameters["query"] = "{\"oids\":[" + string.Join(",", oidsArray.ToArray()) + "]}";
            parameters["roids"] = new List<string> { roid.ToString("D") };
            parameters["serializerOid"] = serializerOid.ToString("D");
            // With sync false, the reply's result is read as a topic id, and the data is fetched
            // separately by that id.
            parameters["sync"] = false;

            string query_result = syncJson(model, "org.bimserver.ServiceInterface", "download", parameters);
            JObject queryObject = JObject.Parse(query_result);
            var topicId = queryObject.SelectToken("response.result");
            if (topicId == null) { throw parseException(query_result); }
            // The cast throws if response.result is present but is not a number.
            return (long)topicId;
        }

        /// <summary>
        /// Fixed metadata query over a whole revision. Its defines reuse each other recursively, so
        /// IsDecomposedBy and ContainsElements are followed from IfcProject down to any depth, and
        /// product Representation and geometry are pulled in along the way. The query list also
        /// asks for representation, presentation layer, classification and unit types.
        /// </summary>
        private static readonly string QueryObjects = "{\"defines\":" +
            "{" +
                "\"Representation\":" +
                "{" +
                "\"type\":\"IfcProduct\"," +
                "\"fields\":[\"Representation\",\"geometry\"]" +
                "}," +
                "\"ContainsElementsDefine\":" +
                "{" +
                "\"type\":\"IfcSpatialStructureElement\"," +
                "\"field\":\"ContainsElements\"," +
                "\"include\":" +
                "{" +
                    "\"type\":\"IfcRelContainedInSpatialStructure\"," +
                    "\"field\":\"RelatedElements\"," +
                    "\"includes\":" +
                    "[" +
                    "\"IsDecomposedByDefine\"," +
                    "\"ContainsElementsDefine\"" +
                    ",\"Representation\"" +
                    "]" +
                "}" +
                "}," +
                "\"IsDecomposedByDefine\":" +
                "{" +
                "\"type\":\"IfcObjectDefinition\"," +
                "\"field\":\"IsDecomposedBy\"," +
                "\"include\":" +
                "{" +
                    "\"type\":\"IfcRelDecomposes\"," +
                    "\"field\":\"RelatedObjects\"," +
                    "\"includes\":" +
                    "[" +
                    "\"IsDecomposedByDefine\"," +
                    "\"ContainsElementsDefine\"" +
                    ",\"Representation\"" +
                    "]" +
                "}" +
                "}" +
            "}," +
            "\"queries\":" +
            "[" +
                "{" +
                  "\"type\":\"IfcProject\"," +
                  "\"includes\":" +
                  "[" +
                    "\"IsDecomposedByDefine\"" +
                    ",\"ContainsElementsDefine\"" +
                  "]" +
                "}," +
                "{" +
                  "\"type\":\"IfcRepresentation\"," +
                  "\"includeAllSubtypes\":true" +
                "}," +
                "{" +
                  "\"type\":\"IfcProductRepresentation\"" +
                "}," +
                "{" +
                  "\"type\":\"IfcPresentationLayerWithStyle\"" +
                "}," +
                "{" +
                  "\"type\":\"IfcProduct\"," +
                  "\"includeAllSubtypes\":true" +
                "}," +
                "{" +
                  "\"type\":\"IfcProductDefinitionShape\"" +
                "}," +
                "{" +
                  "\"type\":\"IfcPresentationLayerAssignment\"" +
                "}," +
                "{" +
                  "\"type\":\"IfcRelAssociatesClassification\"," +
                  "\"includes\":" +
                  "[" +
                  "{" +
                    "\"type\":\"IfcRelAssociatesClassification\"," +
                    "\"field\":\"RelatedObjects\"" +
                  "}," +
                  "{" +
                    "\"type\":\"IfcRelAssociatesClassification\"," +
                    "\"field\":\"RelatingClassification\"" +
                  "}" +
                  "]" +
                "}," +
                "{" +
                  "\"type\":\"IfcSIUnit\"" +
                "}," +
                "{" +
                  "\"type\":\"IfcPresentationLayerAssignment\"" +
                "}" +
            "]" +
            "}";

        /// <summary>
        /// Same request as applyTopicId, but it uses the fixed QueryObjects for the whole revision
        /// instead of an oid list.
        /// </summary>
        public static long applyTopicIdForDownloadMetaData(BIMServerModel model, long roid, long serializerOid)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["query"] = QueryObjects;
            parameters["roids"] = new List<string> { roid.ToString("D") };
            parameters["serializerOid"] = serializerOid.ToString("D");
            parameters["sync"] = false;

            string query_result = syncJson(model, "org.bimserver.ServiceInterface", "download", parameters);
            JObject queryObject = JObject.Parse(query_result);
            var topicId = queryObject.SelectToken("response.result");
            if (topicId == null) { throw parseException(query_result); }
            return (long)topicId;
        }


        /// <summary>
        /// Builds a GeometryInfo query whose include pulls each GeometryInfo's data field, for the
        /// socket stream opened by BIMTopicSession. Unlike applyTopicId, zero oids are kept and an
        /// empty array is allowed.
        /// </summary>
        public static long applyTopicIdForSocket(BIMServerModel model, long roid, long serializerOid, long[] oidArray)
        {
            if (oidArray == null) { throw new Exception("BIMServerSession: dataBlock empty"); }

            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("{\"type\":\"GeometryInfo\",");
            builder.Append("\"oids\":[");
            for (int index = 0; index < oidArray.Length; index++)
            {
                builder.AppendFormat("{0},", oidArray[index].ToString());
            }
            // Strips the trailing comma, e.g. {3,8} gives "3,8," and then "3,8". The guard keeps
            // an empty array from removing the "[".
            if (oidArray.Length > 0) { builder.Remove(builder.Length - 1, 1); }
            builder.Append("],");
            builder.Append("\"include\":{\"type\":\"GeometryInfo\"," +
                                        "\"field\":\"data\"}}");

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["roids"] = new List<string> { roid.ToString("D") };
            parameters["query"] = builder.ToString();
            parameters["sync"] = "false";
            parameters["serializerOid"] = serializerOid;

            string query_result = syncJson(model, "org.bimserver.ServiceInterface", "download", parameters);
            JObject queryObject = JObject.Parse(query_result);
            var topicId = queryObject.SelectToken("response.result");
            if (topicId == null) { throw parseException(query_result); }
            return (long)topicId;
        }

        /// <summary>
        /// Returns the oid found at response.result.oid for the serializer registered under the
        /// given plugin class name.
        /// </summary>
        public static long applySerializerId(BIMServerModel model, string plugin)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["pluginClassName"] = plugin;

            string query_result = syncJson(model, "org.bimserver.PluginInterface", "getSerializerByPluginClassName", parameters);
            JObject queryObject = JObject.Parse(query_result);
            var serializerOid = queryObject.SelectToken("response.result.oid");
            if (serializerOid == null) { throw parseException(query_result); }
            return (long)serializerOid;
        }

        /// <summary>
        /// Reads the project named by model.poid and returns its lastRevisionId, the value that the
        /// topic requests take as roid.
        /// </summary>
        public static long fetchLastRevisionId(BIMServerModel model)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["poid"] = model.poid.ToString("D");

            string query_result = syncJson(model, "org.bimserver.ServiceInterface", "getProjectByPoid", parameters);
            JObject queryObject = JObject.Parse(query_result);
            var lastRevisionId = queryObject.SelectToken("response.result.lastRevisionId");
            if (lastRevisionId == null) { throw parseException(query_result); }
            return (long)lastRevisionId;
        }
    }
}
