using System;
using System.IO;
using System.Windows.Threading;
using System.Threading;
using System.Globalization;

public static class LanguageManager
{
    public static event EventHandler LanguageChanged;

    public static string DetectPreferredLanguage()
    {
        try
        {
            string cfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "default-language.txt");
            if (File.Exists(cfgPath))
            {
                FileInfo fi = new FileInfo(cfgPath);
                // Files of 64 bytes or more are ignored and English is used, so a stray large file
                // is never read into memory.
                if (fi.Length < 64)
                {
                    return NormalizeCultureCode(File.ReadAllText(cfgPath));
                }
            }
        }
        catch
        {
        }

        return "en";
    }

    public static string NormalizeCultureCode(string cultureCode)
    {
        if (string.IsNullOrWhiteSpace(cultureCode))
        {
            return "en";
        }

        // Trimming drops the trailing newline a text editor usually adds, so "TR\r\n" still maps
        // to "tr".
        string normalized = cultureCode.Trim().ToLowerInvariant();
        switch (normalized)
        {
            case "tr":
            case "tr-tr":
            case "turkish":
            case "turkce":
                return "tr";
            case "en":
            case "en-us":
            case "english":
                return "en";
            case "ru":
            case "ru-ru":
            case "rusca":
            case "russian":
            case "russkiy":
                return "ru";
            // Unknown names become English, so only "tr", "en" or "ru" ever leave this method.
            default:
                return "en";
        }
    }

    public static void ApplyLanguage(string cultureCode)
    {
        string normalized = NormalizeCultureCode(cultureCode);
        CultureInfo culture;
        try
        {
            culture = CultureInfo.GetCultureInfo(normalized);
        }
        catch (CultureNotFoundException)
        {
            culture = CultureInfo.GetCultureInfo("en");
        }

        Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
        // CheckAccess is false off the UI thread; window Language and Application.Windows must be
        // touched on the dispatcher thread, so the work is marshalled there synchronously. With no
        // Application, the current thread is used.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => ApplyLanguageCore(culture));
        }
        else
        {
            ApplyLanguageCore(culture);
        }
    }

    private static void ApplyLanguageCore(CultureInfo culture)
    {
        Thread.CurrentThread.CurrentUICulture = culture;
        Thread.CurrentThread.CurrentCulture = culture;
        // The Default* values cover thread-pool and new threads, which would otherwise keep the
        // culture they started with.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;

        // Change the UI language immediately at the WPF window level too.
        // Some controls may still render with cached FrameworkElement.Language values.
        // Therefore, we not only change the CurrentUICulture, but also update the Language property of the open windows.
        ApplyLanguageToWindows(culture);

        // Resource-bound text is refreshed after the culture is set so that lookups use the new
        // language.
        SolleTec.Localization.ResxProvider.Instance.Refresh();

        EventHandler handler = LanguageChanged;
        if (handler != null)
        {
            // Each listener is called on its own so that one that throws does not stop the rest
            // from being notified.
            foreach (EventHandler action in handler.GetInvocationList())
            {
                try
                {
                    action(null, EventArgs.Empty);
                }
                catch
                {
                    // Ignore exceptions.
                    // We don't want to cause a crash if a window is closed.
                }
            }
        }
    }

    private static void ApplyLanguageToWindows(CultureInfo culture)
    {
        System.Windows.Application app = System.Windows.Application.Current;
        if (app == null) return;

        System.Windows.Markup.XmlLanguage xl = System.Windows.Markup.XmlLanguage.GetLanguage(culture.IetfLanguageTag);
        foreach (object obj in app.Windows)
        {
            System.Windows.Window window = obj as System.Windows.Window;
            if (window == null) continue;
            window.Language = xl;
        }
    }
}
