// Stand-in for Unity's UnityEngine.ScriptableObject: data assets; Awake/OnEnable on creation.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => Create(type, true);

        internal static ScriptableObject Create(Type type, bool wake)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            if (wake) Wake(so);
            return so;
        }

        internal static void Wake(ScriptableObject so)
        {
            PlayerLoop.Invoke(so, "Awake", null);
            PlayerLoop.Invoke(so, "OnEnable", null);
        }
    }
}
