// Stand-in for the Unity engine's events.
namespace UnityEngine.Events;

public delegate void UnityAction();

public class UnityEvent
{
    UnityAction calls;

    public void AddListener(UnityAction call) => calls += call;
    public void Invoke() => calls?.Invoke();
}
