// Stand-in for the content library plug-in: per-save checkpoints named by content keys.
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;

namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// Named checkpoints ("owner.mod:name") stored with the active save. With no active save nothing
    /// is reached and nothing is stored.
    /// </summary>
    public static class PlayerProgress
    {
        private static readonly Dictionary<object, HashSet<string>> BySave
            = new Dictionary<object, HashSet<string>>(ReferenceEqualityComparer.Instance);

        public static bool GetCheckpointReached(string key)
        {
            object save = SulfurSaveState.active;
            return save != null && key != null && BySave.TryGetValue(save, out HashSet<string> reached) && reached.Contains(key);
        }

        public static void SetCheckpointReached(string key, bool reached)
        {
            object save = SulfurSaveState.active;
            if (save == null || !ContentKey.IsWellFormed(key))
            {
                return;
            }
            if (!BySave.TryGetValue(save, out HashSet<string> set))
            {
                set = new HashSet<string>(StringComparer.Ordinal);
                BySave[save] = set;
            }
            if (reached)
            {
                set.Add(key);
            }
            else
            {
                set.Remove(key);
            }
        }
    }
}
