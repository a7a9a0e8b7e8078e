/*
 * Holds the data for one on-screen toast. Everything is fixed at construction except
 * RemainingSeconds, which starts equal to TotalSeconds so a caller can count it down and compare
 * it against the total.
 */
using UnityEngine;

namespace CursedCargo.Core
{
    public sealed class ToastNotification
    {
        public string Title { get; }
        public string Subtitle { get; }
        public Color AccentColor { get; }
        public float RemainingSeconds { get; set; }
        public float TotalSeconds { get; }

        public ToastNotification(string title, string subtitle, Color accentColor, float duration = 5.2f)
        {
            Title = title;
            Subtitle = subtitle;
            AccentColor = accentColor;
            RemainingSeconds = duration;
            TotalSeconds = duration;
        }
    }
}
