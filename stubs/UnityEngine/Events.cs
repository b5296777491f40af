// Stand-in for UnityEngine.Events (not the real engine): a plain list of listeners.
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction();

public class UnityEvent
{
    private readonly List<UnityAction> m_Listeners = new();

    public void AddListener(UnityAction call)
    {
        if (call != null)
            m_Listeners.Add(call);
    }

    // Calls the listeners in the order they were added.
    public void Invoke()
    {
        foreach (UnityAction call in m_Listeners.ToArray())
            call();
    }
}
