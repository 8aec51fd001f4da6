// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform, RectTransform,
// MonoBehaviour, coroutine yields, ScriptableObject and the attributes the launcher uses): a plain
// hierarchy with Unity's null rules; the frame loop that drives it is UnityStandIn.Player.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityStandIn;

namespace UnityEngine
{
    public class Object
    {
        internal bool destruido;
        internal string nome = "";

        public string name
        {
            // Gives the name even after the object is destroyed, while Unity throws when a
            // destroyed object's name is read.
            get => nome;
            set => nome = value;
        }

        public HideFlags hideFlags { get; set; }

        /// <summary>A destroyed object compares equal to null.</summary>
        public static bool operator ==(Object x, Object y)
        {
            bool xn = x is null || x.destruido, yn = y is null || y.destruido;
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => o is object && !o.destruido;
        public override bool Equals(object o) => o is Object u ? this == u : o is null && this == null;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Takes effect at the end of the current frame.</summary>
        public static void Destroy(Object obj) => Player.AgendarDestruicao(obj);
        public static void DestroyImmediate(Object obj) => Player.DestruirAgora(obj);

        /// <summary>First component of type T on an active GameObject, or null.</summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            // Gives the first match in creation order, while Unity does not promise which matching
            // object it returns.
            foreach (var go in Player.Objetos)
            {
                if (go.destruido || !go.activeInHierarchy) continue;
                foreach (var c in go.comps) if (!c.destruido && c is T t) return t;
            }
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.t;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>() => go.NoFilho<T>();
    }

    public class Transform : Component
    {
        internal Transform pai;
        internal readonly List<Transform> filhos = new List<Transform>();
        internal Transform() { }

        /// <summary>Moves this transform under parent (null: a root) at once.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // worldPositionStays is ignored because this stub keeps no positions, while Unity uses
            // it to keep the world position.
            if (pai is object) pai.filhos.Remove(this);
            pai = parent is object && !parent.destruido ? parent : null;
            if (pai is object) pai.filhos.Add(this);
            if (go.activeInHierarchy) Player.Acordar(go);
        }

        public Transform parent => pai;
        public int childCount => filhos.Count;
        public Transform GetChild(int index) => filhos[index];
    }

    public class RectTransform : Transform
    {
        internal RectTransform() { }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public sealed class GameObject : Object
    {
        internal Transform t;
        internal readonly List<Component> comps = new List<Component>();
        bool ativo = true;

        public GameObject(string name, params Type[] components)
        {
            nome = name ?? "";
            // Only a RectTransform entry takes effect and other listed types are not attached,
            // while Unity adds each component in the list.
            t = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            t.go = this;
            comps.Add(t);
            Player.Objetos.Add(this);
        }

        public int layer { get; set; }
        public Transform transform => t;
        public bool activeSelf => ativo;
        internal bool activeInHierarchy => !destruido && ativo && (t.pai is null || t.pai.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Only Awake is sent, and only to behaviours not yet awake, while Unity sends OnEnable
            // and OnDisable when activity changes.
            ativo = value;
            if (activeInHierarchy) Player.Acordar(this);
        }

        /// <summary>Creates T (its field initializers run), attaches it, and runs Awake if the object is active.</summary>
        public T AddComponent<T>() where T : Component
        {
            var comp = (T)Activator.CreateInstance(typeof(T), true);
            comp.go = this;
            comps.Add(comp);
            if (comp is MonoBehaviour mb) Player.Adicionado(mb);
            return comp;
        }

        public T GetComponent<T>()
        {
            foreach (var c in comps) if (!c.destruido && c is T r) return r;
            return default;
        }

        internal T NoFilho<T>()
        {
            if (!activeInHierarchy) return default;
            var r = GetComponent<T>();
            if (r is object) return r;
            foreach (var f in t.filhos)
            {
                r = f.go.NoFilho<T>();
                if (r is object) return r;
            }
            return default;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool acordado, iniciado;
        public Coroutine StartCoroutine(IEnumerator routine) => Player.IniciarRotina(this, routine);
    }

    /// <summary>A running coroutine; the player advances it.</summary>
    public sealed class Coroutine
    {
        internal MonoBehaviour dono;
        internal IEnumerator rotina;
        internal object espera;
        internal double ate;
        internal long quadro;
        internal bool fim;
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float segundos;
        public WaitForSecondsRealtime(float time) { segundos = time; }
    }

    public sealed class WaitForEndOfFrame { }

    public class ScriptableObject : Object { }

    public enum HideFlags { DontSave = 52 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName) { }
    }

    public enum RuntimeInitializeLoadType { BeforeSceneLoad = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        /// <summary>
        /// loadType is discarded and Player.Iniciar runs every such method at one point, while
        /// Unity runs each one at the phase its load type names.
        /// </summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }
}
