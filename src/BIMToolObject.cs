/*
 * Fetches BIM model data for a job and passes it to the app along with progress reports.
 * BIMDeskSession builds API URLs from the static domain, sends form-encoded requests with a
 * Referer header, and turns each reply into JSON or an exception; fetchBIMServerInfo uses it to
 * get the server model for a job. BIMServerClient calls that from prepare, caches the revision id
 * and serializer oid, and then does one of two things. fetchProperty walks the property relations
 * of one element, and frameFetchData downloads all metadata and streams geometry over a WebSocket.
 * Work runs on Loom background threads, and callbacks are queued back to the main thread.
 */
using System;
using System.Net;
using System.Collections.Generic;

using System.Threading;
using WebSocketSharp;

using BIMUnity;

using UnityEngine;
using SimpleJSON;

namespace BIMUnity
{
    
/// <summary>
/// Static helpers for the desk API. domain must be set before any request, because every URL and
/// Referer is derived from it.
/// </summary>
public static class BIMDeskSession
{
    /// <summary>
    /// Base address including its scheme. Requests go to "{domain}/{version}/api{path}", so version
    /// "v1" and path "/view/ifc" give "{domain}/v1/api/view/ifc".
    /// </summary>
    public static string domain { get; set; }

    static void asyncGET(string version, string path, Dictionary<string, string> parameters, Action<Exception, JSONNode> responseAction)
    {
        // Read once so the URL and the Referer use the same value even if domain is changed during
        // the call.
        string _domain = domain;
        HttpSession.asyncGET(
            string.Format("{0}/{1}/api{2}", _domain, version, path),
            parameters,
            new Dictionary<HttpRequestHeader, object>() {
                {HttpRequestHeader.Referer, _domain.Substring( _domain.IndexOf("://") + 3 )},
                {HttpRequestHeader.ContentType, "application/x-www-form-urlencoded; charset=UTF-8"}
            },
            (WebException ex, string result) => {

            // responseAction receives exactly one outcome: the transport error, nullDataException
            // for a missing body, parseException carrying the raw text when parsing yields null,
            // or the parsed node with a null exception. When responseAction is null, the result is
            // dropped.
            if (ex != null)
            {
                if (responseAction != null) responseAction(ex, null);
            }else{

                if (result == null)
                {

                    if (responseAction != null) responseAction(nullDataException(), null);

                }else{

                    JSONNode jobj = JSONNode.Parse(result);
                    if (jobj == null)
                    {

                        if (responseAction != null) responseAction(parseException(result), null);

                    }else{

                        if (responseAction != null) responseAction(null, jobj);

                    }
                }
            }
        });
    }

    /// <summary>
    /// Blocking counterpart. It returns the parsed node, or throws the same null-data and parse
    /// exceptions instead of passing them to a callback.
    /// </summary>
    static JSONNode syncGET(string version, string path, Dictionary<string, string> parameters)
    {

        string _domain = domain;
        string result = HttpSession.syncPOST(
            string.Format("{0}/{1}/api{2}", _domain, version, path),
            parameters,
            new Dictionary<HttpRequestHeader, object>() {
                {HttpRequestHeader.Referer, _domain.Substring( _domain.IndexOf("://") + 3 )},
                {HttpRequestHeader.ContentType, "application/x-www-form-urlencoded; charset=UTF-8"}
            });

        if (result == null) throw nullDataException();

        JSONNode jobj = JSONNode.Parse(result);
        if (jobj == null) throw parseException(result);

        return jobj;
    }

    /// <summary>
    /// Same outcome handling as asyncGET, sent through HttpSession.asyncPOST.
    /// </summary>
    static void asyncPOST(string version, string path, Dictionary<string, string> parameters, Action<Exception, JSONNode> responseAction)
    {
        string _domain = domain;
        HttpSession.asyncPOST(
            string.Format("{0}/{1}/api{2}", _domain, version, path),
            parameters,
            new Dictionary<HttpRequestHeader, object>() {
                {HttpRequestHeader.Referer, _domain.Substring( _domain.IndexOf("://") + 3 )},
                {HttpRequestHeader.ContentType, "application/x-www-form-urlencoded; charset=UTF-8"}
            },
            (Exception ex, string result) => {

            if (ex != null)
            {
                if (responseAction != null) responseAction(ex, null);
            }else{

                if (result == null)
                {
                    if (responseAction != null) responseAction(nullDataException(), null);
                }else{

                    JSONNode jobj = JSONNode.Parse(result);
                    if (jobj == null)
                    {
                        if (responseAction != null) responseAction(parseException(result), null);

                    }else{
                        if (responseAction != null) responseAction(null, jobj);
                    }

                }
            }
        });
    }

    static JSONNode syncPOST(string version, string path, Dictionary<string, string> parameters)
    {
        string _domain = domain;
        string result = HttpSession.syncPOST(
            string.Format("{0}/{1}/api{2}", _domain, version, path),
            parameters,
            new Dictionary<HttpRequestHeader, object>() {
                {HttpRequestHeader.Referer, _domain.Substring( _domain.IndexOf("://") + 3 )},
                {HttpRequestHeader.ContentType, "application/x-www-form-urlencoded; charset=UTF-8"}
            });

        if (result == null) throw nullDataException();

        JSONNode jobj = JSONNode.Parse(result);
        if (jobj == null) throw parseException(result);

        return jobj;
    }

    /// <summary>
    /// The message embeds the whole JSON reply so the failing response can be inspected.
    /// </summary>
    static Exception interfaceException(JSONNode result)
    {
        return new Exception(string.Format("BIMDeskSession: interface error\n{0}", result));
    }

    static Exception parseException(string result)
    {
        return new Exception(string.Format("BIMDeskSession: response parse error\n{0}", result));
    }

    static Exception nullDataException()
    {
        return new Exception("BIMDeskSession: response data null");
    }

    /// <summary>
    /// Asks the desk API for the server details of a job. The reply must be a JSON object whose
    /// "code" is the number 0; otherwise interfaceException is thrown. Every failure inside the
    /// try, including that one, reaches the caller wrapped in an Exception with the message
    /// "BIMDeskSession".
    /// </summary>
    public static BIMDeskServerModel fetchBIMServerInfo(string jobId)
    {
        // This check sits before the try, so an empty or null jobId is thrown unwrapped.
        if (string.IsNullOrEmpty(jobId)) throw new Exception("BIMDeskSession: null jobId");

        Dictionary<string, string> parameters = new Dictionary<string, string>();
        parameters["jobId"] = jobId;

        try
        {
            JSONNode jobj = syncGET("v1", "/view/ifc", parameters);

            if (!jobj.IsObject || jobj["code"]==null || !jobj["code"].IsNumber || jobj["code"].AsInt != 0) throw interfaceException(jobj);

            return new BIMDeskServerModel(jobj["result"]);

        }catch (Exception ex){
            throw new Exception("BIMDeskSession", ex);
        }

    }
}


/// <summary>
/// Per-job client. prepare fills the server model, revision id and serializer oid, and later
/// fetches reuse them.
/// </summary>
public sealed class BIMServerClient : IDisposable
{
    BIMDeskServerModel _server;
    string _jobId;

    /// <summary>
    /// Serializes the bodies of socketDidReceiveMessage so that file writes and progress reports
    /// coming from socket threads do not interleave.
    /// </summary>
    object socketLock = new object();

    WebSocket _socket;

    public BIMServerClient(string jobId)
    {
        this._jobId = jobId;
    }

    public BIMDeskServerModel server
    {
        get{
            return _server;
        }
    }

    public string jobId
    {
        get{
            return _jobId;
        }
    }

    /// <summary>
    /// Explicit interface implementation, so callers must cast to IDisposable. It closes the socket
    /// and file manager, then clears the job id, so a later prepare throws "null jobId".
    /// </summary>
    void IDisposable.Dispose()
    {
        closeSocket();

        _semaphore = null;

        _jobId = null;
        _server = null;
    }

    /// <summary>
    /// True only when the server model, the revision id and the serializer oid are all present. A
    /// value of zero counts as unset for both ids.
    /// </summary>
    public bool prepared
    {
        get{ return _server != null && _lastRevisionId != 0 && _serializerOid != 0; }
    }

    /// <summary>
    /// Refetches the server model on every call, but fetches the revision id and the JSON streaming
    /// serializer oid only while they are still zero. It blocks on network calls; both callers in
    /// this class run it on a Loom worker. It throws if the server has no token, because
    /// socketDidOpen sends that token.
    /// </summary>
    public void prepare()
    {
        if (_jobId == null) throw new Exception("BIMServerClient: null jobId");

        try
        {
            _server = BIMDeskSession.fetchBIMServerInfo(_jobId);
        }catch (Exception e){
            throw new Exception("BIMServerClient", e);
        }

        if (_server.token == null) throw new Exception("BIMServerClient: null token");

        try
        {
            if (_lastRevisionId == 0) _lastRevisionId = BIMServerSession.fetchLastRevisionId(_server);
            if (_serializerOid == 0) _serializerOid = BIMServerSession.applySerializerId(_server, BIMServerSession.JsonStreamingPlugin);
        }catch (Exception e){
            throw new Exception("BIMServerClient", e);
        }
    }

    /// <summary>
    /// Builds {"name", "properties"} for one element. The first two entries are the base category
    /// (GUID) and the calculated category (area, volume). The calculated entry is JSONNull when the
    /// renderer has no metadata for data.oid.
    /// </summary>
    public void fetchProperty(BIMMetaData.BIMMeta data, Action<Exception, JSONNode> responseAction)
    {

        Action<Exception, JSONNode> asyncMainThread = (ex, node) =>
        {
            if (responseAction!=null) Loom.QueueOnMainThread(()=>{ responseAction(ex, node); });
        };

        JSONNode propertyObject = new JSONObject();
        propertyObject.Add("name", data.name ?? "unknown");

        JSONNode properties = new JSONArray();

        //BaseProperty
        properties.Add( getBaseProperty(data) );
        //CalculatedProperty
        properties.Add( getCalculateProperty(AppDelegate.instance.renderer.metaData[data.oid]) );

        // With no isDefinedBy ids there is nothing to look up, so the result is delivered
        // immediately on the calling thread rather than queued to the main thread.
        if (data.isDefinedBy == null || data.isDefinedBy.Length==0)
        {

            propertyObject.Add("properties", properties);

            responseAction(null, propertyObject);
            return;
        }

        // Makes three levels of lookups, each an applyTopicId followed by a syncDownload. First it
        // fetches the isDefinedBy relations, then the property definitions they point to through
        // relatingPropertyDefinition, then, for each definition, the properties listed in
        // hasProperties. Each definition becomes a category whose propertyList holds key and
        // nominalValue pairs.
        Loom.RunAsync(()=>
        {
            try
            {
                // Any failure here, including one inside prepare, is caught below and sent to
                // responseAction on the main thread with a null node.
                if (!prepared) prepare();

                long topicId = BIMServerSession.applyTopicId(_server, _lastRevisionId, _serializerOid, data.isDefinedBy);

                BIMMetaData metaData = BIMServerSession.syncDownload(_server, _serializerOid, topicId);

                List<long> idList = new List<long>();
                foreach (var pair in metaData) idList.Add(pair.Value.relatingPropertyDefinition);

                long topicId2 = BIMServerSession.applyTopicId(_server, _lastRevisionId, _serializerOid, idList.ToArray());

                BIMMetaData metaData2 = BIMServerSession.syncDownload(_server, _serializerOid, topicId2);

                foreach (var pair in metaData2)
                {
                    BIMMetaData.BIMMeta meta = pair.Value;

                    JSONNode property = new JSONObject();
                    property.Add("categoryName", meta.name ?? "unknown");

                    if (meta.hasProperties != null && meta.hasProperties.Length>0)
                    {
                        long topicId3 = BIMServerSession.applyTopicId(_server, _lastRevisionId, _serializerOid, meta.hasProperties);

                        BIMMetaData metaData3 = BIMServerSession.syncDownload(_server, _serializerOid, topicId3);

                        JSONNode propertyList = new JSONArray();

                        foreach (var pair2 in metaData3)
                        {
                            BIMMetaData.BIMMeta meta2 = pair2.Value;

                            JSONNode subProperty = new JSONObject();
                            subProperty.Add("key", meta2.name ?? "unknown");
                            // A missing value is written as JSON null rather than skipped, so
                            // every key stays in the list.
                            subProperty.Add("value", meta2.nominalValue ?? new JSONNull());

                            propertyList.Add(subProperty);
                        }

                        property.Add("propertyList", propertyList);
                    }

                    properties.Add(property);
                }


                propertyObject.Add("properties", properties);

                asyncMainThread(null, propertyObject);

            }catch(Exception e){
                asyncMainThread(e, null);
            }
        });
    }

    /// <summary>
    /// Builds the GUID category, named after data.name or, when that is null, after data.type.
    /// </summary>
    static JSONNode getBaseProperty(BIMMetaData.BIMMeta data)
    {

        JSONNode baseProperty = new JSONObject();
        baseProperty.Add("categoryName",  data.name ?? data.type);

        JSONNode guidProperty = new JSONObject();
        guidProperty.Add("key", "GUID");
        guidProperty.Add("value", data.globalId);

        JSONNode propertyList = new JSONArray();
        propertyList.Add(guidProperty);

        baseProperty.Add("propertyList", propertyList);

        return baseProperty;
    }

    static JSONNode getCalculateProperty(BIMMetaData.BIMMeta info)
    {

        if (info == null) return new JSONNull();

        JSONNode baseProperty = new JSONObject();
        baseProperty.Add("categoryName",  "Calculated");

        JSONNode areaProperty = new JSONObject();
        JSONNode volumeProperty = new JSONObject();

        areaProperty.Add("key", "area");
        areaProperty.Add("value", info.area);

        volumeProperty.Add("key", "volume");
        volumeProperty.Add("value", info.volume);

        JSONNode propertyList = new JSONArray();
        propertyList.Add(areaProperty);
        propertyList.Add(volumeProperty);

        baseProperty.Add("propertyList", propertyList);

        return baseProperty;
    }

    /// <summary>
    /// Created on each frameFetchData call with an initial count of 0 and a maximum of 1, so the
    /// worker waits until the main thread has handled the metadata.
    /// </summary>
    Semaphore _semaphore;

    long _lastRevisionId;
    long _serializerOid;

    /// <summary>
    /// Wraps the caller's callback so that every report is queued to the main thread. Progress
    /// reports pass a null object and a fraction, errors pass the exception with 0, and geometry
    /// chunks pass the parsed data.
    /// </summary>
    Action<object, float> _downloadAction;

    /// <summary>
    /// Runs a download pipeline on a Loom worker. It prepares if needed, requests and downloads the
    /// metadata JSON, saves it through fileManager, and hands the parsed BIMMetaData to the
    /// callback. It then requests a binary geometry serializer and topic and opens the stream
    /// socket. Progress rises in fixed steps from 0.06 to 0.28, and the socket handlers carry it
    /// from 0.3 to 1.
    /// </summary>
    public void frameFetchData(Action<object, float> responseAction)
    {
        _downloadAction = (obj, percent) =>
        {
            if (responseAction!=null) Loom.QueueOnMainThread(()=>{ responseAction(obj, percent); });
        };

        _semaphore = new Semaphore(0, 1);

        Loom.RunAsync(()=>
        {
            try
            {
                if (!prepared)
                {
                    prepare();

                    _downloadAction(null, 0.06f);
                }

                long topicId = BIMServerSession.applyTopicIdForDownloadMetaData(_server, _lastRevisionId, _serializerOid);

                _downloadAction(null, 0.08f);

                string metaJson = BIMServerSession.syncLargeMetaDownload(_server, _serializerOid, topicId);

                _downloadAction(null, 0.16f);

                AppDelegate.instance.fileManager.writeMetaData(metaJson);

                _downloadAction(null, 0.2f);

                BIMMetaData metaData = new BIMMetaData(metaJson);

                Loom.QueueOnMainThread(()=>
                {
                    // A percent of 0 here marks this call as the metadata delivery rather than
                    // progress. The worker is released even when there is no callback or it throws.
                    try
                    {
                        if (responseAction != null) responseAction(metaData, 0f);
                    }
                    finally
                    {
                        _semaphore.Release();
                    }
                });
                
                // Blocks until the main-thread delivery above releases the semaphore, so the
                // socket topic is requested only after the callback has run.
                _semaphore.WaitOne();

                _downloadAction(null, 0.24f);

                

                long endSerializerOid = BIMServerSession.applySerializerId(_server, BIMServerSession.BinaryGeomMessagingPlugin);

                _downloadAction(null, 0.26f);

                // Stored in a field because socketDidOpen, which runs on the socket's thread,
                // sends it.
                _socketTopicId = BIMServerSession.applyTopicIdForSocket(_server, _lastRevisionId, endSerializerOid, metaData);

                _downloadAction(null, 0.28f);

                _socket = new WebSocket(_server.wsURL+"/stream");
                _socket.OnOpen += socketDidOpen;
                _socket.OnMessage += socketDidReceiveMessage;
                _socket.OnError += socketDidFailed;
                _socket.OnClose += socketDidClose;
                _socket.Connect();

            }catch(Exception e){
                // A failing step ends the pipeline at that point; the error is logged and reported
                // with percent 0.
                Debug.LogException(e);
                _downloadAction(e, 0);
            }
        });
    }

    /// <summary>
    /// Closes the file manager even when there is no socket. Handlers are detached before Close, so
    /// this close does not reach socketDidClose.
    /// </summary>
    void closeSocket()
    {
        AppDelegate.instance.fileManager.close();

        if(_socket!=null)
        {
            _socket.OnOpen -= socketDidOpen;
            _socket.OnMessage -= socketDidReceiveMessage;
            _socket.OnError -= socketDidFailed;
            _socket.OnClose -= socketDidClose;
            _socket.Close();
        }
    }

    long _socketTopicId;

    /// <summary>
    /// Sends the download request {"action":"download","token","topicId"} and reports 0.3 progress.
    /// An empty serialization is reported as an error, and the socket is closed.
    /// </summary>
    void socketDidOpen(object sender, EventArgs e)
    {
        Debug.Log("Socket open successfully");
        JSONObject jobj = new JSONObject();
        jobj.Add("action", "download");
        jobj.Add("token", _server.token);
        jobj.Add("topicId", _socketTopicId);

        string query = jobj.ToString();

        if (string.IsNullOrEmpty(query))
        {
            _downloadAction(new Exception("Socket query failed"), 0);
            closeSocket();

            return;
        }

        _downloadAction(null, 0.3f);

        _socket.Send( query );
    }

    /// <summary>
    /// Messages containing "welcome" are ignored. Other non-empty messages are written through
    /// fileManager and parsed. A BIMServerFootData result ends the stream: it is reported with
    /// percent 1 and the socket is closed.
    /// </summary>
    void socketDidReceiveMessage(object sender, MessageEventArgs e)
    {
        string msg = System.Text.Encoding.UTF8.GetString(e.RawData);

        if (msg.Contains("welcome"))
        {

        }else{
            lock (socketLock)
            {
                if(e.RawData!=null && e.RawData.Length>0){

                    AppDelegate.instance.fileManager.write(e.RawData);
                    object data = BIMServerDataParser.parse(e.RawData);

                    if (data is BIMServerFootData)
                    {
                        _downloadAction(data, 1);

                        closeSocket();
                    }else{

                        // allCount divides the renderer's metadata count by a factor that shrinks
                        // as the count grows. Written progress is then mapped into 0.3 to 1 and
                        // capped at 0.99, so only the footer reports 1. Example: a count of 5000
                        // uses 4, giving 1250; with currentWrittenCount at 625, the percent is
                        // 625/1250*0.7+0.3 = 0.65.
                        int count = AppDelegate.instance.renderer.metaData.count;
                        float splitCount = count > 20000 ? 2.5f :
                            count > 10000 ? 3f :
                            count > 3000 ? 4f :
                            count > 100 ? 5f
                            : 6f;
                        float allCount = count / splitCount;

                        float percent = AppDelegate.instance.fileManager.currentWrittenCount / allCount * 0.7f + 0.30f;


                        _downloadAction(data, percent < 1 ? percent : 0.99f);
                            
                    }

                }else{

                    _downloadAction(new Exception("Socket received empty message"), 0);
                    closeSocket();
                }
            }
        }
    }

    /// <summary>
    /// A socket error is reported with percent 0 and ends the stream.
    /// </summary>
    void socketDidFailed(object sender, ErrorEventArgs e)
    {
        _downloadAction(e.Exception, 0);
        closeSocket();
    }

    /// <summary>
    /// Handles closes that the socket reports on its own. A close started by closeSocket does not
    /// arrive here, because closeSocket removes the handlers first.
    /// </summary>
    void socketDidClose(object sender, CloseEventArgs e)
    {
        Debug.Log("Socket close: "+e.Reason);
        closeSocket();
    }
}

}
