// Stand-in for Unity's UnityEngine.AnimationCurve and Keyframe: keys evaluated by linear interpolation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public class AnimationCurve
    {
        public List<Keyframe> keys = new List<Keyframe>();

        public int AddKey(Keyframe key)
        {
            int i = keys.FindIndex(k => k.time >= key.time);
            if (i >= 0 && keys[i].time == key.time) return -1;
            if (i < 0) i = keys.Count;
            keys.Insert(i, key);
            return i;
        }

        public float Evaluate(float time)
        {
            if (keys.Count == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Count; i++)
                if (time <= keys[i].time)
                {
                    Keyframe a = keys[i - 1], b = keys[i];
                    return a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
                }
            return keys[keys.Count - 1].value;
        }
    }
}
