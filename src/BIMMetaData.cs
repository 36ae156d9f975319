using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMUnity
{
    /// <summary>
    /// Element metadata from the text that /download returns: {"objects":[{"_i":oid,"_t":type},...]}.
    /// Text with no "objects" array gives no entries.
    /// </summary>
    public class BIMMetaData
    {
        public class BIMMeta
        {
            [JsonProperty("_i")]
            public long oid;

            [JsonProperty("_t")]
            public string type;
        }

        protected BIMMeta[] _metas;

        public BIMMetaData(string json)
        {
            JArray objects = JObject.Parse(json)["objects"] as JArray;
            _metas = objects == null ? new BIMMeta[0] : objects.ToObject<BIMMeta[]>();
        }

        protected BIMMetaData(BIMMeta[] metas)
        {
            _metas = metas;
        }

        public int count
        {
            get { return _metas.Length; }
        }

        /// <summary>
        /// The entry with this oid, or null.
        /// </summary>
        public virtual BIMMeta find(long oid)
        {
            return Array.Find(_metas, delegate (BIMMeta meta) { return meta.oid == oid; });
        }
    }

    /// <summary>
    /// The same entries sorted by oid, so find is a binary search.
    /// </summary>
    public class BIMMetaSortedIndex : BIMMetaData
    {
        public BIMMetaSortedIndex(BIMMeta[] metas) : base(sorted(metas))
        {
        }

        private static BIMMeta[] sorted(BIMMeta[] metas)
        {
            BIMMeta[] copy = (BIMMeta[])metas.Clone();
            Array.Sort(copy, delegate (BIMMeta a, BIMMeta b) { return a.oid.CompareTo(b.oid); });
            return copy;
        }

        public override BIMMeta find(long oid)
        {
            int low = 0;
            int high = _metas.Length - 1;
            while (low <= high)
            {
                int middle = low + (high - low) / 2;
                long value = _metas[middle].oid;
                if (value == oid) { return _metas[middle]; }
                if (value < oid) { low = middle + 1; }
                else { high = middle - 1; }
            }
            return null;
        }
    }
}
