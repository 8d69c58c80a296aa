// Stand-in for Unity: UnityEvent and UnityAction, plain listener lists.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// There is no RemoveListener here, unlike Unity's UnityEvent, so a listener stays on for good.
    /// </summary>
    public class UnityEvent
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction a) => _calls.Add(a);
        public void Invoke() { foreach (var a in _calls.ToArray()) a(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> a) => _calls.Add(a);
        public void Invoke(T0 arg0) { foreach (var a in _calls.ToArray()) a(arg0); }
    }
}
