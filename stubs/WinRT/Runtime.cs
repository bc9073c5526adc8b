// Náhrada za tie členy WinRT (Windows.Foundation, Windows.Storage, Windows.Graphics.Imaging a rozšírenia
// AsTask/AsStream z System.Runtime.WindowsRuntime), ktoré volá Docs.PdfPages. Mimo Windowsu nie sú.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    struct Size
    {
        public double Width, Height;
        public Size(double width, double height) { Width = width; Height = height; }
    }

    interface IAsyncOperation<TResult> { Task<TResult> Task { get; } }
    interface IAsyncAction { Task Task { get; } }

    /// Práca prebehne hneď pri vytvorení; výsledok alebo chyba čaká v Task.
    sealed class Done<T> : IAsyncOperation<T>, IAsyncAction
    {
        public Task<T> Task { get; }
        Task IAsyncAction.Task { get { return Task; } }

        public Done(Func<T> work)
        {
            try { Task = System.Threading.Tasks.Task.FromResult(work()); }
            catch (Exception e) { Task = System.Threading.Tasks.Task.FromException<T>(e); }
        }
    }
}

namespace Windows.Storage
{
    sealed class StorageFile
    {
        public string Path { get; private set; }

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            // Never checks that the file exists, unlike WinRT, where a missing path makes the
            // operation fail.
            return new Done<StorageFile>(() => new StorageFile { Path = path });
        }
    }
}

namespace Windows.Storage.Streams
{
    sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal readonly MemoryStream Data = new MemoryStream();
        public void Seek(ulong position) { Data.Position = (long)position; }
        public void Dispose() { Data.Dispose(); }
    }
}

namespace Windows.Graphics.Imaging
{
    static class BitmapEncoder
    {
        public static readonly Guid BmpEncoderId = new Guid("0af1d87e-fcfe-4188-bdeb-a7906471cbe3");
    }
}

namespace System
{
    static class WindowsRuntimeSystemExtensions
    {
        public static Task<T> AsTask<T>(this IAsyncOperation<T> op) { return op.Task; }
        public static Task AsTask(this IAsyncAction op) { return op.Task; }
    }
}

namespace System.IO
{
    static class WindowsRuntimeStreamExtensions
    {
        /// Čitateľná kópia toho, čo sa do pamäťového prúdu zapísalo, od jeho aktuálnej pozície (ako vo WinRT).
        public static Stream AsStream(this InMemoryRandomAccessStream s) { return new MemoryStream(s.Data.ToArray(), (int)s.Data.Position, (int)(s.Data.Length - s.Data.Position), false); }
    }
}
