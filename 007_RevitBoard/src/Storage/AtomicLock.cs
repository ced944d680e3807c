using System;
using System.IO;
using System.Text;
using System.Threading;

namespace RevitBoard.Storage
{
	/// <summary>Create-new lock file for a brief read-merge-write: exactly one holder, the OS deletes it when we close
	/// (DeleteOnClose) - a killed process can leave that file stale so anything older than the cutoff is removed.</summary>
	internal sealed class AtomicLock : IDisposable
	{
		FileStream _fs;

		public static AtomicLock Acquire(string path, TimeSpan wait)
		{
			var deadline = DateTime.UtcNow + wait;
			for (;;)
			{
				try
				{
					// CreateNew fails if the file exists, so only one holder at a time;
					// DeleteOnClose removes the file on Dispose.
					var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
					var who = Encoding.UTF8.GetBytes(Environment.UserName + "@" + Environment.MachineName);
					fs.Write(who, 0, who.Length);
					fs.Flush();
					return new AtomicLock { _fs = fs };
				}
				catch (IOException)
				{
					try
					{
						// A lock file older than two minutes is removed as stale, then creation is
						// retried.
						if (File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > TimeSpan.FromMinutes(2))
							File.Delete(path);
					}
					catch { }
					// Gives up with null after the wait; the caller treats that as busy.
					if (DateTime.UtcNow > deadline)
						return null;
					Thread.Sleep(150);
				}
			}
		}

		public void Dispose() => _fs?.Dispose();
	}
}
