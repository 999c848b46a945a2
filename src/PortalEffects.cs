/*
 * Measures for the portal effect's envelope.
 */
using UnityEngine;

namespace NinefoldGateMod
{
    internal static class PortalEffects
    {
        /// <summary>
        /// The largest absolute component, so a negative scale still gives a positive size.
        /// </summary>
        internal static float MaxAxis(Vector3 v)
        {
            return Mathf.Max(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }
    }
}
