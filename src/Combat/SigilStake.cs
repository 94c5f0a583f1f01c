/*
 * Holds at most one planted stake point, and a later Plant replaces the earlier one. TryTakeOver
 * redirects a single cast to the stake if it is under 20 seconds old, within 25 units of the cast
 * origin and inside a 30° cone around the aim.
 */
using UnholyRites.Spells.Casting;
using UnholyRites.Spells.Runtime;
using Unity.Mathematics;

namespace UnholyRites.Combat
{
    // Plants a call point that the next cast inside a cone snaps to.
    internal static class SigilStake
    {
        internal const float Reach = 25f;
        internal const float ConeDegrees = 30f;
        internal const float Lifetime = 20f;

        private static bool _planted;
        private static float3 _point;
        private static float _plantedAt;

        internal static bool Planted { get { return _planted; } }

        internal static void Plant(float3 point, float now)
        {
            _planted = true;
            _point = point;
            _plantedAt = now;
            Plugin.Log.LogInfo($"Stake planted at ({point.x:0.0}, {point.y:0.0}, {point.z:0.0}).");
        }

        internal static bool TryTakeOver(ref CastTarget target, float now)
        {
            if (!_planted) return false;
            // A stake that is too old or out of reach is removed. A cast that is merely aimed away
            // leaves the stake planted for the next one.
            if (now - _plantedAt > Lifetime) { Fall("its time is up"); return false; }

            float3 to = _point - target.Origin;
            if (math.length(to) > Reach) { Fall("the caster walked out of reach"); return false; }

            float3 direction = math.normalizesafe(to, target.Direction);
            float3 aim = math.normalizesafe(target.Direction);
            // cos 30° ≈ 0.866, so the aim and the direction to the stake must be within 30° of
            // each other.
            if (math.dot(aim, direction) < math.cos(math.radians(ConeDegrees))) return false;

            target.Point = _point;
            target.HasPoint = true;
            // The first cast a stake takes uses it up.
            _planted = false;
            Plugin.Log.LogInfo("Stake took the cast.");
            return true;
        }

        internal static void Clear() { _planted = false; }

        private static void Fall(string why)
        {
            _planted = false;
            Plugin.Log.LogInfo("Stake fell: " + why + ".");
        }
    }
}
