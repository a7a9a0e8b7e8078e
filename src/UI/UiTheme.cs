/*
 * Shared palette and drawing helpers for the mod's IMGUI panels. Every shape is drawn by
 * stretching a cached 1x1 texture of the wanted colour over a rectangle. Bordered boxes and
 * progress bars are built from those plain filled rectangles.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CursedCargo.UI
{
    public static class UiTheme
    {
        public static readonly Color BgDark = new Color(0.06f, 0.08f, 0.11f, 0.92f);
        public static readonly Color BgPanel = new Color(0.10f, 0.13f, 0.18f, 0.94f);
        public static readonly Color BgCard = new Color(0.13f, 0.16f, 0.22f, 0.94f);
        public static readonly Color BgCardHover = new Color(0.18f, 0.22f, 0.30f, 0.96f);
        public static readonly Color BorderSubtle = new Color(0.28f, 0.35f, 0.45f, 0.70f);
        public static readonly Color TextPrimary = new Color(0.95f, 0.97f, 1.0f, 1.0f);
        public static readonly Color TextMuted = new Color(0.68f, 0.75f, 0.84f, 1.0f);
        public static readonly Color Gold = new Color(1.0f, 0.84f, 0.26f, 1.0f);
        public static readonly Color Green = new Color(0.28f, 0.94f, 0.60f, 1.0f);
        public static readonly Color Red = new Color(1.0f, 0.32f, 0.32f, 1.0f);

        /// <summary>
        /// One texture per 8-bit colour. Entries are never removed, so the cache grows with each
        /// distinct colour used.
        /// </summary>
        private static readonly Dictionary<Color32, Texture2D> SolidCache = new Dictionary<Color32, Texture2D>();

        public static Texture2D Solid(Color color)
        {
            // Colours that round to the same 8-bit values share one texture, so Gold * 0.75f and a
            // nearly equal colour can map to the same entry.
            Color32 key = (Color32)color;
            // The null check also catches textures that Unity has destroyed; those are rebuilt and
            // replace the stale entry.
            if (SolidCache.TryGetValue(key, out Texture2D tex) && tex != null)
            {
                return tex;
            }

            tex = new Texture2D(1, 1, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.SetPixel(0, 0, color);
            tex.Apply();
            SolidCache[key] = tex;
            return tex;
        }

        public static void DrawRect(Rect rect, Color color)
        {
            GUI.DrawTexture(rect, Solid(color));
        }

        public static void DrawBorderedBox(Rect rect, Color fill, Color border, float borderThickness = 1f)
        {
            // The fill is drawn first, then four edges inside the rectangle's own bounds, so the
            // border does not enlarge the box. The corners are painted twice.
            DrawRect(rect, fill);
            DrawRect(new Rect(rect.x, rect.y, rect.width, borderThickness), border);
            DrawRect(new Rect(rect.x, rect.yMax - borderThickness, rect.width, borderThickness), border);
            DrawRect(new Rect(rect.x, rect.y, borderThickness, rect.height), border);
            DrawRect(new Rect(rect.xMax - borderThickness, rect.y, borderThickness, rect.height), border);
        }

        public static void DrawProgressBar(Rect rect, float progress01, Color fillColor, Color bgColor)
        {
            DrawRect(rect, bgColor);
            // Progress is clamped to 0..1. A fill narrower than half a pixel is skipped, for
            // example 0.002 of a 212-pixel bar gives 0.42 pixels, which leaves only the background
            // showing.
            float fillWidth = Mathf.Clamp01(progress01) * rect.width;
            if (fillWidth > 0.5f)
            {
                DrawRect(new Rect(rect.x, rect.y, fillWidth, rect.height), fillColor);
            }
        }
    }
}
