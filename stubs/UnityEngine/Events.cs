// Stand-in for the engine's events (UnityEngine.Events): runtime listeners, and the persistent calls
// that a prefab stores, which Instantiate points at the clone's own objects.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public class PersistentCall
    {
        public Object target;
        public string method;
    }

    [Serializable]
    public class UnityEvent
    {
        [SerializeField]
        private PersistentCall[] calls = new PersistentCall[0];
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void RemoveListener(UnityAction call) => listeners.Remove(call);

        /// <summary>
        /// What the editor stores when a prefab's event is wired to a method of one of its objects.
        /// </summary>
        public void AddPersistentListener(UnityAction call)
        {
            // In Unity this is done by the editor-only UnityEventTools.AddPersistentListener; it
            // is not a member of UnityEvent.
            Array.Resize(ref calls, calls.Length + 1);
            calls[calls.Length - 1] = new PersistentCall { target = (Object)call.Target, method = call.Method.Name };
        }

        public void Invoke()
        {
            foreach (var call in calls)
            {
                if (call.target)
                {
                    call.target.GetType().GetMethod(call.method).Invoke(call.target, null);
                }
            }
            foreach (var listener in listeners.ToArray())
            {
                listener();
            }
        }
    }

    /// <summary>
    /// Holds only runtime listeners in this stub, whereas Unity's generic events can also carry
    /// persistent calls set in the editor.
    /// </summary>
    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (var listener in listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }

    public class UnityEvent<T0, T1>
    {
        private readonly List<UnityAction<T0, T1>> listeners = new List<UnityAction<T0, T1>>();

        public void AddListener(UnityAction<T0, T1> call) => listeners.Add(call);

        public void RemoveListener(UnityAction<T0, T1> call) => listeners.Remove(call);

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (var listener in listeners.ToArray())
            {
                listener(arg0, arg1);
            }
        }
    }
}
