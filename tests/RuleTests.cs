/*
 * The sizing and repair rules: StoneTile.Remap and PortalFit.SizeFactor.
 */
using Xunit;

namespace NinefoldGateMod
{
    public sealed class RuleTests
    {
        [Fact]
        public void RemapRepairsDarkTexelsFromTheNearestSoundOne()
        {
            // When no texel is dark (all values here are between 180 and 210), Remap returns null
            // and a count of zero, because there is nothing to repair.
            Assert.Null(StoneTile.Remap(new byte[] { 200, 180, 190, 210 }, 2, 2, out int none));
            Assert.Equal(0, none);

            var hole = new byte[16];
            for (int i = 0; i < hole.Length; i++) hole[i] = 200;
            hole[5] = 0;
            var source = StoneTile.Remap(hole, 4, 4, out int changed);
            Assert.Equal(1, changed);
            // The result gives, for each texel, the index to sample from. The hole at row 1,
            // column 1 of the 4×4 grid must take one of its four direct neighbours (1, 4, 6 or 9),
            // while every other texel maps to itself.
            Assert.Contains(source[5], new[] { 1, 4, 6, 9 });
            for (int i = 0; i < 16; i++) if (i != 5) Assert.Equal(i, source[i]);

            // In a 4×1 row, texel 0 takes index 3 rather than 2, because 3 is one step away across
            // the row's end, so the search wraps around. Texel 1 takes its neighbour 2.
            var edge = StoneTile.Remap(new byte[] { 0, 0, 200, 200 }, 4, 1, out int wrapped);
            Assert.Equal(new[] { 3, 2, 2, 3 }, edge);
            Assert.Equal(2, wrapped);
        }

        [Fact]
        public void SizeFactorKeepsShrinksOrEndsAParticle()
        {
            // The cases cover keeping (at least 1), shrinking ((4, 3, 2) gives .5) and ending (at
            // most 0). With a zero third argument the result is only 1 or 0, depending on whether
            // the second argument is below the first.
            Assert.True(PortalFit.SizeFactor(5f, 1f, 1f) >= 1f);
            Assert.Equal(.5f, PortalFit.SizeFactor(4f, 3f, 2f), 4);
            Assert.True(PortalFit.SizeFactor(3f, 3f, 1f) <= 0f);
            Assert.Equal(1f, PortalFit.SizeFactor(3f, 1f, 0f));
            Assert.Equal(0f, PortalFit.SizeFactor(3f, 3f, 0f));
        }
    }
}
