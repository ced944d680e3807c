using System;
using System.Collections.Generic;
using System.IO;

namespace RevitBoard.Storage
{
	/// <summary>Soft awareness: each open session touches a tiny hidden file next to the board; fresh ones = people in it too.
	/// A crashed session just leaves a stale marker that ages out.</summary>
	public static class Presence
	{
		/// <summary>
		/// A marker whose last write is older than this counts as a dead session, so a live session
		/// has to keep touching its marker more often than once a minute.
		/// </summary>
		static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(60);

		static string Folder(string boardPath) => Path.Combine(Path.GetDirectoryName(boardPath)!, ".presence");
		static string Prefix(string boardPath) => Path.GetFileNameWithoutExtension(boardPath) + "~";
		/// <summary>
		/// One marker per user@machine, so reopening the board on the same machine overwrites the
		/// same file instead of piling up copies.
		/// </summary>
		static string MarkerFile(string boardPath)
			=> Path.Combine(Folder(boardPath), Prefix(boardPath) + BoardLibrary.SafeName(Environment.UserName + "@" + Environment.MachineName));

		public static void Touch(string boardPath, string displayName)
		{
			try
			{
				// CreateDirectory returns the existing folder when it is already there, so the
				// hidden flag is set again on every touch.
				Directory.CreateDirectory(Folder(boardPath)).Attributes |= FileAttributes.Hidden;
				File.WriteAllText(MarkerFile(boardPath), displayName ?? Environment.UserName);
			}
			catch { }
		}

		public static void Leave(string boardPath)
		{
			try { File.Delete(MarkerFile(boardPath)); } catch { }
		}

		/// <summary>Display names of other live sessions on this board (fresh markers, not us).</summary>
		public static List<string> Others(string boardPath)
		{
			var others = new List<string>();
			try
			{
				var dir = Folder(boardPath);
				if (!Directory.Exists(dir))
					return others;
				var mine = MarkerFile(boardPath);
				foreach (var f in Directory.GetFiles(dir, Prefix(boardPath) + "*"))
				{
					// Our own marker is skipped by path; case is ignored because Windows paths are
					// case-insensitive.
					if (string.Equals(f, mine, StringComparison.OrdinalIgnoreCase))
						continue;
					if (DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > StaleAfter)
						continue;
					var name = File.ReadAllText(f).Trim();
					// The same display name from two machines is listed once.
					if (name.Length > 0 && !others.Contains(name))
						others.Add(name);
				}
			}
			catch { }
			return others;
		}
	}
}
