using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    // Piksel dizisi olarak tutulan görsel: boyut, piksel/birim oranı ve pivot.
    internal sealed class ArtImage
    {
        public readonly int W;
        public readonly int H;
        public readonly Color32[] Px;
        public readonly float Ppu;
        /// <summary>
        /// Pivot is a fraction of width and height, centred by default.
        /// </summary>
        public float PivotX = 0.5f;
        public float PivotY = 0.5f;

        public ArtImage(int w, int h, float ppu)
        {
            W = w;
            H = h;
            Ppu = ppu;
            // One Color32 per pixel, W × H in total.
            Px = new Color32[w * h];
        }
    }
}
