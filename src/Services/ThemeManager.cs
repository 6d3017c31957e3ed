/*
 * Switches WPF brush resources between a dark and a light palette at runtime by overwriting known
 * keys. It does this in the application's resources, in each open window's resources and in their
 * merged dictionaries. ApplyTheme moves to the UI thread if needed, then walks every dictionary
 * once. ApplyDark or ApplyLight writes fixed colours through SetSolidColor and SetLinearGradient.
 * Those two helpers only replace keys a dictionary already holds. Because entries are replaced
 * rather than changed in place, elements that use DynamicResource pick up the new brushes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace SolleTec.Services
{
    public static class ThemeManager
    {
        public static void ApplyTheme(bool darkMode)
        {
            var app = Application.Current;
            if (app == null)
                return;

            var dispatcher = app.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                // BeginInvoke queues the call; when invoked from a background thread, ApplyTheme
                // returns before the theme is applied.
                dispatcher.BeginInvoke((Action)(() => ApplyTheme(darkMode)));
                return;
            }

            // One visited set is shared by the application and all windows, so a dictionary merged
            // in several places is processed once and cyclic merges cannot recurse forever.
            var visited = new HashSet<ResourceDictionary>();
            ApplyToDictionary(app.Resources, darkMode, visited);

            foreach (var windowObject in app.Windows)
            {
                ApplyToDictionary(((Window)windowObject).Resources, darkMode, visited);
            }
        }

        /// <summary>
        /// Writes the same keys as ApplyLight; keys a dictionary lacks are skipped, so each
        /// dictionary gets only the brushes it already defines.
        /// </summary>
        private static void ApplyDark(ResourceDictionary resources)
        {
            SetSolidColor(resources, "AppSurfaceBrush", Color.FromRgb(0x0F, 0x20, 0x32));
            SetSolidColor(resources, "AppSurfaceAltBrush", Color.FromRgb(0x0C, 0x1B, 0x2A));
            SetSolidColor(resources, "AppSurfaceMutedBrush", Color.FromRgb(0x11, 0x24, 0x37));
            SetSolidColor(resources, "AppBorderBrush", Color.FromRgb(0x1B, 0x2C, 0x40));
            SetSolidColor(resources, "AppCardBorderBrush", Color.FromRgb(0x22, 0x36, 0x4E));
            SetSolidColor(resources, "AppTextPrimaryBrush", Color.FromRgb(0xE6, 0xEE, 0xF8));
            SetSolidColor(resources, "AppTextSecondaryBrush", Color.FromRgb(0xA5, 0xB4, 0xC7));
            SetSolidColor(resources, "AppTextMutedBrush", Color.FromRgb(0x82, 0x94, 0xAA));
            SetSolidColor(resources, "AppStatusOkDotBrush", Color.FromRgb(0x22, 0xC5, 0x5E));
            SetSolidColor(resources, "AppStatusRiskDotBrush", Color.FromRgb(0xF9, 0x73, 0x16));
            SetSolidColor(resources, "AppAccentTextBrush", Color.FromRgb(0xFB, 0xB0, 0x1C));
            SetSolidColor(resources, "AppSuccessTextBrush", Color.FromRgb(0x4A, 0xDE, 0x80));
            SetSolidColor(resources, "AppDangerTextBrush", Color.FromRgb(0xF8, 0x71, 0x71));
            SetSolidColor(resources, "AppStatusOkSurfaceBrush", Color.FromRgb(0x18, 0x3A, 0x2B));
            SetSolidColor(resources, "AppStatusOkBorderBrush", Color.FromRgb(0x2E, 0x61, 0x44));
            SetSolidColor(resources, "AppStatusRiskSurfaceBrush", Color.FromRgb(0x40, 0x2A, 0x1A));
            SetSolidColor(resources, "AppStatusRiskBorderBrush", Color.FromRgb(0x7A, 0x51, 0x2D));
            SetSolidColor(resources, "DialogWindowTextBrush", Color.FromRgb(0xE6, 0xEE, 0xF8));
            SetSolidColor(resources, "DialogWindowMutedTextBrush", Color.FromRgb(0xA5, 0xB4, 0xC7));
            SetSolidColor(resources, "DialogWindowTitleBarBrush", Color.FromRgb(0x0B, 0x18, 0x25));
            SetSolidColor(resources, "DialogWindowFooterBrush", Color.FromRgb(0x0C, 0x1B, 0x2A));
            SetSolidColor(resources, "DialogSelectionBrush", Color.FromRgb(0x22, 0x36, 0x4E));
            SetSolidColor(resources, "DialogDangerRowBrush", Color.FromRgb(0x40, 0x1E, 0x24));
            SetSolidColor(resources, "DialogWarningRowBrush", Color.FromRgb(0x40, 0x2A, 0x1A));
            SetSolidColor(resources, "DialogInfoRowBrush", Color.FromRgb(0x13, 0x2A, 0x46));
            SetSolidColor(resources, "DialogSuccessRowBrush", Color.FromRgb(0x18, 0x3A, 0x2B));
            SetLinearGradient(resources, "AppCardBackgroundBrush", Color.FromRgb(0x0F, 0x20, 0x32), Color.FromRgb(0x0B, 0x18, 0x25));
            SetLinearGradient(resources, "DialogWindowBackgroundBrush", Color.FromRgb(0x0F, 0x20, 0x32), Color.FromRgb(0x0B, 0x18, 0x25));
        }

        /// <summary>
        /// A few keys, such as the status dots and the dialog title bar, get identical values in
        /// both palettes, so they look the same in either mode.
        /// </summary>
        private static void ApplyLight(ResourceDictionary resources)
        {
            SetSolidColor(resources, "AppSurfaceBrush", Color.FromRgb(0xFF, 0xFF, 0xFF));
            SetSolidColor(resources, "AppSurfaceAltBrush", Color.FromRgb(0xF3, 0xF6, 0xFA));
            SetSolidColor(resources, "AppSurfaceMutedBrush", Color.FromRgb(0xE7, 0xED, 0xF5));
            SetSolidColor(resources, "AppBorderBrush", Color.FromRgb(0xD6, 0xDE, 0xE8));
            SetSolidColor(resources, "AppCardBorderBrush", Color.FromRgb(0xD0, 0xDA, 0xE7));
            SetSolidColor(resources, "AppTextPrimaryBrush", Color.FromRgb(0x0E, 0x1A, 0x26));
            SetSolidColor(resources, "AppTextSecondaryBrush", Color.FromRgb(0x4D, 0x5B, 0x6C));
            SetSolidColor(resources, "AppTextMutedBrush", Color.FromRgb(0x7A, 0x89, 0x9C));
            SetSolidColor(resources, "AppStatusOkDotBrush", Color.FromRgb(0x22, 0xC5, 0x5E));
            SetSolidColor(resources, "AppStatusRiskDotBrush", Color.FromRgb(0xF9, 0x73, 0x16));
            SetSolidColor(resources, "AppAccentTextBrush", Color.FromRgb(0x8A, 0x5A, 0x00));
            SetSolidColor(resources, "AppSuccessTextBrush", Color.FromRgb(0x15, 0x80, 0x3D));
            SetSolidColor(resources, "AppDangerTextBrush", Color.FromRgb(0xB9, 0x1C, 0x1C));
            SetSolidColor(resources, "AppStatusOkSurfaceBrush", Color.FromRgb(0xE6, 0xF6, 0xEC));
            SetSolidColor(resources, "AppStatusOkBorderBrush", Color.FromRgb(0x7A, 0xC9, 0xA1));
            SetSolidColor(resources, "AppStatusRiskSurfaceBrush", Color.FromRgb(0xFC, 0xEB, 0xDD));
            SetSolidColor(resources, "AppStatusRiskBorderBrush", Color.FromRgb(0xF2, 0xB0, 0x7C));
            SetSolidColor(resources, "DialogWindowTextBrush", Color.FromRgb(0x0E, 0x1A, 0x26));
            SetSolidColor(resources, "DialogWindowMutedTextBrush", Color.FromRgb(0x4D, 0x5B, 0x6C));
            SetSolidColor(resources, "DialogWindowTitleBarBrush", Color.FromRgb(0x0B, 0x18, 0x25));
            SetSolidColor(resources, "DialogWindowFooterBrush", Color.FromRgb(0xF3, 0xF6, 0xFA));
            SetSolidColor(resources, "DialogSelectionBrush", Color.FromRgb(0xFF, 0xF3, 0xCF));
            SetSolidColor(resources, "DialogDangerRowBrush", Color.FromRgb(0xFD, 0xEC, 0xEC));
            SetSolidColor(resources, "DialogWarningRowBrush", Color.FromRgb(0xFF, 0xF3, 0xE0));
            SetSolidColor(resources, "DialogInfoRowBrush", Color.FromRgb(0xEA, 0xF2, 0xFF));
            SetSolidColor(resources, "DialogSuccessRowBrush", Color.FromRgb(0xE9, 0xF7, 0xEF));
            SetLinearGradient(resources, "AppCardBackgroundBrush", Color.FromRgb(0xFF, 0xFF, 0xFF), Color.FromRgb(0xF1, 0xF6, 0xFB));
            SetLinearGradient(resources, "DialogWindowBackgroundBrush", Color.FromRgb(0xFF, 0xFF, 0xFF), Color.FromRgb(0xF3, 0xF6, 0xFA));
        }

        private static void ApplyToDictionary(ResourceDictionary resources, bool darkMode, HashSet<ResourceDictionary> visited)
        {
            // Stops on a null dictionary or one already handled in this pass.
            if (resources == null || visited.Contains(resources))
                return;

            visited.Add(resources);

            if (darkMode)
                ApplyDark(resources);
            else
                ApplyLight(resources);

            // Merged dictionaries are handled after the dictionary's own keys.
            foreach (var merged in resources.MergedDictionaries)
            {
                ApplyToDictionary(merged, darkMode, visited);
            }
        }

        private static void SetSolidColor(ResourceDictionary resources, string key, Color color)
        {
            // Never adds a key; a dictionary without this key keeps its contents unchanged.
            if (!resources.Contains(key))
                return;

            try
            {
                // A new brush is assigned instead of changing the existing brush's colour; any
                // exception from the assignment is ignored and the old brush stays.
                resources[key] = new SolidColorBrush(color);
            }
            catch
            {
            }
        }

        private static void SetLinearGradient(ResourceDictionary resources, string key, params Color[] colors)
        {
            if (!resources.Contains(key))
                return;

            // Only an existing LinearGradientBrush is replaced; an entry of any other type is left
            // as it is.
            if (!(resources[key] is LinearGradientBrush existingGradient))
                return;

            // Copies the start and end points so the gradient's direction is unchanged.
            var gradient = new LinearGradientBrush
            {
                StartPoint = existingGradient.StartPoint,
                EndPoint = existingGradient.EndPoint
            };

            // The stop count and offsets come from the existing brush. colors[i] replaces the
            // colour of stop i, extra stops keep their old colour, and extra colours are ignored.
            // For example, three existing stops and two colours recolour stops 0 and 1 and leave
            // stop 2 unchanged.
            for (var index = 0; index < existingGradient.GradientStops.Count; index++)
            {
                var color = index < colors.Length
                    ? colors[index]
                    : existingGradient.GradientStops[index].Color;

                gradient.GradientStops.Add(new GradientStop(color, existingGradient.GradientStops[index].Offset));
            }

            try
            {
                // As in SetSolidColor, a failed assignment is ignored and the previous brush
                // remains.
                resources[key] = gradient;
            }
            catch
            {
            }
        }
    }
}
