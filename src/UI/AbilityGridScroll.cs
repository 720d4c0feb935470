/*
 * Makes the ability selection grid scrollable. After the grid's Awake it moves the icons and the
 * selection ring into a new masked viewport, lays the icons out in columns sized so at most ten
 * rows fit, and adds a scrollbar when there are more rows. Each LateUpdate then keeps the selected
 * icon's row in view, shifts the content by the first visible row, eases icon scaling and the ring
 * toward the selection, and sets the scrollbar thumb. After the grid's Init, the next frame jumps
 * straight to all targets instead of easing.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MiraVia.UI
{
    /// <summary>
    /// Yetenek listesine kaydırma ekler: en fazla VisibleRows satır görünür, seçili ikon büyür, seçim dairesi
    /// yumuşakça kayar, taşan satırlar maskelenir ve gerekirse kaydırma çubuğu gösterilir.
    /// </summary>
    internal sealed class AbilityGridScroll : MonoBehaviour
    {
        /// <summary>
        /// Read and write private AbilityGrid fields; Build writes entrySize back into the grid.
        /// </summary>
        private static readonly AccessTools.FieldRef<AbilityGrid, AbilityGridEntry[]> gridRef = AccessTools.FieldRefAccess<AbilityGrid, AbilityGridEntry[]>("grid");
        private static readonly AccessTools.FieldRef<AbilityGrid, int> rowsRef = AccessTools.FieldRefAccess<AbilityGrid, int>("rows");
        private static readonly AccessTools.FieldRef<AbilityGrid, float> entrySizeRef = AccessTools.FieldRefAccess<AbilityGrid, float>("entrySize");
        /// <summary>
        /// When true, the mouse wheel scrolls the list in LateUpdate.
        /// </summary>
        private static readonly AccessTools.FieldRef<AbilityGrid, bool> keyboardMouseRef = AccessTools.FieldRefAccess<AbilityGrid, bool>("usesKeyboardAndMouse");

        public const int VisibleRows = 10;
        /// <summary>
        /// Rates for the frame-rate independent easing in Approach; a higher rate is faster.
        /// </summary>
        private const float ScrollSharpness = 14f;
        private const float CircleSharpness = 22f;
        private const float GrowSharpness = 18f;

        private AbilityGrid owner;
        private AbilityGridEntry[] entries;
        private RectTransform content;
        private RectTransform track;
        private RectTransform thumb;
        private Vector2 contentBase;
        private int columns;
        private int rows;
        private int visibleRows;
        private float entrySize;
        /// <summary>
        /// firstRow is the top visible row; offset is the eased content shift in pixels toward
        /// firstRow × entrySize.
        /// </summary>
        private int firstRow;
        private float offset;
        private Vector2 circlePos;
        /// <summary>
        /// Per-icon size multiplier on top of the non-selected size: 1 for plain icons, easing
        /// toward selectedScale / nonSelectedScale for the selected one.
        /// </summary>
        private float[] grow;
        /// <summary>
        /// −1 forces the keep-in-view check on the next frame.
        /// </summary>
        private int lastSelected = -1;
        /// <summary>
        /// True makes the next LateUpdate jump straight to all targets; it is cleared at the end of
        /// that frame.
        /// </summary>
        private bool snap = true;

        /// <summary>Görünen ilk satır.</summary>
        public int FirstRow { get { return firstRow; } }
        /// <summary>
        /// For example, 15 rows with 10 visible gives 5; it is never negative.
        /// </summary>
        public int MaxFirstRow { get { return Mathf.Max(0, rows - visibleRows); } }

        // Aynı adlı başka bir kaydırma bileşeni zaten kuruluysa bu kurulmaz.
        private static bool OtherModInstalled(AbilityGrid grid)
        {
            // Matches by type name only, so a same-named component from another assembly blocks
            // installation and the two never both rearrange the grid.
            foreach (var c in grid.GetComponents<MonoBehaviour>())
                if (c != null && c.GetType().Name == "AbilityGridScroll" && c.GetType() != typeof(AbilityGridScroll)) return true;
            return false;
        }

        /// <summary>
        /// Fixed shift added to every computed icon position.
        /// </summary>
        private static readonly Vector2 GridPadding = new Vector2(126f, -122f);

        public static void Install(AbilityGrid grid)
        {
            // Skips null grids and grids that already hold this component or a same-named one.
            if (grid == null || grid.GetComponent<AbilityGridScroll>() != null || OtherModInstalled(grid)) return;
            AbilityGridEntry[] entries = gridRef(grid);
            // Without entries or a selection ring there is nothing to rearrange.
            if (entries == null || entries.Length == 0 || grid.selectionCircle == null) return;

            var s = grid.gameObject.AddComponent<AbilityGridScroll>();
            // If building throws, the error is logged and the component is removed so LateUpdate
            // never runs on half-set fields.
            try { s.Build(grid, entries); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Yetenek listesi kaydirma kurulamadi: " + e);
                UnityEngine.Object.Destroy(s);
            }
        }

        /// <summary>
        /// Called after Init; setting lastSelected to −1 also re-runs the keep-in-view check.
        /// </summary>
        public void SnapToSelection() { snap = true; lastSelected = -1; }

        public void ScrollBy(int rowsDelta)
        {
            firstRow = Mathf.Clamp(firstRow + rowsDelta, 0, MaxFirstRow);
        }

        private void Build(AbilityGrid grid, AbilityGridEntry[] gridEntries)
        {
            owner = grid;
            entries = gridEntries;

            var self = (RectTransform)grid.transform;
            Rect r = self.rect;
            columns = Mathf.Max(1, grid.columns);
            rows = Mathf.Max(1, rowsRef(grid));
            visibleRows = Mathf.Min(rows, VisibleRows);

            // görünen satırlara göre ikon boyu
            entrySize = Mathf.Sqrt(r.width * r.height * 0.9f / (columns * visibleRows));
            entrySizeRef(grid) = entrySize;

            var viewport = NewRect("MitarelMod_GridViewport", self);
            // The viewport takes the ring's place in the sibling order, so its draw order among
            // the grid's children is kept.
            viewport.SetSiblingIndex(grid.selectionCircle.GetSiblingIndex());
            content = NewRect("MitarelMod_GridContent", viewport);
            // Baseline that the scroll shift in LateUpdate is added to.
            contentBase = content.anchoredPosition;

            // The ring moves into the content so it scrolls together with the icons.
            grid.selectionCircle.SetParent(content, false);

            grow = new float[entries.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                AbilityGridEntry entry = entries[i];
                entry.rectTrans.SetParent(content, false);
                int row = i / columns;
                int col = i % columns;
                // Row-major layout. For example, index 13 with 6 columns is row 2, column 1,
                // placed at col·entrySize − width/2 across and −row·entrySize + height/2 down,
                // plus GridPadding.
                entry.rectTrans.anchoredPosition = GridPadding + new Vector2(col * entrySize - r.width / 2f,
                                                                             -row * entrySize + r.height / 2f);
                grow[i] = 1f;
                ApplyScale(i);
            }

            // Vertical bounds are measured from the first icon's visual centre. top ends up at the
            // centre of the last visible row, bottom lies 0.64 icon above the first row, and
            // bottomMask lies 0.55 icon below the last visible row.
            float offCenter = VisualCenter(entries[0]).y;
            float top = offCenter - (visibleRows - 1) * entrySize;
            float bottom = offCenter + entrySize * 0.64f; // dairenin dışardan en cıkık noktası
            float bottomMask = top - entrySize * 0.55f;

            // -400 = yanlarda kırpma yok
            var mask = viewport.gameObject.AddComponent<RectMask2D>();
            // RectMask2D padding is (left, bottom, right, top), so the vertical values pull the
            // mask's lower edge in to bottomMask and its upper edge down to bottom.
            mask.padding = new Vector4(-400f, bottomMask - r.yMin, -400f, r.yMax - bottom);
            // A softness of 8% of an icon fades the cut edges vertically.
            mask.softness = new Vector2Int(0, Mathf.RoundToInt(entrySize * 0.08f));

            // The scrollbar appears only when rows overflow. It sits 0.75 icon right of the last
            // first-row icon's centre and spans between the two mask edges.
            if (rows > visibleRows)
                BuildScrollbar(self, VisualCenter(entries[Mathf.Min(columns, entries.Length) - 1]).x + entrySize * 0.75f,
                               bottom, bottomMask);
        }

        private static RectTransform NewRect(string name, RectTransform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Stretches to fill the parent exactly, sharing its pivot.
            rt.pivot = parent.pivot;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return rt;
        }

        // ölçek ve pivot hesaba katılarak ikonun görünen merkezi
        private Vector2 VisualCenter(AbilityGridEntry e)
        {
            RectTransform rt = e.rectTrans;
            Vector2 size = Vector2.Scale(rt.rect.size, rt.localScale);
            // For example, pivot (0,1) with a 100×100 rect at scale 1 gives localPosition + (50,
            // −50).
            return (Vector2)rt.localPosition + Vector2.Scale(new Vector2(0.5f, 0.5f) - rt.pivot, size);
        }

        private void BuildScrollbar(RectTransform parent, float x, float top, float bottom)
        {
            float outerRadius = entrySize * 0.25f;
            track = NewBar("MitarelMod_GridScrollbar", parent, new Color(0f, 0f, 0f, 0.22f));
            track.anchorMin = track.anchorMax = new Vector2(0.5f, 0.5f);
            // The track is shorter than the mask span by 2 × outerRadius, which is half an icon,
            // and is centred in it.
            track.sizeDelta = new Vector2(BarWidth, top - bottom - outerRadius * 2f);
            track.localPosition = new Vector3(x, (top + bottom) / 2f, 0f);

            thumb = NewBar("Thumb", track, new Color(1f, 1f, 1f, 0.9f));
            // The thumb hangs from the top of the track; UpdateScrollbar sets its height and
            // downward shift.
            thumb.anchorMin = thumb.anchorMax = new Vector2(0.5f, 1f);
            thumb.pivot = new Vector2(0.5f, 1f);
        }

        private static RectTransform NewBar(string name, RectTransform parent, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.sprite = RoundSprite();
            img.type = Image.Type.Sliced;
            img.color = color;
            // Bars don't take pointer hits.
            img.raycastTarget = false;
            return rt;
        }

        private static Sprite roundSprite;

        private const float BarWidth = 22f;

        /// <summary>
        /// Built once and cached: a 32×32 white disc whose alpha falls from 1 to 0 across the last
        /// pixel at its rim. A sliced border of 15 pixels per side lets it stretch into a bar with
        /// round ends.
        /// </summary>
        private static Sprite RoundSprite()
        {
            if (roundSprite != null) return roundSprite;

            const int d = 32;
            var tex = new Texture2D(d, d, TextureFormat.RGBA32, false);
            var pixels = new Color[d * d];
            for (int y = 0; y < d; y++)
                for (int x = 0; x < d; x++)
                {
                    float dx = x + 0.5f - d / 2f, dy = y + 0.5f - d / 2f;
                    float alpha = Mathf.Clamp01(d / 2f - Mathf.Sqrt(dx * dx + dy * dy));
                    pixels[y * d + x] = new Color(1f, 1f, 1f, alpha);
                }

            tex.SetPixels(pixels);
            tex.Apply();
            tex.wrapMode = TextureWrapMode.Clamp;
            // DontUnloadUnusedAsset keeps the texture and sprite from being freed by unused-asset
            // unloads, so the static cache stays valid.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

            roundSprite = Sprite.Create(tex, new Rect(0, 0, d, d), new Vector2(0.5f, 0.5f), 100f, 0,
                                        SpriteMeshType.FullRect, new Vector4(d / 2f - 1f, d / 2f - 1f,
                                                                             d / 2f - 1f, d / 2f - 1f));
            roundSprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return roundSprite;
        }

        private void ApplyScale(int i)
        {
            RectTransform rt = entries[i].rectTrans;
            Rect sr = rt.rect;
            // Scale is derived from the rect, so the icon's drawn size is nonSelectedScale × grow
            // × entrySize whatever its rect. For example, 0.8 × 1 × 84.9 on a 100-pixel rect gives
            // a scale of about 0.68.
            float diameter = owner.nonSelectedScale * grow[i] * entrySize;
            rt.localScale = new Vector3(diameter / sr.width, diameter / sr.height, 1f);
        }

        /// <summary>
        /// Lerp factor that doesn't depend on frame rate. For example, k = 14 at 60 fps gives 1 −
        /// e^−0.233 ≈ 0.21 per frame.
        /// </summary>
        private static float Approach(float k, float dt) => 1f - Mathf.Exp(-k * dt);

        // oyunun Update'ından sonra kaydırma ofsetini ve ölçekleri yazar
        private void LateUpdate()
        {
            if (owner == null || content == null || !owner.enabled) return;
            // Unscaled time keeps the easing moving when the game's time scale is zero.
            float dt = Time.unscaledDeltaTime;

            // Clamped so a selection index outside the entries can't index past the array.
            int selected = Mathf.Clamp(owner.SelectedIcon, 0, entries.Length - 1);

            if (keyboardMouseRef(owner) && Mouse.current != null)
            {
                float wheel = Mouse.current.scroll.ReadValue().y;
                // Moves one row per frame that has wheel input; the clamp below keeps it in range.
                if (wheel > 0.01f) firstRow--;
                else if (wheel < -0.01f) firstRow++;
            }

            if (selected != lastSelected)
            {
                // Scrolls just enough to show the selected row. For example, with 10 visible rows,
                // firstRow 0 and selected row 12, firstRow becomes 3.
                int row = selected / columns;
                if (row < firstRow) firstRow = row;
                else if (row > firstRow + visibleRows - 1) firstRow = row - visibleRows + 1;
                lastSelected = selected;
            }
            firstRow = Mathf.Clamp(firstRow, 0, MaxFirstRow);

            float target = firstRow * entrySize;
            offset = snap ? target : Mathf.Lerp(offset, target, Approach(ScrollSharpness, dt));
            // Within half a pixel the offset locks onto the target, so the easing ends exactly.
            if (Mathf.Abs(offset - target) < 0.5f) offset = target;
            content.anchoredPosition = contentBase + new Vector2(0f, offset);

            // ApplyScale already multiplies by nonSelectedScale, so this ratio makes the selected
            // icon end at selectedScale × entrySize. A near-zero non-selected scale falls back to
            // 1 to avoid dividing by it.
            float growTarget = owner.nonSelectedScale > 0.0001f ? owner.selectedScale / owner.nonSelectedScale : 1f;
            float k = snap ? 1f : Approach(GrowSharpness, dt);
            for (int i = 0; i < entries.Length; i++)
            {
                // Null entries are skipped.
                if (entries[i] == null) continue;
                grow[i] = Mathf.Lerp(grow[i], i == selected ? growTarget : 1f, k);
                ApplyScale(i);
            }

            // The ring follows the selected icon's position inside the content, so content
            // scrolling carries it too.
            Vector2 ringTarget = entries[selected].rectTrans.anchoredPosition;
            circlePos = snap ? ringTarget : Vector2.Lerp(circlePos, ringTarget, Approach(CircleSharpness, dt));
            owner.selectionCircle.anchoredPosition = circlePos;

            UpdateScrollbar();
            // Snap applies to one frame only.
            snap = false;
        }

        private void UpdateScrollbar()
        {
            if (track == null) return;
            float trackHeight = track.rect.height;
            // Thumb length is the visible share of rows, at least 44. For example, a 500 track
            // with 10 of 15 rows visible gives 333.3.
            float thumbHeight = Mathf.Max(trackHeight * visibleRows / rows, 44f);
            // Progress follows the eased offset, so the thumb moves smoothly. Continuing the
            // example, an offset of 2.5 rows out of 5 gives 0.5 and a shift of −(500 − 333.3) ×
            // 0.5 ≈ −83.3.
            float progress = MaxFirstRow > 0 ? Mathf.Clamp01(offset / (MaxFirstRow * entrySize)) : 0f;
            thumb.sizeDelta = new Vector2(BarWidth, thumbHeight);
            thumb.anchoredPosition = new Vector2(0f, -(trackHeight - thumbHeight) * progress);
        }
    }

    [HarmonyPatch(typeof(AbilityGrid), "Awake")]
    internal static class Patch_AbilityGrid_Awake
    {
        /// <summary>
        /// Installs once the grid has run its own Awake.
        /// </summary>
        private static void Postfix(AbilityGrid __instance) => AbilityGridScroll.Install(__instance);
    }

    [HarmonyPatch(typeof(AbilityGrid), nameof(AbilityGrid.Init))]
    internal static class Patch_AbilityGrid_Init
    {
        private static void Postfix(AbilityGrid __instance)
        {
            AbilityGridScroll s = __instance.GetComponent<AbilityGridScroll>();
            // Grids without the component are left alone.
            if (s != null) s.SnapToSelection();
        }
    }
}
