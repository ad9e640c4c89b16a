/*
 * Keeps the set of unlocked enemy cards and saves it to a text file in the BepInEx config folder.
 * The file holds one enum name per line, sorted. Every change writes the whole set again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;

namespace EnemyTransform
{
    internal static class Unlocks
    {
        private static readonly HashSet<EnemyType> unlocked = new HashSet<EnemyType>();

        private static string FilePath => Path.Combine(Paths.ConfigPath, "Ultratrix.unlocks.txt");
        private static string OldFilePath => Path.Combine(Paths.ConfigPath, "EnemyTransform.unlocks.txt");

        public static event Action<EnemyType> Unlocked;

        public static int Count => unlocked.Count;

        public static bool Has(EnemyType t) => unlocked.Contains(t);

        public static IEnumerable<EnemyType> All => unlocked.OrderBy(t => t.ToString());

        public static void Load()
        {
            unlocked.Clear();
            // Carries an old unlock file over by copying it, but only when no new file exists yet.
            if (!File.Exists(FilePath) && File.Exists(OldFilePath))
                File.Copy(OldFilePath, FilePath);
            if (!File.Exists(FilePath))
                return;

            foreach (string line in File.ReadAllLines(FilePath))
            {
                // Lines that don't parse as an EnemyType are skipped, and duplicates collapse in
                // the set.
                if (Enum.TryParse(line.Trim(), out EnemyType t))
                    unlocked.Add(t);
            }
        }

        public static bool Unlock(EnemyType t)
        {
            // Returns false for a card already held, without saving or raising Unlocked.
            if (!unlocked.Add(t))
                return false;
            Save();
            Unlocked?.Invoke(t);
            return true;
        }

        public static bool Lock(EnemyType t)
        {
            if (!unlocked.Remove(t))
                return false;
            Save();
            return true;
        }

        public static void UnlockAll()
        {
            // Adds every EnemyType, but raises no Unlocked events.
            foreach (EnemyType t in Enum.GetValues(typeof(EnemyType)))
                unlocked.Add(t);
            Save();
        }

        public static void Reset()
        {
            unlocked.Clear();
            Save();
        }

        private static void Save()
        {
            try
            {
                // Failures are logged and swallowed, so the in-memory set can differ from the
                // file.
                File.WriteAllLines(FilePath, unlocked.Select(t => t.ToString()).OrderBy(s => s));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not save unlocks: " + e.Message);
            }
        }
    }
}
