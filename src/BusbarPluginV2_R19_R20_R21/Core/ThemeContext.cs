using System;
using System.IO;

namespace BusbarPluginV2_R19_R20_R21.Core
{
    /// <summary>
    /// The plug-in's UI theme (UIThemeForm). The choice is kept per Windows user in
    /// %LOCALAPPDATA%\VELVEREN Busbar V2\Theme.txt and read back at the next start.
    /// </summary>
    public static class ThemeContext
    {
        private static UiTheme? _theme;

        private static string ThemeFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELVEREN Busbar V2", "Theme.txt");

        public static bool IsDark
        {
            get
            {
                if (_theme == null)
                {
                    UiTheme stored = UiTheme.Light;
                    try { if (File.Exists(ThemeFile)) Enum.TryParse(File.ReadAllText(ThemeFile).Trim(), out stored); }
                    catch { }
                    _theme = stored;
                }
                return _theme == UiTheme.Dark;
            }
        }

        public static void Set(UiTheme theme)
        {
            _theme = theme;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ThemeFile));
                File.WriteAllText(ThemeFile, theme.ToString());
            }
            catch { }
        }

        /// <summary>
        /// In the dark theme a ribbon icon URL gets "_dark" before its extension
        /// (".../split.png?v=2" becomes ".../split_dark.png?v=2"); in the light theme, or for an
        /// empty URL, the URL is returned unchanged. Callers fall back to the light icon when the
        /// dark one does not load.
        /// </summary>
        public static string ToThemedIconUrl(string lightUrl)
        {
            if (!IsDark || string.IsNullOrEmpty(lightUrl)) return lightUrl;
            int end = lightUrl.IndexOfAny(new[] { '?', '#' });
            if (end < 0) end = lightUrl.Length;
            string path = lightUrl.Substring(0, end);
            int slash = path.LastIndexOf('/');
            int dot = path.LastIndexOf('.');
            int insertAt = dot > slash ? dot : end;
            return lightUrl.Insert(insertAt, "_dark");
        }
    }
}
