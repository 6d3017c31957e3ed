/*
 * Looks up localized strings in one resource manager for the current UI culture, returning the key
 * in brackets when none is found. XAML uses LocExtension, which binds to the indexer of the shared
 * ResxProvider, so calling Refresh after a culture change updates those bindings. Code-behind
 * calls the static Localizer instead, which reads fresh on each call and raises no events.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Resources;
using System.Globalization;
using System.ComponentModel;

namespace SolleTec.Localization
{
    public class ResxProvider : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared source for every LocExtension binding, so one Refresh call reaches all of them.
        /// </summary>
        public static readonly ResxProvider Instance = new ResxProvider();

        private readonly ResourceManager resourceManager = Languages.Lang.ResourceManager;

        /// <summary>
        /// A missing key such as "Foo" yields "[Foo]", so bound text is never null.
        /// </summary>
        public string this[string key] =>
            resourceManager.GetString(key, CultureInfo.CurrentUICulture) ?? $"[{key}]";

        public void Refresh()
        {
            // WPF reads "Item[]" as a change to every indexer value, and the null name below as a
            // change to all properties.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class LocExtension : MarkupExtension
    {
        public string Key { get; set; }

        public LocExtension(string key)
        {
            this.Key = key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var binding = new Binding($"[{Key}]")
            {
                Source = ResxProvider.Instance,
                Mode = BindingMode.OneWay
            };

            return binding.ProvideValue(serviceProvider);
        }
    }

    public static class Localizer
    {
        public static string NotificationDropdownHeader => Get("NotificationDropdownHeader");
        public static string NotificationDropdownEmpty => Get("NotificationDropdownEmpty");
        public static string NotificationMarkAllReadAction => Get("NotificationMarkAllReadAction");
        public static string NotificationClearAllAction => Get("NotificationClearAllAction");

        public static string Get(string key)
        {
            return Languages.Lang.ResourceManager.GetString(key, CultureInfo.CurrentUICulture) ?? $"[{key}]";
        }

        public static string Format(string key, params object[] args)
        {
            var template = Languages.Lang.ResourceManager.GetString(key, CultureInfo.CurrentUICulture) ?? $"[{key}]";
            return string.Format(CultureInfo.CurrentUICulture, template, args);
        }
    }
}
