/*
 * Repairs a stone texture into a repeating tile: texels far darker than the stone around them,
 * such as holes and black specks, take the colour of the nearest sound texel, searching across the
 * edges as the tile repeats.
 */
using System;
using System.Collections.Generic;

namespace NinefoldGateMod
{
    internal static class StoneTile
    {
        /// <summary>
        /// A texel darker than this fraction of the tile's median brightness counts as damaged.
        /// </summary>
        internal const float DamagedBelow = 0.35f;

        /// <summary>
        /// Returns for each texel the index of the texel whose colour it takes, or null when every
        /// texel is sound or none is.
        /// </summary>
        internal static int[] Remap(byte[] luminance, int width, int height, out int changed)
        {
            changed = 0;
            var sorted = (byte[])luminance.Clone();
            Array.Sort(sorted);
            float limit = sorted[sorted.Length / 2] * DamagedBelow;
            var source = new int[luminance.Length];
            // A breadth-first search from every sound texel at once reaches each damaged texel
            // from its nearest sound one.
            var queue = new Queue<int>();
            for (int i = 0; i < luminance.Length; i++)
            {
                source[i] = luminance[i] < limit ? -1 : i;
                if (source[i] == i) queue.Enqueue(i);
            }
            if (queue.Count == 0 || queue.Count == luminance.Length) return null;
            while (queue.Count > 0)
            {
                int i = queue.Dequeue(), x = i % width, y = i / width;
                foreach (int next in new[]
                {
                    y * width + (x + 1) % width, y * width + (x + width - 1) % width,
                    (y + 1) % height * width + x, (y + height - 1) % height * width + x
                })
                {
                    if (source[next] >= 0) continue;
                    source[next] = source[i];
                    changed++;
                    queue.Enqueue(next);
                }
            }
            return source;
        }
    }
}
