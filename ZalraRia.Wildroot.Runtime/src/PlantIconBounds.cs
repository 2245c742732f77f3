/*
 * Finds a square crop around an inclusive content box: the larger content side plus 4, capped at
 * the image's smaller side, centred on the content and clamped inside the image.
 */
using System;

namespace ZalraRia.Wildroot.Runtime {
    internal static class PlantIconBounds {
        internal static (int Left, int Bottom, int Side) Square(int width, int height, int left, int top, int right, int bottom) {
            int contentWidth = right - left + 1;
            int contentHeight = bottom - top + 1;
            // Example for a 100×80 image with left 10, right 29, top 5, bottom 14: the side is 24,
            // x is 8, and y is -2 clamped to 0.
            int size = Math.Min(Math.Min(width, height), Math.Max(contentWidth, contentHeight) + 4);
            int x = Math.Max(0, Math.Min(width - size, (left + right + 1 - size) / 2));
            int y = Math.Max(0, Math.Min(height - size, (top + bottom + 1 - size) / 2));
            return (x, y, size);
        }
    }
}
