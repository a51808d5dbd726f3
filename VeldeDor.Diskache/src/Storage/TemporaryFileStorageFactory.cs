/*
 * Backs storage with one temporary file, optionally pre-sized, which each Create call opens
 * exclusively and which is deleted on Dispose or finalization.
 */
namespace VeldeDor.Diskache.Storage {
	using System.IO;
	using VeldeDor.Diskache.Contracts;

	public class TemporaryFileStorageFactory : IStorageFactory, System.IDisposable {
		public TemporaryFileStorageFactory(long size = 0) {
			Arg.NonNegative(size, nameof(size));
			FileName = Path.GetTempFileName();
			if (size > 0)
				using (FileStream fs = OpenFile()) {
					// A size of 4096 yields a 4096-byte file.
					fs.SetLength(size);
					fs.Close();
				}
		}
		protected string FileName { get; }
		/// <summary>
		/// FileShare.None makes a second open fail while a stream is held.
		/// </summary>
		private FileStream OpenFile() => new FileStream(this.FileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
		public virtual Stream Create() => OpenFile();
		/// <summary>
		/// Runs whatever disposing is, so the finalizer also removes the file.
		/// </summary>
		protected virtual void Dispose(bool disposing) => File.Delete(this.FileName);
		public void Dispose() {
			this.Dispose(true);
			System.GC.SuppressFinalize(this);
		}
		~TemporaryFileStorageFactory() { this.Dispose(false); }
	}
}
