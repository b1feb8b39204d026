// Stand-in for the Unity engine: only the members that src/, the example and the tests call, doing plainly
// what the plugin needs. Not Unity: nothing is drawn, and the physics moves bodies by their velocity alone.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
	public enum KeyCode { None, T, LeftShift, LeftControl }

	public class Object {
		internal bool destroyed;

		public virtual string name { get; set; }

		// A destroyed object compares equal to null, as the engine's objects do.
		public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (Gone(a) && Gone(b));
		/// <summary>
		/// Two distinct destroyed objects compare equal here, unlike Unity, where two non-null
		/// references compare by instance ID and so differ.
		/// </summary>
		public static bool operator !=(Object a, Object b) => !(a == b);
		private static bool Gone(Object o) => o is null || o.destroyed;

		/// <summary>
		/// The copy keeps the original's name here, unlike Unity, which appends "(Clone)"; fields
		/// such as a cached name hash are carried over unchanged.
		/// </summary>
		public static T Instantiate<T>(T original) where T : ScriptableObject => (T)original.MemberwiseClone();

		/// <summary>
		/// Objects on inactive GameObjects are included here, unlike Unity's FindObjectsOfType,
		/// which skips them by default.
		/// </summary>
		public static T[] FindObjectsOfType<T>() => GameObject.live.SelectMany(g => g.components.OfType<T>()).ToArray();

		// Runs OnDestroy and leaves the object, its components and its children gone.
		public static void Destroy(Object obj) {
			// Destruction takes effect at once here, unlike Unity, which defers it to the end of
			// the frame so that code after the call still sees the object.
			if (obj.destroyed) {
				return;
			}
			if (obj is GameObject gameObject) {
				foreach (GameObject child in GameObject.live.Where(g => g.transform.parent == gameObject.transform).ToList()) {
					Destroy(child);
				}
				foreach (Component component in gameObject.components.ToList()) {
					Destroy(component);
				}
				GameObject.live.Remove(gameObject);
				gameObject.transform.destroyed = true;
			} else if (obj is Component component) {
				(component as MonoBehaviour)?.Send("OnDestroy");
				component.gameObject.components.Remove(component);
			}
			obj.destroyed = true;
		}
	}

	public class ScriptableObject : Object {
	}

	public struct Scene {
		private readonly bool valid;

		internal Scene(bool valid) => this.valid = valid;

		public bool IsValid() => valid;
	}

	public sealed class GameObject : Object {
		internal static readonly List<GameObject> live = new List<GameObject>();
		internal readonly List<Component> components = new List<Component>();
		private bool active = true;

		public GameObject(string name) {
			this.name = name;
			transform = new Transform { gameObject = this };
			live.Add(this);
		}

		public int layer;
		public Transform transform { get; }
		public Scene scene => new Scene(!destroyed);
		public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public void SetActive(bool value) => active = value;

		// Awake runs as the component is added.
		public T AddComponent<T>() where T : Component {
			// Awake is sent even when the GameObject is inactive, unlike Unity, which waits until
			// the object is activated.
			var component = (T)Activator.CreateInstance(typeof(T), true);
			component.gameObject = this;
			components.Add(component);
			(component as MonoBehaviour)?.Send("Awake");
			return component;
		}

		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

		/// <summary>
		/// Components on inactive objects are returned here, unlike Unity's GetComponentInParent,
		/// which by default only returns those on active objects.
		/// </summary>
		public T GetComponentInParent<T>() {
			for (Transform t = transform; t != null; t = t.parent) {
				T found = t.gameObject.GetComponent<T>();
				if (found != null) {
					return found;
				}
			}
			return default;
		}

		public T[] GetComponentsInParent<T>(bool includeInactive) {
			var found = new List<T>();
			for (Transform t = transform; t != null; t = t.parent) {
				if (includeInactive || t.gameObject.activeInHierarchy) {
					found.AddRange(t.gameObject.components.OfType<T>());
				}
			}
			return found.ToArray();
		}
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public override string name { get => gameObject.name; set => gameObject.name = value; }

		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
	}

	// Without rotation or scale: a child keeps its offset from its parent.
	public class Transform : Component {
		private Transform parentTransform;
		private Vector3 localPosition;

		public Transform parent => parentTransform;

		public Vector3 position {
			get => parent == null ? localPosition : parent.position + localPosition;
			set => localPosition = parent == null ? value : value - parent.position;
		}

		public void SetParent(Transform newParent, bool worldPositionStays) {
			Vector3 world = position;
			parentTransform = newParent;
			if (worldPositionStays) {
				position = world;
			}
		}

		public Vector3 TransformPoint(Vector3 point) => position + point;
		public Vector3 InverseTransformPoint(Vector3 point) => point - position;
	}

	public class Behaviour : Component {
		public bool enabled = true;
	}

	public class MonoBehaviour : Behaviour {
		// Calls the engine message (Awake, Update, ...) that the behaviour or one of its bases declares.
		internal void Send(string message) {
			for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType) {
				MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
				if (method != null) {
					method.Invoke(this, null);
					return;
				}
			}
		}
	}

	public class Rigidbody : Component {
		public float mass = 1f;
		public bool isKinematic;
		public Vector3 linearVelocity;

		public Vector3 position { get => transform.position; set => transform.position = value; }
	}

	// A sphere of the given radius around the object's position.
	public class Collider : Component {
		public float radius = .5f;

		public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

		// Where a straight move from one point to another first comes within the collider, if it does.
		internal virtual bool Reach(Vector3 from, Vector3 to, out Vector3 point) {
			Vector3 move = to - from;
			float along = Mathf.Clamp(Vector3.Dot(transform.position - from, move) / Mathf.Max(1e-6f, Vector3.Dot(move, move)), 0f, 1f);
			point = from + move * along;
			return Vector3.Distance(point, transform.position) <= radius;
		}
	}

	// The ground: a level plane at the object's height.
	public class TerrainCollider : Collider {
		internal override bool Reach(Vector3 from, Vector3 to, out Vector3 point) {
			float height = transform.position.y;
			point = from + (to - from) * Mathf.Clamp((from.y - height) / Mathf.Max(1e-6f, from.y - to.y), 0f, 1f);
			return from.y >= height && to.y <= height;
		}
	}

	public class Renderer : Component {
		public bool enabled = true;
		public Material sharedMaterial;
		public Rendering.ShadowCastingMode shadowCastingMode;
		public bool receiveShadows = true;
	}

	public class LineRenderer : Renderer {
		private Vector3[] positions = new Vector3[0];
		public bool useWorldSpace;
		public float startWidth, endWidth;
		public Color startColor, endColor;

		public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }

		public void SetPosition(int index, Vector3 position) => positions[index] = position;
		public Vector3 GetPosition(int index) => positions[index];
	}

	public class Shader : Object {
		// The stand-in engine has every shader it is asked for.
		public static Shader Find(string name) => new Shader { name = name };
	}

	public class Material : Object {
		public Material(Shader shader) => this.shader = shader;

		public Shader shader;
	}

	public struct Color {
		public float r, g, b, a;

		public Color(float r, float g, float b, float a) {
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}
	}

	public struct Vector3 {
		public float x, y, z;

		public Vector3(float x, float y, float z) {
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 zero => new Vector3(0f, 0f, 0f);
		public static Vector3 up => new Vector3(0f, 1f, 0f);
		public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
		public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

		public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
		public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

		public static Vector3 ClampMagnitude(Vector3 vector, float maxLength) {
			float length = vector.magnitude;
			return length > maxLength ? vector * (maxLength / length) : vector;
		}

		public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
	}

	public static class Mathf {
		public static float Max(float a, float b) => a > b ? a : b;
		public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
	}

	public static class LayerMask {
		private static readonly string[] layers = { "Default", "terrain", "piece", "character", "item" };

		public static int NameToLayer(string layerName) => Array.IndexOf(layers, layerName);

		public static int GetMask(params string[] layerNames) {
			int mask = 0;
			foreach (string layerName in layerNames) {
				int layer = NameToLayer(layerName);
				if (layer >= 0) {
					mask |= 1 << layer;
				}
			}
			return mask;
		}
	}

	public static class Time {
		/// <summary>
		/// Both are writable fields fixed at .02 unless a test sets them, unlike Unity, where
		/// deltaTime is read-only and varies from frame to frame.
		/// </summary>
		public static float deltaTime = .02f;
		public static float fixedDeltaTime = .02f;
	}

	public static class Input {
		// Stand-in only: the keys held down.
		public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();

		public static bool GetKey(KeyCode key) => Held.Contains(key);
	}

	// Stand-in only: runs the engine's frames.
	public static class Engine {
		// One frame: the physics step (FixedUpdate, then each free body moved by its velocity), then Update and LateUpdate.
		public static void Frame() {
			Send("FixedUpdate");
			foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>()) {
				if (!body.isKinematic) {
					body.position += body.linearVelocity * Time.fixedDeltaTime;
				}
			}
			Send("Update");
			Send("LateUpdate");
		}

		public static void Frames(float seconds) {
			for (float t = 0f; t < seconds - 1e-4f; t += Time.deltaTime) {
				Frame();
			}
		}

		// Destroys every object, so that the next world starts empty.
		public static void Reset() {
			foreach (GameObject gameObject in GameObject.live.ToList()) {
				Object.Destroy(gameObject);
			}
		}

		private static void Send(string message) {
			foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>()) {
				if (!behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy) {
					behaviour.Send(message);
				}
			}
		}
	}
}

namespace UnityEngine.Rendering {
	public enum ShadowCastingMode { Off, On }
}
