using SolleTec.Base;
using System;
using System.IO;

namespace SolleTec.Tests
{
    /// <summary>
    /// Gives a test an empty program data folder and puts back the one that was there. The folder
    /// (%ProgramData%\Peldano, /usr/share/Peldano under Mono) is fixed by the code.
    /// </summary>
    public sealed class DataFolder : IDisposable
    {
        public static readonly string Root = AppPaths.DataDirectory;
        private readonly string _kept = AppPaths.DataDirectory + ".kept-" + Guid.NewGuid().ToString("N");

        public DataFolder()
        {
            if (Directory.Exists(Root)) Directory.Move(Root, _kept);
            Directory.CreateDirectory(Root);
        }

        public void Dispose()
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            if (Directory.Exists(_kept)) Directory.Move(_kept, Root);
        }
    }
}
