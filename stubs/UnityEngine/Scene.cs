// Part of the stand-in for the Unity engine (not rebuilt; only the members the project calls, plus the driving part a host uses).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = "";

        /// <summary>Called for textures alone, which hold no native memory here: nothing to free.</summary>
        public static void Destroy(Object obj)
        {
        }
    }

    /// <summary>Registered in the scene when created.</summary>
    public class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { _gameObject = this };
            _components.Add(transform);
            Engine._objects.Add(this);
        }

        public Transform transform { get; }

        /// <summary>A script's Awake runs at once; its Start comes with the next Engine.step.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component._gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                Engine._behaviours.Add(behaviour);
                Engine.send(behaviour, "Awake");
            }
            return component;
        }

        /// <summary>The first component assignable to T, else null.</summary>
        public T GetComponent<T>()
        {
            foreach (var component in _components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default(T);
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
    }

    /// <summary>No parenting and no scale: local and world values are the same.</summary>
    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Quaternion localRotation { get => rotation; set => rotation = value; }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);

        /// <summary>Does nothing when target is the current position.</summary>
        public void LookAt(Vector3 target, Vector3 worldUp)
        {
            if (target != position)
            {
                rotation = Quaternion.LookRotation(target - position, worldUp);
            }
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool _started;

        /// <summary>Runs the routine at once up to its first yield.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => start(routine, null);

        public Coroutine StartCoroutine(string methodName) => startNamed(methodName, false, null);

        public Coroutine StartCoroutine(string methodName, object value) => startNamed(methodName, true, value);

        /// <summary>Stops every coroutine this behaviour started under that name. One that calls
        /// this on itself runs on to its next yield (or its end) and is then dropped.</summary>
        public void StopCoroutine(string methodName)
        {
            foreach (var coroutine in Engine._coroutines)
            {
                if (coroutine._owner == this && coroutine._methodName == methodName)
                {
                    coroutine.stop();
                }
            }
        }

        private Coroutine startNamed(string methodName, bool hasValue, object value)
        {
            var method = Engine.findMethod(GetType(), methodName, value, hasValue ? 1 : 0);
            return start((IEnumerator)Engine.invoke(method, this, hasValue ? new[] { value } : null), methodName);
        }

        private Coroutine start(IEnumerator routine, string methodName)
        {
            var coroutine = new Coroutine(this, routine, methodName);
            Engine._coroutines.Add(coroutine);
            coroutine.advance();
            return coroutine;
        }
    }

    /// <summary>Perspective over the whole screen with a vertical fieldOfView; projection and
    /// ray share the camera position as eye, so they invert each other.</summary>
    public class Camera : Component
    {
        public float fieldOfView { get; } = 60f;
        public float orthographicSize { get; set; } = 5f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        private float tanHalf => MathF.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
        private float aspect => (float)Screen.width / Screen.height;

        /// <summary>The first Camera in the scene, or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (var obj in Engine._objects)
                {
                    var camera = obj.GetComponent<Camera>();
                    if (camera != null)
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        /// <summary>x, y in pixels from the bottom left; z is the depth along the camera's forward.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3((p.x / (p.z * tanHalf * aspect) + 1f) * 0.5f * Screen.width, (p.y / (p.z * tanHalf) + 1f) * 0.5f * Screen.height, p.z);
        }

        /// <summary>From the camera position through the screen point (its z is ignored).</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            var local = new Vector3((2f * position.x / Screen.width - 1f) * tanHalf * aspect, (2f * position.y / Screen.height - 1f) * tanHalf, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    /// <summary>Axis-aligned: center is added to transform.position; rotation and scale are ignored.</summary>
    public class BoxCollider : Component
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Bounds bounds => new Bounds(transform.position + center, size);
    }

    public class Renderer : Component
    {
        public Material material { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Transform transform { get; set; }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray, out hitInfo, float.PositiveInfinity);

        /// <summary>Nearest hit on the world bounds of the BoxColliders in the scene. A ray
        /// starting inside a box hits it where it leaves the box; on a tie the older collider wins.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (var obj in Engine._objects)
            {
                foreach (var component in obj._components)
                {
                    if (component is BoxCollider box && hitBox(ray, box.bounds, out float t) && t <= maxDistance && (!found || t < hitInfo.distance))
                    {
                        found = true;
                        hitInfo = new RaycastHit { point = ray.GetPoint(t), distance = t, transform = box.transform };
                    }
                }
            }
            return found;
        }

        // Slab test: the ray's parameter interval is clipped by each axis' pair of planes.
        private static bool hitBox(Ray ray, Bounds bounds, out float distance)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i], lo = bounds.min[i], hi = bounds.max[i];
                if (MathF.Abs(d) < 1e-12f)
                {
                    if (o < lo || o > hi)
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                near = MathF.Max(near, MathF.Min((lo - o) / d, (hi - o) / d));
                far = MathF.Min(far, MathF.Max((lo - o) / d, (hi - o) / d));
            }
            distance = near >= 0f ? near : far;
            return near <= far && far >= 0f;
        }
    }
}
