/*
 * Holds one box in two axis layouts, BIM and Unity, where the Unity layout swaps the y and z axes
 * of the BIM one.
 */
using UnityEngine;

namespace BIMUnity
{
    /// <summary>
    /// Bim坐标
    /// </summary>
    public struct BIMCoordinate
    {
        private Bounds _UnityBounds;

        private Bounds _BIMBounds;

        /// <summary>
        /// 坐标
        /// </summary>
        public Bounds UnityBounds
        {
            get { return _UnityBounds; }
        }

        /// <summary>
        /// bim坐标
        /// </summary>
        public Bounds BIMBounds
        {
            get { return _BIMBounds; }
        }

        /// <summary>
        /// 坐标转换：x = x,y = z,z = y
        /// </summary>
        /// <param name="vec"></param>
        /// <returns></returns>
        public static Vector3 convertVector3(Vector3 vec)
        {
            // Swaps y and z, so (1, 2, 3) becomes (1, 3, 2); applying it twice returns the
            // original vector.
            return new Vector3(vec.x, vec.z, vec.y);
        }

        public static Bounds convertBounds(Bounds bounds)
        {
            return new Bounds(convertVector3(bounds.center), convertVector3(bounds.size));
        }
        
        public BIMCoordinate(Bounds bounds)
        {
            // Reads bounds.center and bounds.size as two opposite corners. For center (0,0,0) and
            // size (10,4,6) the result has center (5,2,3) and size (10,4,6).
            var center = new Vector3((bounds.center.x + bounds.size.x) / 2 , (bounds.center.y + bounds.size.y) / 2 , (bounds.center.z + bounds.size.z) / 2);
            var size = new Vector3(Mathf.Abs(bounds.center.x - bounds.size.x), Mathf.Abs(bounds.center.y - bounds.size.y), Mathf.Abs(bounds.center.z - bounds.size.z));
            _BIMBounds = new Bounds(center, size);

            _UnityBounds = convertBounds(_BIMBounds);
        }
    }
}
