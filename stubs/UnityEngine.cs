// Stand-in for UnityEngine, the game's engine, which can't run here: only the members that NorreRel and
// the host call, under Unity's names and shapes. The host drives the clock and the script messages.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        // Unity calls a script's Awake, Update and OnDestroy by name, whatever their access.
        public void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public static class Time
    {
        // Seconds since the game started; the host advances it.
        public static float time { get; set; }
    }

    public sealed class GameObject
    {
        private readonly List<MonoBehaviour> _components = new List<MonoBehaviour>();

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>() { return _components.OfType<T>().FirstOrDefault(); }
    }
}
