// Stand-in for the content library plug-in: per-save checkpoints named by content keys.
using PerfectRandom.Sulfur.Core;

namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// Named checkpoints ("owner.mod:name") kept in the active save's own checkpoint flags. With no
    /// active save nothing is reached and nothing is stored.
    /// </summary>
    public static class PlayerProgress
    {
        public static bool GetCheckpointReached(string key)
        {
            SulfurSaveState save = SulfurSaveState.active;
            return save != null && key != null && save.CHECKPOINTS_REACHED.TryGetValue(key, out bool reached) && reached;
        }

        public static void SetCheckpointReached(string key, bool reached)
        {
            SulfurSaveState save = SulfurSaveState.active;
            if (save != null && ContentKey.IsWellFormed(key))
            {
                save.CHECKPOINTS_REACHED[key] = reached;
            }
        }
    }
}
