/*
 * Builds one UI sound in code and plays either it or a game clip looked up by name. `Select` makes
 * the clip on first use and keeps it in a static field. `PlayGame` searches the loaded assets for
 * a named clip and falls back to `Select` when none matches. Both play methods use `PlayOneShot`
 * on the caller's source, so the sounds can overlap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EnemyTransform
{
    // The select sound: a short descending click, built once at runtime.
    internal static class Sfx
    {
        private static AudioClip select;
        /// <summary>
        /// Built on first access; the Unity null check also rebuilds the clip if the old one was
        /// destroyed.
        /// </summary>
        public static AudioClip Select => select ? select : select = MakeSelect();

        public static void PlayGame(AudioSource src, string clipName)
        {
            if (!src) return;
            // A cached null still counts as a miss, so a name that was never found is searched
            // for, and warned about, again on every call.
            if (!gameClips.TryGetValue(clipName, out var clip) || !clip)
            {
                clip = null;
                // `FindObjectsOfTypeAll` also sees clips loaded outside any scene; the first clip
                // with exactly this name wins.
                foreach (var c in Resources.FindObjectsOfTypeAll<AudioClip>())
                    if (c && c.name == clipName) { clip = c; break; }
                gameClips[clipName] = clip;
                if (!clip)
                    Plugin.Log.LogWarning($"Game sound '{clipName}' not loaded; using fallback");
            }
            // Resets the pitch, because `PlaySelect` leaves a random pitch on what may be the same
            // source.
            src.pitch = 1f;
            src.PlayOneShot(clip ? clip : Select);
        }
        private static readonly Dictionary<string, AudioClip> gameClips = new Dictionary<string, AudioClip>();

        public static void PlaySelect(AudioSource src)
        {
            if (!src) return;
            // Varies the pitch by up to 5% either way, so repeated clicks don't sound identical.
            src.pitch = UnityEngine.Random.Range(0.95f, 1.05f);
            src.PlayOneShot(Select);
        }

        private static AudioClip MakeSelect()
        {
            // 0.42 s at 44100 Hz gives n = 18522 mono samples.
            int rate = 44100, n = (int)(rate * 0.42f);
            var data = new float[n];
            // A fixed seed makes every build of the clip produce the same noise.
            var rng = new System.Random(1234);
            double phase = 0;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / rate;
                // The tone slides linearly from 420 Hz down to 180 Hz. Because the phase is summed
                // step by step, the sweep stays smooth.
                float f = Mathf.Lerp(420f, 180f, t / 0.42f);
                phase += 2.0 * Mathf.PI * f / rate;
                float square = Mathf.Sign(Mathf.Sin((float)phase));
                float wave = square * 0.35f + Mathf.Sin((float)phase * 2f) * 0.2f;
                // A 10 ms linear attack, then a squared fade to zero at the end; halfway through,
                // at 0.21 s, the gain is 0.25.
                float env = Mathf.Min(1f, t / 0.010f) * Mathf.Pow(1f - t / 0.42f, 2f);
                data[i] += wave * env * 0.18f;
            }
            // A train of short ticks, each gap a little longer than the last.
            {
                float tickTime = 0f, gap = 0.022f;
                while (tickTime < 0.39f)
                {
                    // Each tick lasts 529 samples (12 ms).
                    int tickStart = (int)(tickTime * rate), tickLength = (int)(0.012f * rate);
                    float f0 = 2300f + (float)rng.NextDouble() * 400f;
                    // The tickStart + i < n bound keeps a late tick inside the buffer.
                    for (int i = 0; i < tickLength && tickStart + i < n; i++)
                    {
                        float tt = (float)i / rate;
                        float noise = (float)(rng.NextDouble() * 2 - 1);
                        float s = Mathf.Sin(2f * Mathf.PI * f0 * tt) * 0.6f + noise * 0.4f;
                        data[tickStart + i] += s * Mathf.Exp(-tt * 520f) * 0.55f;
                    }
                    // Gaps grow by 17% each time: 22 ms, then about 25.7 ms, then about 30.1 ms,
                    // and so on.
                    tickTime += gap; gap *= 1.17f;
                }
            }
            // A closing 900 Hz ping with a little noise.
            {
                // Starts at sample 16317 and runs to the end of the buffer, about 49 ms.
                int o = (int)(0.37f * rate);
                for (int i = 0; o + i < n; i++)
                {
                    float tt = (float)i / rate;
                    float ping = Mathf.Sin(2f * Mathf.PI * 900f * tt) * 0.7f + (float)(rng.NextDouble() * 2 - 1) * 0.3f;
                    data[o + i] += ping * Mathf.Exp(-tt * 160f) * 0.6f;
                }
            }
            // The layers are added together, so the sum can leave [-1, 1] and is clipped here.
            for (int i = 0; i < n; i++) data[i] = Mathf.Clamp(data[i], -1f, 1f);
            var clip = AudioClip.Create("WristSelect", n, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
