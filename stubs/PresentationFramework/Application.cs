// Stand-in for WPF's PresentationFramework (tests under Mono only): there is no running
// application, so Current is null, which the program's code already handles.
using System.Collections;
using System.Collections.Generic;
using System.Windows.Markup;
using System.Windows.Threading;

namespace System.Windows
{
    public class Application : DispatcherObject
    {
        public static Application Current => null;

        public WindowCollection Windows { get; } = new WindowCollection();

        public Window MainWindow { get; set; }
    }

    public class FrameworkElement : DispatcherObject
    {
        public XmlLanguage Language { get; set; }
    }

    public class Window : FrameworkElement
    {
    }

    public sealed class WindowCollection : IEnumerable
    {
        private readonly List<Window> _windows = new List<Window>();

        public int Count => _windows.Count;

        public IEnumerator GetEnumerator()
        {
            return _windows.GetEnumerator();
        }
    }
}
