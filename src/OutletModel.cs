/*
 * Immutable structs that serialize status, progress, events, responses and queries into JSON.
 * OutletModel wraps any OutletModelDelegate result in an envelope {"code", "interface", "result"}.
 * In that envelope, interface is the result's runtime type name and result is the output of the
 * result's own toModel.
 */
using UnityEngine;
using SimpleJSON;

namespace BIMUnity
{
    public struct OutletModel<T> where T: OutletModelDelegate
    {
        readonly int code;
        readonly string @interface;

        readonly T result;

        /// <summary>
        /// code defaults to 0. interface is the full runtime type name, for example
        /// "BIMUnity.OutletLoadingModel" for a loading model.
        /// </summary>
        public OutletModel(T result, int code=0)
        {
            this.code = code;
            this.@interface = result.GetType().ToString();

            this.result = result;
        }

        public JSONNode toModel()
        {
            JSONObject model = new JSONObject();
            model.Add("code", code);
            model.Add("interface", @interface);
            model.Add("result", result.toModel());

            return model;
        }
    }


    public struct OutletLoadingModel : OutletModelDelegate
    {
        readonly bool status;

        readonly float percent;
        readonly string path;

        readonly string error;
        readonly string stack;

        /// <summary>
        /// Success form: status is true, and percent and path are set. A null path is written as
        /// JSON null.
        /// </summary>
        public OutletLoadingModel(float percent, string path)
        {
            status = true;
            this.percent = percent;
            this.path = path;

            error = null;
            stack = null;
        }

        /// <summary>
        /// Failure form: status is false, with no percent or path. toModel writes error and stack,
        /// using JSON null for any that are missing.
        /// </summary>
        public OutletLoadingModel(string error=null, string stack=null)
        {
            status = false;
            percent = 0f;
            path = null;

            this.error = error;
            this.stack = stack;
        }

        /// <summary>
        /// The output keys depend on status: {"status","percent","path"} on success and
        /// {"status","error","stack"} on failure.
        /// </summary>
        public JSONNode toModel()
        {
            JSONObject model = new JSONObject();
            model.Add("status", status);

            if (status)
            {
                model.Add("percent", percent);
                model.Add("path", path != null ? (JSONNode)path: new JSONNull());
            }else{
                model.Add("error", error != null ? (JSONNode)error: new JSONNull());
                model.Add("stack", stack != null ? (JSONNode)stack: new JSONNull());
            }

            return model;
        }
    }

    public struct OutletEventModel : OutletModelDelegate
    {
        readonly string @event;
        readonly JSONNode info;
        readonly string rect;

        public OutletEventModel(string e, Rect rect, JSONNode info)
        {
            @event = e;
            this.info = info;
            // Rect.zero means there is no rect, and the "rect" key is then left out. Otherwise the
            // value is "x,y,width,height", so a rect at 10,20 sized 100 by 50 becomes
            // "10,20,100,50".
            this.rect = rect==Rect.zero ? null : string.Format("{0},{1},{2},{3}", rect.x, rect.y, rect.width, rect.height);
        }

        public JSONNode toModel()
        {
            JSONObject model = new JSONObject();
            model.Add("event", @event);
            model.Add("info", info);
            if (rect != null) model.Add("rect", rect);

            return model;
        }
    }

    public struct OutletResponseModel : OutletModelDelegate
    {
        readonly bool status;
        readonly string type;

        readonly string error;
        readonly string stack;

        readonly JSONNode response;

        public OutletResponseModel(string type, JSONNode response)
        {

            status = true;
            this.type = type;

            error = null;
            stack = null;

            this.response = response;
        }

        public OutletResponseModel(string type, string error=null, string stack=null)
        {

            status = false;
            this.type = type;

            this.error = error;
            this.stack = stack;

            response = null;
        }

        /// <summary>
        /// type is always written. status chooses the remaining keys: "response" on success, or
        /// "error" and "stack" on failure.
        /// </summary>
        public JSONNode toModel()
        {
            JSONObject model = new JSONObject();
            model.Add("status", status);
            model.Add("type", type);

            if (!status)
            {
                model.Add("error", error != null ? (JSONNode)error: new JSONNull());
                model.Add("stack", stack != null ? (JSONNode)stack: new JSONNull());
            }else{
                model.Add("response", response);
            }

            return model;
        }
    }

    /// <summary>
    /// Passes the query node through unchanged under its type name.
    /// </summary>
    public struct OutletQueryModel : OutletModelDelegate
    {
        readonly string type;
        readonly JSONNode query;

        public OutletQueryModel(string type, JSONNode query)
        {
            this.type = type;
            this.query = query;
        }

        public JSONNode toModel()
        {
            JSONObject model = new JSONObject();
            model.Add("type", type);
            model.Add("query", query);

            return model;
        }
    }
}
