using System.Collections.Generic;
using UnityEngine;

namespace EnemyTransform
{
    // Remembers where a puppet recently caused a hazard, so damage from it can be told apart.
    internal static class Hazards
    {
        /// <summary>
        /// Thread-static, so a scope set on one thread is not seen on another.
        /// </summary>
        [System.ThreadStatic]
        public static bool Scope;

        private static readonly List<(Vector3 pos, int frame)> marks = new List<(Vector3 pos, int frame)>();

        public static void Mark(Vector3 pos)
        {
            // Marks older than 5 frames are dropped on each new mark; FromPuppet only counts those
            // 3 frames old or less.
            marks.RemoveAll(m => Time.frameCount - m.frame > 5);
            marks.Add((pos, Time.frameCount));
        }

        public static bool FromPuppet(Vector3 pos)
        {
            foreach (var mark in marks)
            {
                // A position within 30 units of a recent mark counts as the puppet's hazard.
                if (Time.frameCount - mark.frame <= 3 && Vector3.Distance(mark.pos, pos) < 30f)
                    return true;
            }
            return false;
        }
    }
}
