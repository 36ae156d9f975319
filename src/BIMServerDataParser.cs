using System;
using System.Buffers.Binary;

namespace BIMUnity
{
    /// <summary>
    /// One frame of the geometry stream, identified by its topic.
    /// </summary>
    public class BIMServerData
    {
        long _topicId;

        public BIMServerData(long topicId)
        {
            _topicId = topicId;
        }

        public long topicId
        {
            get { return _topicId; }
        }
    }

    /// <summary>
    /// The end frame: no more frames follow for its topic.
    /// </summary>
    public class BIMServerFootData : BIMServerData
    {
        public BIMServerFootData(long topicId) : base(topicId)
        {
        }
    }

    /// <summary>
    /// A frame is an 8-byte little-endian topicId then a type byte (0 start, 5 one object's
    /// geometry info, 6 end) and the type's payload.
    /// </summary>
    public static class BIMServerDataParser
    {
        private const byte endType = 6;

        /// <summary>
        /// Returns a BIMServerFootData for the end frame, a BIMServerData for any other, and an
        /// Exception (not thrown) for a frame too short to hold the header.
        /// </summary>
        public static object parse(byte[] data)
        {
            if (data == null || data.Length < 9)
            {
                return new Exception(string.Format("BIMServerDataParser: frame of {0} bytes has no header", data == null ? 0 : data.Length));
            }
            long topicId = BinaryPrimitives.ReadInt64LittleEndian(data);
            if (data[8] == endType) { return new BIMServerFootData(topicId); }
            return new BIMServerData(topicId);
        }
    }
}
