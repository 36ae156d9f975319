using System;
using System.Collections;
using SimpleJSON;
using UnityEngine;

namespace BIMUnity
{
    /// <summary>
    /// 与宿主App的通道：发送事件，接收请求 {"type": BIMCanvas的方法名或lockScreen, "query": 参数}
    /// </summary>
    public class Outlets : MonoBehaviour
    {
        public static Outlets instance { get; private set; }

        private bool _lockScreen;

        private void Awake()
        {
            instance = this;
        }

        /// <summary>
        /// While set by the host, taps and button clicks on the canvas are silent.
        /// </summary>
        public bool lockScreen()
        {
            return _lockScreen;
        }

        private IEnumerator unityAnnotationEvent(OutletModel<OutletEventModel> model)
        {
            HostingApp.receive(model.toModel().ToString());
            yield break;
        }

        /// <summary>
        /// A request from the host. Each is answered with a response model: success with the
        /// query it applied, or failure with the exception's message and stack.
        /// </summary>
        public void unityQuery(string message)
        {
            var request = JSONNode.Parse(message);
            string type = request["type"];
            var query = request["query"];
            var canvas = GetComponent<BIMCanvas>();
            OutletResponseModel response;
            try
            {
                switch (type)
                {
                case "loadMarks":
                    canvas.loadMarks(query as JSONArray);
                    break;
                case "selectMark":
                    canvas.selectMark(query.AsLong);
                    break;
                case "changeMarkDisplayMode":
                    canvas.changeMarkDisplayMode((BIMCanvas.MarksDisplayMode)Enum.Parse(typeof(BIMCanvas.MarksDisplayMode), query));
                    break;
                case "displayMarkAnnotations":
                    canvas.displayMarkAnnotations(query.AsBool);
                    break;
                case "cancelEditing":
                    canvas.cancelEditing();
                    break;
                case "clear":
                    canvas.clear();
                    break;
                case "lockScreen":
                    _lockScreen = query.AsBool;
                    break;
                default:
                    throw new Exception("Outlets: unknown request " + type);
                }
                response = new OutletResponseModel(type, query);
            }
            catch (Exception exception)
            {
                response = new OutletResponseModel(type, exception.Message, exception.StackTrace);
            }
            HostingApp.receive(new OutletModel<OutletResponseModel>(response).toModel().ToString());
        }
    }
}
