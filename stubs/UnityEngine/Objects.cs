// A plain stand-in for the Unity engine: objects, components and their lifecycle messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Object
	{
		public virtual string name { get; set; }

		internal bool destroyed;

		// As in Unity, a destroyed object compares equal to null.
		public static bool operator ==(Object a, Object b)
		{
			bool aAlive = !(a is null) && !a.destroyed;
			bool bAlive = !(b is null) && !b.destroyed;
			return aAlive || bAlive ? ReferenceEquals(a, b) : true;
		}

		public static bool operator !=(Object a, Object b) => !(a == b);

		public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;

		public override int GetHashCode() => base.GetHashCode();

		/// <summary>
		/// Only a GameObject can be cloned here: passing a component fails the cast with an
		/// InvalidCastException, whereas Unity's Instantiate also accepts a component and returns
		/// its copy.
		/// </summary>
		public static T Instantiate<T>(T original) where T : Object => (T)(Object)((GameObject)(Object)original).Clone();

		public static T FindObjectOfType<T>() where T : Object =>
			Engine.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().FirstOrDefault();
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public Transform transform => gameObject.transform;

		public override string name
		{
			get => gameObject.name;
			set => gameObject.name = value;
		}

		public T GetComponent<T>() => gameObject.GetComponent<T>();

		public T GetComponentInParent<T>()
		{
			for (Transform t = transform; t != null; t = t.parent)
			{
				T found = t.gameObject.GetComponent<T>();
				if (found != null)
				{
					return found;
				}
			}
			return default;
		}

		internal virtual Component CopyTo(GameObject target)
		{
			var copy = (Component)MemberwiseClone();
			copy.gameObject = target;
			return copy;
		}
	}

	public class Behaviour : Component
	{
		/// <summary>
		/// A plain flag in this stub: setting it sends neither OnEnable nor OnDisable, unlike
		/// Unity, where toggling enabled on an active object sends one of them.
		/// </summary>
		public bool enabled { get; set; } = true;
	}

	public class MonoBehaviour : Behaviour
	{
		private class Routine
		{
			public IEnumerator body;
			public string name;
			public int frame;
			public float time;
		}

		private List<Routine> _routines = new List<Routine>();
		internal bool awoken;
		internal bool started;

		public void StartCoroutine(IEnumerator routine) => Run(new Routine { body = routine });

		public void StartCoroutine(string methodName) =>
			Run(new Routine { body = (IEnumerator)Engine.Message(GetType(), methodName).Invoke(this, null), name = methodName });

		public void StopCoroutine(string methodName) => _routines.RemoveAll(r => r.name == methodName);

		public void StopAllCoroutines() => _routines.Clear();

		private void Run(Routine routine)
		{
			_routines.Add(routine);
			Advance(routine);
		}

		// Runs the routine to its next yield; null waits a frame, WaitForSeconds waits on Time.time.
		private void Advance(Routine routine)
		{
			if (!routine.body.MoveNext())
			{
				_routines.Remove(routine);
				return;
			}
			routine.frame = Time.frameCount + 1;
			routine.time = routine.body.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
		}

		internal void ResumeCoroutines()
		{
			foreach (var routine in _routines.ToList())
			{
				if (_routines.Contains(routine) && Time.frameCount >= routine.frame && Time.time >= routine.time)
				{
					Advance(routine);
				}
			}
		}

		internal override Component CopyTo(GameObject target)
		{
			var copy = (MonoBehaviour)base.CopyTo(target);
			copy._routines = new List<Routine>();
			copy.awoken = copy.started = false;
			return copy;
		}

		internal void Send(string message, object argument = null)
		{
			var method = Engine.Message(GetType(), message);
			method?.Invoke(this, method.GetParameters().Length == 0 ? null : new[] { argument });
		}
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();

		public GameObject(string name)
		{
			this.name = name;
			Attach(new Transform());
			Engine.objects.Add(this);
		}

		public GameObject gameObject => this;

		public Transform transform => (Transform)components[0];

		public bool activeSelf { get; private set; } = true;

		public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

		public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

		private Component AddComponent(Type type)
		{
			foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
			{
				if (!components.Any(c => require.type.IsInstanceOfType(c)))
				{
					AddComponent(require.type);
				}
			}
			return Attach((Component)Activator.CreateInstance(type));
		}

		private Component Attach(Component component)
		{
			component.gameObject = this;
			components.Add(component);
			if (component is MonoBehaviour behaviour && activeInHierarchy)
			{
				Wake(behaviour);
			}
			return component;
		}

		/// <summary>
		/// Copies only this object's own components; unlike Unity's Instantiate, the children under
		/// its transform are not cloned.
		/// </summary>
		internal GameObject Clone()
		{
			var copy = new GameObject(name + "(Clone)");
			copy.activeSelf = false;
			copy.transform.position = transform.position;
			copy.transform.rotation = transform.rotation;
			foreach (var component in components.Skip(1))
			{
				copy.Attach(component.CopyTo(copy));
			}
			copy.SetActive(activeSelf);
			return copy;
		}

		public void SetActive(bool value)
		{
			if (activeSelf == value)
			{
				return;
			}
			activeSelf = value;
			bool parentActive = transform.parent == null || transform.parent.gameObject.activeInHierarchy;
			if (parentActive)
			{
				Propagate(value);
			}
		}

		// Awake then OnEnable when an object becomes active in the hierarchy; coroutines stop when it goes off.
		private void Propagate(bool active)
		{
			foreach (var behaviour in components.OfType<MonoBehaviour>().ToList())
			{
				if (active)
				{
					Wake(behaviour);
				}
				else
				{
					// Deactivation only stops coroutines in this stub; unlike Unity, no OnDisable
					// message is sent.
					behaviour.StopAllCoroutines();
				}
			}
			foreach (var child in transform.children.ToList())
			{
				if (child.gameObject.activeSelf)
				{
					child.gameObject.Propagate(active);
				}
			}
		}

		private static void Wake(MonoBehaviour behaviour)
		{
			if (!behaviour.awoken)
			{
				behaviour.awoken = true;
				behaviour.Send("Awake");
			}
			if (behaviour.enabled)
			{
				behaviour.Send("OnEnable");
			}
		}

		public void SendMessage(string methodName, object value = null)
		{
			foreach (var behaviour in components.OfType<MonoBehaviour>().ToList())
			{
				behaviour.Send(methodName, value);
			}
		}
	}

	public class Transform : Component
	{
		private Transform _parent;
		internal readonly List<Transform> children = new List<Transform>();

		/// <summary>
		/// A stored world position: moving or rotating a parent leaves its children where they are,
		/// unlike Unity, where children follow their parent.
		/// </summary>
		public Vector3 position { get; set; }

		public Quaternion rotation { get; set; } = Quaternion.identity;

		public Vector3 forward => rotation * Vector3.forward;

		public Transform parent
		{
			get => _parent;
			set
			{
				_parent?.children.Remove(this);
				_parent = value;
				_parent?.children.Add(this);
			}
		}

		public int childCount => children.Count;

		public Transform GetChild(int index) => children[index];

		public Transform FindChild(string childName) => children.FirstOrDefault(c => c.gameObject.name == childName);
	}

	public class Renderer : Component
	{
		public bool enabled { get; set; } = true;

		public Material sharedMaterial { get; set; }
	}

	public class Collider : Component
	{
	}

	public class BoxCollider : Collider
	{
		public Vector3 size { get; set; } = Vector3.one;
	}

	public class Camera : Behaviour
	{
	}

	public class Material : Object
	{
	}
}
