/*
 * Compiles spell lists against the sample catalogue and checks the resulting cast plans. The first
 * test rebuilds the expected emission count, cost and damage from the catalogue's own numbers. The
 * second shows that a missing spell and an empty program are two separate outcomes.
 */
using System.Collections.Generic;
using UnholyRites.Spells;
using Xunit;

namespace UnholyRites.Tests
{
    public class StaffProgramCompileTests
    {
        [Fact]
        public void FireballSplitEmpowerFollowsTheCatalogue()
        {
            SpellCatalog catalog = SpellCatalog.CreateSample();
            SpellDefinition fireball = catalog.Get("fireball");
            SpellDefinition split = catalog.Get("split");
            SpellDefinition empower = catalog.Get("empower");

            CastPlan plan = SpellCompiler.Compile(new List<SpellDefinition> { fireball, split, empower }, catalog);

            // Split multiplies the fireball, so the plan holds one emission per copy.
            Assert.Equal(split.Transform.MultiplyFactor, plan.Emissions.Count);
            // The cost is the base cost times the number of copies, times split's cost multiplier
            // and empower's.
            float cost = fireball.BaseCost * split.Transform.MultiplyFactor
                * split.Transform.CostMultiplier * empower.Transform.CostMultiplier;
            Assert.Equal(cost, plan.TotalCost, 3);
            foreach (Emission emission in plan.Emissions)
            {
                // Empower scales the damage of every emission, not only the first.
                Assert.Equal(fireball.Projectile.Damage * empower.Transform.DamageMultiplier, emission.Archetype.Damage, 3);
            }
        }

        [Fact]
        public void UnknownAndEmptyProgramsAreToldApart()
        {
            SpellCatalog catalog = SpellCatalog.CreateSample();
            // An unknown name comes back as null from Get rather than as an empty definition.
            Assert.Null(catalog.Get("no_such_spell"));

            // An empty list still compiles, to a plan with no emissions and zero cost.
            CastPlan empty = SpellCompiler.Compile(new List<SpellDefinition>(), catalog);
            Assert.Empty(empty.Emissions);
            Assert.Equal(0f, empty.TotalCost);
        }
    }
}
