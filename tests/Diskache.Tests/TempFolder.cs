using System;
using System.IO;

namespace VeldeDor.Diskache.Tests
{
    /// <summary>
    /// A new folder under the system's temporary path, deleted with everything in it on dispose.
    /// </summary>
    sealed class TempFolder : IDisposable
    {
        public TempFolder() => Directory.CreateDirectory(this.Path);

        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "diskache-" + Guid.NewGuid().ToString("N"));

        public string File(string name, long size = 0)
        {
            var path = System.IO.Path.Combine(this.Path, name);
            using (var file = new FileStream(path, FileMode.Create))
                file.SetLength(size);
            return path;
        }

        public void Dispose() => Directory.Delete(this.Path, recursive: true);
    }
}
