// Stand-in for Unity's Component, Behaviour and MonoBehaviour: lifecycle state, lookups and coroutines, headless.
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, live, started, deferred;
        EngineHost.Msgs msgs;
        internal EngineHost.Msgs M => msgs ??= EngineHost.MsgsOf(GetType());

        internal override Object NameHolder => go is null ? this : go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go.tag; set => go.tag = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool en = true;
        public bool enabled { get => en; set { if (en == value) return; en = value; EngineHost.Sync(this); } }
        public bool isActiveAndEnabled => en && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Only the IEnumerator form exists here; Unity's MonoBehaviour can also start a coroutine
        /// by method name.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => CoroutineRunner.Start(this, routine);
    }
}
