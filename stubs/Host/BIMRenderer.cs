// Stand-in for the renderer (not rebuilt): one box per product of the model file, with the product's
// standard colour and a BIMGameProperty, found again by oid.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace BIMUnity
{
    public class BIMRenderer
    {
        private readonly Dictionary<long, GameObject> _objects = new Dictionary<long, GameObject>();

        public BIMRenderer()
        {
            var model = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "model.json")));
            foreach (var product in model["products"])
            {
                var b = product["bounds"];
                var min = new Vector3((float)b[0], (float)b[1], (float)b[2]);
                var max = new Vector3((float)b[3], (float)b[4], (float)b[5]);
                // The Bounds given to BIMCoordinate carries the minimum as center and the maximum as size.
                var bounds = new BIMCoordinate(new Bounds(min, max)).UnityBounds;
                var obj = new GameObject((string)product["_i"]);
                var box = obj.AddComponent<BoxCollider>();
                box.center = bounds.center;
                box.size = bounds.size;
                var material = new Material(Shader.Find("Standard"));
                material.color = BIMMaterial.standardColor((string)product["_t"]);
                obj.AddComponent<Renderer>().material = material;
                obj.AddComponent<BIMGameProperty>();
                _objects[(long)product["_i"]] = obj;
            }
        }

        /// <summary>
        /// Null for an oid the model does not hold.
        /// </summary>
        public GameObject getGameObject(long oid)
        {
            GameObject obj;
            return _objects.TryGetValue(oid, out obj) ? obj : null;
        }
    }
}
