/*
 * Plain data that describes an aqua map: rounded-rectangle blocks, props, vents, mines, spawns and
 * water settings, read by AquaLayout and AquaLoops.
 */
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    // Haritanın bir yuvarlatılmış dikdörtgen parçası.
    internal struct AquaBlock
    {
        public AquaStyle Style;
        /// <summary>
        /// X and Y are the block centre. W and H are half-lengths of the straight edges, and R is
        /// the corner radius added outside them, as BoundaryAt lays them out.
        /// </summary>
        public float X, Y, W, H, R;
        // Derece cinsinden dönüş.
        public float Rot;
        // 0 olmayan parçalara dekor konmaz.
        public int Part;
        /// <summary>
        /// Returns a copy with the new Part and leaves this struct unchanged.
        /// </summary>
        public AquaBlock WithPart(int part) { var c = this; c.Part = part; return c; }
        public AquaBlock(AquaStyle style, float x, float y, float w, float h, float r, float rot = 0f)
        { Style = style; X = x; Y = y; W = w; H = h; R = r; Rot = rot; Part = 0; }
    }

    internal struct AquaProp
    {
        public PropKind Kind;
        public float X, Scale, Rot;
        // X yansıması.
        public bool Flip;
        public AquaProp(PropKind kind, float x, float scale = 1f, float rot = 0f, bool flip = false)
        { Kind = kind; X = x; Scale = scale; Rot = rot; Flip = flip; }
    }

    internal struct AquaVent
    {
        public float X, Bottom, HalfWidth, Top;
        /// <summary>
        /// A NaN Top makes AquaLoops measure the vent all the way up to the water surface.
        /// </summary>
        public AquaVent(float x, float bottom, float halfWidth = 1.6f, float top = float.NaN)
        { X = x; Bottom = bottom; HalfWidth = halfWidth; Top = top; }
    }

    internal struct AquaMine
    {
        public float X, Y, AnchorY;
        public AquaMine(float x, float y, float anchorY = DeepMapData.SandTop)
        { X = x; Y = y; AnchorY = anchorY; }
    }

    internal sealed class AquaMapDef
    {
        public string Id, Name, NameEn;
        public float Surface;     // su yüzeyinin Y'si
        public bool Deep;
        public DeepTheme Theme;
        /// <summary>
        /// NaN in KrakenX means the map has no kraken, which is what HasKraken checks.
        /// </summary>
        public float KrakenX = float.NaN;
        public float KrakenY;
        public bool HasKraken => !float.IsNaN(KrakenX);
        public float Tide, TidePeriod = 26f;
        /// <summary>
        /// Empty arrays by default, so code such as AquaLoops can read Length without a null check.
        /// Blocks and Spawns have no default and stay null until set.
        /// </summary>
        public AquaVent[] Vents = new AquaVent[0];
        public AquaMine[] Mines = new AquaMine[0];
        public AquaProp[] Props = new AquaProp[0];
        public int Seed;
        public AquaBlock[] Blocks;
        public Vector2[] Spawns;
    }
}
