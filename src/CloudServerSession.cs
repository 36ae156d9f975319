/*
 * Runs one streaming download per BIMTopicSession. startTopicSession asks the server for a topic
 * id for a set of geometry oids and opens a WebSocket to wsURL + "/stream". Once the socket opens,
 * it sends a download action naming that topic. Each incoming frame is parsed by
 * BIMServerDataParser and passed, with its raw bytes and a running frame count, to the caller's
 * callback. A foot frame or an empty frame ends the session, and hasReportComplete makes a close
 * that comes without such an ending be reported once as an error.
 */
using System;
using System.Collections.Generic;
using System.Text;
using WebSocketSharp;
using UnityEngine;
using Newtonsoft.Json;

//serialId: is used to indentify the topic session. 
//topic: is the operation context which maintain with some important values.
//session: is the process which consist with send request && connect socket && receiving data
//token: request token
namespace BIMUnity
{
    /// <summary>
    /// Process-wide locks. Every session's message handler takes socketLock, so frames from all
    /// sessions are handled one at a time.
    /// </summary>
    public static class Globals
    {
        public static object socketLock = new object();
        public static object fileIOLock = new object();
    }

    public sealed class BIMTopicSession : IDisposable
    {
        string _serialId;
        BIMServerModel _server;

        //For Querying and Downloading
        long _lastRevisionId;

        //For Socket && Binary data downloading
        long _socketTopicId;
        WebSocket _socket;
        /// <summary>
        /// Counts data frames, so the first frame reaches the callback with count 1; the greeting
        /// is not counted.
        /// </summary>
        long fragmentCount = 0;
        /// <summary>
        /// Set once the callback has been told the session ended, so socketDidClose does not report
        /// that end a second time.
        /// </summary>
        bool hasReportComplete = false;
        /// <summary>
        /// Arguments: the session; a parsed frame, an Exception, or null for the start signal; the
        /// raw bytes; the frame count.
        /// </summary>
        Action<BIMTopicSession, object, byte[], long> _sessionCallback;

        public BIMTopicSession(string serialId, BIMServerModel server)
        {
            _server = server;
            _serialId = serialId;
        }

        void IDisposable.Dispose()
        {
            prefixLog("close socket due to dispose");
            closeSocket();
        }

        public string serialId
        {
            get { return _serialId; }
        }

        /// <summary>
        /// The topic id is fetched synchronously before connecting, so socketDidOpen has it to
        /// send. oids must not be null, since its Length is logged first, and a socket that already
        /// exists is not reconnected.
        /// </summary>
        public long startTopicSession(long binSerializerId, long lastRevisionId, long[] oids, Action<BIMTopicSession, object, byte[], long> sessionCallback)
        {
            prefixLog("start, with oids count {0}", oids.Length);
            _lastRevisionId = lastRevisionId;
            _sessionCallback = sessionCallback;

            //request topic
            _socketTopicId = BIMServerAPI.applyTopicIdForSocket(_server, _lastRevisionId, binSerializerId, oids);

            //register socket and connect
            if (_socket == null)
            {
                _socket = new WebSocket( _server.wsURL+ "/stream" );

                // Handlers are attached before Connect so that the open event and the first
                // messages reach them.
                _socket.OnOpen += socketDidOpen;
                _socket.OnMessage += socketDidReceiveMessage;
                _socket.OnError += socketDidFailed;
                _socket.OnClose += socketDidClose;
                _socket.Connect();
            }
            return _socketTopicId;
        }

        public void closeTopicSession()
        {
            Debug.LogFormat("quit topic session {0}", serialId);
            closeSocket();
        }

        /// <summary>
        /// Handlers are detached before Close, so socketDidClose runs only for closes this class
        /// did not start.
        /// </summary>
        void closeSocket()
        {
            if (_socket != null)
            {
                _socket.OnOpen -= socketDidOpen;
                _socket.OnMessage -= socketDidReceiveMessage;
                _socket.OnError -= socketDidFailed;
                _socket.OnClose -= socketDidClose;
                _socket.Close();
            }
        }

        /// <summary>
        /// Sends {"action":"download","token":...,"topicId":...}. It then calls back with no
        /// object, no data and count 0 as the signal that the session has started.
        /// </summary>
        void socketDidOpen(object sender, EventArgs e)
        {
            Dictionary<string, object> request = new Dictionary<string, object>();
            request["action"] = "download";
            request["token"] = _server.token;
            request["topicId"] = _socketTopicId;
            string jsonString = JsonConvert.SerializeObject(request);
            if (string.IsNullOrEmpty(jsonString))
            {
                _sessionCallback(this, new Exception("Socket query failed"), null, 0);
                prefixLog("closed at opening");
                closeSocket();
            }
            else
            {
                _socket.Send(jsonString);
                _sessionCallback(this, null, null, 0);
            }
        }

        void socketDidReceiveMessage(object sender, MessageEventArgs e)
        {
            // The frame is decoded as text only to spot the server's greeting, which is dropped
            // without being counted.
            string str = Encoding.UTF8.GetString(e.RawData);
            if (str.Contains(@"welcome"))
            {
                return;
            }

            //setting up packages;
            lock (Globals.socketLock)
            {
                if (e.RawData != null && e.RawData.Length > 0)
                {
                    fragmentCount++;
                    //is data
                    object obj = BIMServerDataParser.parse(e.RawData);

                    // A topic mismatch is only logged; the frame still goes to the callback.
                    if (obj is BIMServerData && (obj as BIMServerData).topicId != _socketTopicId)
                    {
                        prefixLog("cannot match topic id {0}, expected {1}", (obj as BIMServerData).topicId, _socketTopicId);
                    }
                    _sessionCallback(this, obj, e.RawData, fragmentCount);

                    //head-foot all arrive;
                    if (obj is BIMServerFootData)
                    {
                        // Completion is marked before closing, so the end is reported through this
                        // frame alone.
                        hasReportComplete = true;
                        prefixLog("closed due to success receive foot frame");
                        closeSocket();
                    }
                }
                else
                {
                    // closeSocket detaches socketDidClose, so the failure is reported here.
                    hasReportComplete = true;
                    _sessionCallback(this, new Exception("error frame data"), e.RawData, fragmentCount);
                    prefixLog("close session due to error frame data");
                    closeSocket();
                }
            }
        }

        /// <summary>
        /// Errors are only logged. The callback hears of a failure through the message handler or
        /// socketDidClose.
        /// </summary>
        void socketDidFailed(object sender, ErrorEventArgs e)
        {
            prefixLog("did failed :{0}", e);
        }

        void socketDidClose(object sender, CloseEventArgs e)
        {
            prefixLog("did close: {0}", e.Reason);

            // Covers a connection that closes before any foot or error frame, e.g. one the server
            // drops mid-stream.
            if (!hasReportComplete)
            {
                hasReportComplete = true;
                _sessionCallback(this, new Exception("close after without report"), null, fragmentCount);
            }
        }

        void prefixLog(string format, params object[] args)
        {
            Debug.LogFormat("Session : " + _serialId + " :" + format, args);
        }
    }
}
