// Stand-in for Unity's UnityEngine.AnimationCurve and Keyframe: the keys, kept in time order.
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
        /// <summary>
        /// A live list here; Unity's keys property hands out a copied array, so edits there need
        /// reassignment.
        /// </summary>
        public List<Keyframe> keys = new List<Keyframe>();

        public int AddKey(Keyframe key)
        {
            int i = keys.FindIndex(k => k.time >= key.time);
            if (i >= 0 && keys[i].time == key.time) return -1;
            if (i < 0) i = keys.Count;
            keys.Insert(i, key);
            return i;
        }
    }
}
