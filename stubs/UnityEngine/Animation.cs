// Stand-in for the Unity engine's Animator: parameters from its controller, Play starts the
// controller's clip of that name, time runs by deltaTime times speed, each clip event calls its
// method on the object's scripts when its time is crossed, and an ended clip goes back to the
// controller's first clip. The host builds controllers and clips.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate }
    public enum AnimatorUpdateMode { Normal }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
    }

    public class AnimationEvent
    {
        public float time;
        public string functionName;
        public int intParameter;
    }

    public sealed class AnimationClip : Object
    {
        public float length = 1f;
        public AnimationEvent[] events = new AnimationEvent[0];

        public void AddEvent(AnimationEvent e) => events = events.Append(e).OrderBy(x => x.time).ToArray();
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime { get; internal set; }
    }

    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        public AnimatorCullingMode cullingMode;
        public AnimatorUpdateMode updateMode;
        public bool fireEvents = true;
        [NonSerialized] private Dictionary<string, object> values;
        [NonSerialized] private AnimationClip current;
        [NonSerialized] private float clipTime;

        public AnimatorControllerParameter[] parameters =>
            runtimeAnimatorController ? runtimeAnimatorController.parameters : new AnimatorControllerParameter[0];

        private Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                foreach (AnimatorControllerParameter p in parameters)
                    values[p.name] = p.type == AnimatorControllerParameterType.Float ? p.defaultFloat
                        : p.type == AnimatorControllerParameterType.Int ? p.defaultInt : (object)p.defaultBool;
                return values;
            }
        }

        private void Set(string name, object v)
        {
            if (Values.ContainsKey(name)) Values[name] = v;
            else Debug.LogWarning($"Parameter '{name}' does not exist.");
        }

        private T Get<T>(string name) => Values.TryGetValue(name, out object v) && v is T t ? t : default;

        public void SetBool(string name, bool v) => Set(name, v);
        public bool GetBool(string name) => Get<bool>(name);
        public void SetFloat(string name, float v) => Set(name, v);
        public float GetFloat(string name) => Get<float>(name);
        public void SetInteger(string name, int v) => Set(name, v);
        public int GetInteger(string name) => Get<int>(name);
        /// <summary>
        /// In this stub the trigger stays true until it is set again. In Unity a trigger is reset
        /// once a transition consumes it.
        /// </summary>
        public void SetTrigger(string name) => Set(name, true);

        private AnimationClip Clip(string name) => runtimeAnimatorController
            ? runtimeAnimatorController.animationClips.FirstOrDefault(c => c && c.name == name) : null;

        public void Play(string stateName)
        {
            AnimationClip clip = Clip(stateName);
            if (!clip)
            {
                Debug.LogWarning($"Animator.Play: state '{stateName}' could not be found");
                return;
            }
            current = clip;
            clipTime = 0f;
        }

        /// <summary>
        /// This stub ignores the layer index and always reports the one current clip. Unity reads
        /// the given layer.
        /// </summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layer)
        {
            AnimationClip c = Current;
            return c ? new[] { new AnimatorClipInfo { clip = c } } : new AnimatorClipInfo[0];
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
        {
            AnimationClip c = Current;
            // Here the value drops back below 1 each time a clip loops. In Unity normalizedTime
            // keeps growing, and its integer part counts the loops.
            return new AnimatorStateInfo { normalizedTime = c ? clipTime / Mathf.Max(1e-5f, c.length) : 0f };
        }

        /// <summary>
        /// This stub always returns false. Unity's Animator returns true while a layer is blending
        /// between states.
        /// </summary>
        public bool IsInTransition(int layer) => false;

        private AnimationClip Current =>
            current ? current : runtimeAnimatorController ? runtimeAnimatorController.animationClips.FirstOrDefault() : null;

        internal void Advance(float dt)
        {
            AnimationClip clip = Current;
            if (!clip) return;
            current = clip;
            float from = clipTime, to = clipTime + dt * speed;
            clipTime = to;
            if (fireEvents)
            {
                foreach (AnimationEvent e in clip.events.ToList())
                {
                    if (e.time < from || e.time >= to || (e.time == 0f && from > 0f)) continue;
                    foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
                    {
                        if (!mb.isActiveAndEnabled) continue;
                        var m = Host.Message(mb.GetType(), e.functionName);
                        if (m == null) continue;
                        Host.Send(mb, e.functionName, m.GetParameters().Length == 1 ? new object[] { e.intParameter } : new object[0]);
                    }
                    // A handler may have started another clip.
                    if (current != clip) return;
                }
            }
            if (clipTime >= clip.length && current == clip)
            {
                AnimationClip first = runtimeAnimatorController.animationClips.FirstOrDefault();
                current = first;
                clipTime = first == clip ? clipTime - clip.length : 0f;
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine($"[Info   : Unity Log] {message}");
        public static void LogWarning(object message) => Console.WriteLine($"[Warning: Unity Log] {message}");
    }
}
