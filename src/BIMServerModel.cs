namespace BIMUnity
{
    /// <summary>
    /// Where a BIMserver is and how to reach a project on it. The caller fills every value.
    /// </summary>
    public class BIMServerModel
    {
        public string token { get; set; }

        /// <summary>
        /// Base of the JSON API; "/json" and "/download" are appended.
        /// </summary>
        public string httpURL { get; set; }

        /// <summary>
        /// Base of the websocket; "/stream" is appended.
        /// </summary>
        public string wsURL { get; set; }

        public long poid { get; set; }
    }
}
