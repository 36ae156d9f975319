// Part of the stand-in for the Unity engine (not rebuilt; only the members the project calls, plus the driving part a host uses).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool _destroyed;

        public virtual string name { get; set; } = "";

        /// <summary>At once (not at the end of the frame): a GameObject leaves the scene with its
        /// components, a component leaves its GameObject, scripts get OnDestroy and lose their
        /// coroutines. A destroyed object does not compare equal to null.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null && !obj._destroyed)
            {
                obj.destroy();
            }
        }

        internal virtual void destroy()
        {
            _destroyed = true;
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";
    }

    /// <summary>Registered in the scene when created.</summary>
    public class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { _gameObject = this };
            _components.Add(transform);
            Engine._objects.Add(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>A script's Awake runs at once; its Start comes with the next Engine.step.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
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

        internal override void destroy()
        {
            base.destroy();
            Engine._objects.Remove(this);
            foreach (var component in _components.ToArray())
            {
                component.destroy();
            }
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        internal override void destroy()
        {
            // A Transform goes only with its GameObject.
            if (this is Transform && !_gameObject._destroyed)
            {
                return;
            }
            base.destroy();
            _gameObject._components.Remove(this);
            if (this is MonoBehaviour behaviour)
            {
                Engine._behaviours.Remove(behaviour);
                behaviour.StopAllCoroutines();
                Engine.send(behaviour, "OnDestroy");
            }
        }
    }

    /// <summary>No parenting and no scale: local and world values are the same.</summary>
    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Quaternion localRotation { get => rotation; set => rotation = value; }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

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

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _started;

        /// <summary>Runs the routine at once up to its first yield.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => start(routine ?? throw new ArgumentNullException(nameof(routine)), null);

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

        public void StopAllCoroutines()
        {
            foreach (var coroutine in Engine._coroutines)
            {
                if (coroutine._owner == this)
                {
                    coroutine.stop();
                }
            }
        }

        private Coroutine startNamed(string methodName, bool hasValue, object value)
        {
            var method = Engine.findMethod(GetType(), methodName, value, hasValue ? 1 : 0);
            var routine = method == null ? null : Engine.invoke(method, this, hasValue ? new[] { value } : null) as IEnumerator;
            if (routine == null)
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            return start(routine, methodName);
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
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float orthographicSize { get; set; } = 5f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        private float tanHalf => MathF.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
        private float aspect => (float)Screen.width / Screen.height;

        /// <summary>The first enabled Camera in the scene, or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (var obj in Engine._objects)
                {
                    var camera = obj.GetComponent<Camera>();
                    if (camera != null && camera.enabled)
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

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    /// <summary>Axis-aligned: center is added to transform.position; rotation and scale are ignored.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.position + center, size);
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
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray, out hitInfo, float.PositiveInfinity);

        /// <summary>Nearest hit on the world bounds of the enabled BoxColliders in the scene. A ray
        /// starting inside a box hits it where it leaves the box; on a tie the older collider wins.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (var obj in Engine._objects)
            {
                foreach (var component in obj._components)
                {
                    if (component is BoxCollider box && box.enabled && hitBox(ray, box.bounds, out float t) && t <= maxDistance && (!found || t < hitInfo.distance))
                    {
                        found = true;
                        hitInfo = new RaycastHit { point = ray.GetPoint(t), distance = t, transform = box.transform, collider = box };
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
