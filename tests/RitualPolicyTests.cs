/*
 * Unit tests for the pure RitualPolicy rules, called directly with plain values and no world. They
 * cover parsing an offering string into item counts, choosing how much to take from each inventory
 * stack, scaling health by a bounded factor, and the combined check that decides whether the
 * shrine can be reserved.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace WolfShrine.Tests
{
    public class RitualPolicyTests
    {
        [Fact]
        public void RecipeAcceptsExactPairsAndRejectsEachMalformedKind()
        {
            // Spaces around whole pairs are trimmed, names may hold underscores and digits, and
            // 999 is the largest accepted count.
            Assert.Equal(new Dictionary<string, int> { ["Wolf_Meat2"] = 999, ["WolfPelt"] = 1 }, RitualPolicy.Recipe(" Wolf_Meat2:999 , WolfPelt:1"));
            string thirteen = string.Join(",", Enumerable.Range(0, 13).Select(i => "Item" + i + ":1"));
            // Each string breaks one rule: a space inside a pair, a sign, zero, over 999, an
            // underscore in the count, a hyphen in the name, an empty name, no count, an extra
            // field, a repeated item, empty input, a trailing comma, and thirteen pairs.
            foreach (string malformed in new[] { "WolfMeat: 5", "WolfMeat:+5", "WolfMeat:0", "WolfMeat:1000", "WolfMeat:1_0",
                "Wolf-Meat:1", ":1", "WolfMeat", "WolfMeat:1:2", "WolfMeat:1,WolfMeat:2", "", "WolfMeat:1,", thirteen })
                Assert.Null(RitualPolicy.Recipe(malformed));
            // Twelve pairs is still accepted, so thirteen is the first rejected size.
            Assert.NotNull(RitualPolicy.Recipe(string.Join(",", Enumerable.Range(0, 12).Select(i => "Item" + i + ":1"))));
        }

        [Fact]
        public void DebitTakesGreedilyInStackOrderOrNothing()
        {
            var costs = new Dictionary<string, int> { ["WolfMeat"] = 5, ["WolfPelt"] = 1 };
            // Trace: meat needs 5, so stack 0 gives all 3, stack 2 gives 2 of its 4 and stack 3
            // gives 0; pelt needs 1 from stack 1. Result per stack is {3, 1, 2, 0}.
            Assert.Equal(new[] { 3, 1, 2, 0 }, RitualPolicy.Debit(new[] { "WolfMeat", "WolfPelt", "WolfMeat", "WolfMeat" }, new[] { 3, 4, 4, 9 }, costs));
            // Only 4 meat against a cost of 5 returns null; nothing is taken partially.
            Assert.Null(RitualPolicy.Debit(new[] { "WolfMeat", "WolfPelt" }, new[] { 4, 1 }, costs));
            // Name and count arrays of different lengths return null.
            Assert.Null(RitualPolicy.Debit(new[] { "WolfMeat", "WolfPelt" }, new[] { 5 }, costs));
            // A pelt stack of 0 leaves the pelt cost unmet.
            Assert.Null(RitualPolicy.Debit(new[] { "WolfMeat", "WolfPelt" }, new[] { 5, 0 }, costs));
            // An empty cost map and a zero cost are both refused.
            Assert.Null(RitualPolicy.Debit(new[] { "WolfMeat" }, new[] { 5 }, new Dictionary<string, int>()));
            Assert.Null(RitualPolicy.Debit(new[] { "WolfMeat" }, new[] { 5 }, new Dictionary<string, int> { ["WolfMeat"] = 0 }));
        }

        [Fact]
        public void HealthMultipliesOnlyWithinBounds()
        {
            // 80 × 3 = 240, and 80 × 10 = 800 shows the upper bound 10 is inclusive.
            Assert.Equal(240, RitualPolicy.Health(80, 3));
            Assert.Equal(800, RitualPolicy.Health(80, 10));
            // Factors outside the bounds and NaN leave the base health unchanged.
            foreach (float factor in new[] { 0.5f, 10.5f, float.NaN }) Assert.Equal(80, RitualPolicy.Health(80, factor));
            Assert.Equal(0, RitualPolicy.Health(0, 3));
            // Doubling float.MaxValue must not reach infinity; the result stays float.MaxValue.
            Assert.Equal(float.MaxValue, RitualPolicy.Health(float.MaxValue, 2));
        }

        [Fact]
        public void CanReserveNeedsEveryCondition()
        {
            // The passing case sits on each boundary: fourth argument exactly 16, fifth exactly 2,
            // and seventh and eighth equal to the ninth.
            Assert.True(RitualPolicy.CanReserve(true, true, true, 16, 2, false, 5, 5, 5));
            // Each line below breaks one condition: one of the three flags is false, the fourth is
            // above 16 or NaN, the fifth is outside 0 to 2, the sixth is true, or the seventh or
            // eighth exceeds the ninth.
            Assert.False(RitualPolicy.CanReserve(false, true, true, 1, 0, false, 0, 0, 5));
            Assert.False(RitualPolicy.CanReserve(true, false, true, 1, 0, false, 0, 0, 5));
            Assert.False(RitualPolicy.CanReserve(true, true, false, 1, 0, false, 0, 0, 5));
            Assert.False(RitualPolicy.CanReserve(true, true, true, 16.01, 0, false, 0, 0, 5));
            Assert.False(RitualPolicy.CanReserve(true, true, true, double.NaN, 0, false, 0, 0, 5));
            Assert.False(RitualPolicy.CanReserve(true, true, true, 1, 3, false, 0, 0, 5));
            Assert.False(RitualPolicy.CanReserve(true, true, true, 1, -1, false, 0, 0, 5));
            Assert.False(RitualPolicy.CanReserve(true, true, true, 1, 0, true, 0, 0, 5));
            Assert.False(RitualPolicy.CanReserve(true, true, true, 1, 0, false, 6, 0, 5));
            Assert.False(RitualPolicy.CanReserve(true, true, true, 1, 0, false, 0, 6, 5));
        }
    }
}
