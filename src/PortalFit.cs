/*
 * The rule that keeps a particle inside the effect's sphere: the factor by which it must shrink.
 */
namespace NinefoldGateMod
{
    internal static class PortalFit
    {
        /// <summary>
        /// 1 or more when the particle fits, between 0 and 1 when only a smaller one fits, and 0 or
        /// less when its centre is at or beyond the radius. A particle with no size is 1 inside and
        /// 0 outside.
        /// </summary>
        internal static float SizeFactor(float radius, float distance, float extent)
        {
            if (extent <= 0f) return distance < radius ? 1f : 0f;
            return (radius - distance) / extent;
        }
    }
}
