using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnholyRites.Spells;

namespace UnholyRites.Combat
{
    /// <summary>
    /// Translating an element into the game's damage type and shot effect.
    /// </summary>
    internal static class SpellDamage
    {
        /// <summary>
        /// Player share of a blast; a blast worth 50 costs the player 10.
        /// </summary>
        private const float ExplosionShare = 0.2f;
        /// <summary>
        /// A fire worth 30 does 60 to a body that is already burning.
        /// </summary>
        private const float BurningOilFactor = 2f;

        /// <summary>
        /// Fire gives Burn against the player and Chemical against anything else; Explosive gives
        /// Explosion against either.
        /// </summary>
        internal static DamageTypes DamageTypeFor(ElementKind element, bool playerTarget)
        {
            // Against the player an element is typed, so the mark and the hit
            // that consumes it can land there; against anything else every
            // element but a blast is given the plain type.
            return !playerTarget && element != ElementKind.Explosive ? DamageTypes.Chemical : ElementDamageType(element);
        }

        /// <summary>
        /// An element not in this table gets the plain type, as a non-player target would.
        /// </summary>
        private static DamageTypes ElementDamageType(ElementKind element) => element switch
        {
            ElementKind.Fire => DamageTypes.Burn,
            ElementKind.Frost => DamageTypes.Freeze,
            ElementKind.Holy => DamageTypes.Holy,
            ElementKind.Dark => DamageTypes.Void,
            ElementKind.Electric => DamageTypes.Shock,
            ElementKind.Poison => DamageTypes.Corrosion,
            ElementKind.Explosive => DamageTypes.Explosion,
            _ => DamageTypes.Chemical,
        };

        /// <summary>
        /// How much of a spell's worth the player takes: a fifth of a blast,
        /// all of anything else.
        /// </summary>
        internal static float PlayerShare(ElementKind element) =>
            element == ElementKind.Explosive ? ExplosionShare : 1f;

        /// <summary>
        /// How much more a fire does to a body that is already burning.
        /// </summary>
        internal static float OilFactor(ElementKind element, Unit target)
        {
            // A null target or one with no stats is taken as not burning, so fire is not doubled.
            return element == ElementKind.Fire
                   && target != null
                   && target.Stats != null
                   && target.Stats.GetStatus(EntityAttributes.StatusIsBurning) > 0f
                ? BurningOilFactor
                : 1f;
        }

        /// <summary>
        /// The game's shot effect that reads closest to an element.
        /// </summary>
        internal static ProjectileEffect ToProjectileEffect(ElementKind element) => element switch
        {
            ElementKind.Fire => ProjectileEffect.Fire,
            ElementKind.Frost => ProjectileEffect.Cold,
            ElementKind.Holy => ProjectileEffect.Holy,
            ElementKind.Dark => ProjectileEffect.Magic,
            ElementKind.Electric => ProjectileEffect.Electricity,
            ElementKind.Poison => ProjectileEffect.Poison,
            ElementKind.Explosive => ProjectileEffect.Explosion,
            _ => ProjectileEffect.Kinetic,    // an element not in this table
        };
    }
}
