// Stand-in for the SimpleJSON library (outside code, not served by a registry): only the members the
// project calls, written from those calls. Parsing and printing are handed on to Newtonsoft.Json.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
    /// <summary>
    /// A JSON value. A missing key or index reads as null.
    /// </summary>
    public abstract class JSONNode : IEnumerable<JSONNode>
    {
        public virtual JSONNode this[string key]
        {
            get { return null; }
        }

        public virtual JSONNode this[int index]
        {
            get { return null; }
        }

        public virtual bool IsArray
        {
            get { return false; }
        }

        public virtual string Value
        {
            get { return string.Empty; }
        }

        public virtual double AsDouble
        {
            get
            {
                double result;
                return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0;
            }
        }

        public long AsLong
        {
            get { return (long)AsDouble; }
        }

        public int AsInt
        {
            get { return (int)AsDouble; }
        }

        public float AsFloat
        {
            get { return (float)AsDouble; }
        }

        public virtual bool AsBool
        {
            get { return Value == "true"; }
        }

        public virtual void Add(string key, JSONNode item)
        {
        }

        public void Add(JSONNode item)
        {
            Add(null, item);
        }

        public virtual IEnumerator<JSONNode> GetEnumerator()
        {
            return Enumerable.Empty<JSONNode>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal abstract JToken toToken();

        public override string ToString()
        {
            return toToken().ToString(Formatting.None);
        }

        public static JSONNode Parse(string json)
        {
            using (var reader = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                return fromToken(JToken.ReadFrom(reader));
            }
        }

        private static JSONNode fromToken(JToken token)
        {
            switch (token.Type)
            {
            case JTokenType.Object:
                var obj = new JSONObject();
                foreach (var property in (JObject)token)
                    obj.Add(property.Key, fromToken(property.Value));
                return obj;
            case JTokenType.Array:
                var array = new JSONArray();
                foreach (var item in token)
                    array.Add(fromToken(item));
                return array;
            case JTokenType.Integer:
            case JTokenType.Float:
                return new JSONNumber((double)token);
            case JTokenType.Boolean:
                return new JSONBool((bool)token);
            case JTokenType.Null:
                return new JSONNull();
            default:
                return new JSONString((string)token);
            }
        }

        public static implicit operator JSONNode(string value)
        {
            return value == null ? null : new JSONString(value);
        }

        public static implicit operator string(JSONNode node)
        {
            return node == null ? null : node.Value;
        }

        public static implicit operator JSONNode(double value)
        {
            return new JSONNumber(value);
        }

        public static implicit operator JSONNode(float value)
        {
            // Goes through the float's shortest text, so 0.7f is written as 0.7.
            return new JSONNumber(double.Parse(value.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
        }

        public static implicit operator JSONNode(long value)
        {
            return new JSONNumber(value);
        }

        public static implicit operator JSONNode(int value)
        {
            return new JSONNumber(value);
        }

        public static implicit operator JSONNode(bool value)
        {
            return new JSONBool(value);
        }

        internal static JToken tokenOf(JSONNode node)
        {
            return node == null ? JValue.CreateNull() : node.toToken();
        }
    }

    public class JSONObject : JSONNode
    {
        private readonly List<KeyValuePair<string, JSONNode>> _items = new List<KeyValuePair<string, JSONNode>>();

        public override JSONNode this[string key]
        {
            get
            {
                // The real SimpleJSON returns a placeholder node for a missing key, which compares
                // equal to null and adds the key to its parent when assigned to; this stub returns
                // plain null, so calling a member on the result throws.
                int index = _items.FindIndex(item => item.Key == key);
                return index < 0 ? null : _items[index].Value;
            }
        }

        /// <summary>
        /// Adding an existing key replaces its value in place.
        /// </summary>
        public override void Add(string key, JSONNode item)
        {
            int index = _items.FindIndex(entry => entry.Key == key);
            if (index < 0)
                _items.Add(new KeyValuePair<string, JSONNode>(key, item));
            else
                _items[index] = new KeyValuePair<string, JSONNode>(key, item);
        }

        public override IEnumerator<JSONNode> GetEnumerator()
        {
            return _items.Select(item => item.Value).GetEnumerator();
        }

        internal override JToken toToken()
        {
            var obj = new JObject();
            foreach (var item in _items)
                obj[item.Key] = tokenOf(item.Value);
            return obj;
        }
    }

    public class JSONArray : JSONNode
    {
        private readonly List<JSONNode> _items = new List<JSONNode>();

        public override JSONNode this[int index]
        {
            // As with missing keys, SimpleJSON gives a placeholder node for an out-of-range index,
            // while this stub gives plain null.
            get { return index >= 0 && index < _items.Count ? _items[index] : null; }
        }

        public override bool IsArray
        {
            get { return true; }
        }

        public override void Add(string key, JSONNode item)
        {
            _items.Add(item);
        }

        public override IEnumerator<JSONNode> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        internal override JToken toToken()
        {
            return new JArray(_items.Select(tokenOf));
        }
    }

    public class JSONString : JSONNode
    {
        private readonly string _value;

        public JSONString(string value)
        {
            _value = value;
        }

        public override string Value
        {
            get { return _value; }
        }

        internal override JToken toToken()
        {
            return new JValue(_value);
        }
    }

    public class JSONNumber : JSONNode
    {
        private readonly double _value;

        public JSONNumber(double value)
        {
            _value = value;
        }

        public override string Value
        {
            get { return _value.ToString("R", CultureInfo.InvariantCulture); }
        }

        public override double AsDouble
        {
            get { return _value; }
        }

        internal override JToken toToken()
        {
            // Whole numbers print without a fraction, as integers.
            if (_value == System.Math.Floor(_value) && System.Math.Abs(_value) < 9e15)
                return new JValue((long)_value);
            return new JValue(_value);
        }
    }

    public class JSONBool : JSONNode
    {
        private readonly bool _value;

        public JSONBool(bool value)
        {
            _value = value;
        }

        public override string Value
        {
            get { return _value ? "true" : "false"; }
        }

        public override bool AsBool
        {
            get { return _value; }
        }

        internal override JToken toToken()
        {
            return new JValue(_value);
        }
    }

    public class JSONNull : JSONNode
    {
        public override string Value
        {
            get { return "null"; }
        }

        internal override JToken toToken()
        {
            return JValue.CreateNull();
        }
    }
}
