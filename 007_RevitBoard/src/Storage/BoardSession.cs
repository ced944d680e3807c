using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using RevitBoard.Model;

namespace RevitBoard.Storage
{
	/// <summary>One open copy of a board: the file on disk, the snapshot we last synced it with, and presence.
	/// The Sync() below is the whole concurrency story: re-read what's on the file (what others did meanwhile),
	/// three-way merge it with our own changes against the common ancestor, write the result back and hand the
	/// merged items to the UI so unsaved strokes can't overwrite anyone's work.</summary>
	public sealed class BoardSession
	{
		readonly ImageStore _images;
		string _baseXml = "";
		DateTime _lastWriteUtc;
		long _lastLength;

		public string FilePath { get; private set; }
		public BoardScope Scope { get; }
		public string ModelKey { get; }
		public string Name => Path.GetFileNameWithoutExtension(FilePath);

		BoardSession(string path, BoardScope scope, string modelKey, ImageStore images)
		{
			FilePath = path;
			Scope = scope;
			ModelKey = modelKey;
			_images = images;
		}

		public static BoardSession Open(string path, BoardScope scope, string modelKey, ImageStore store, out BoardDocument doc)
		{
			var s = new BoardSession(path, scope, modelKey, store);
			doc = File.Exists(path) ? LoadShared(path, store) : new BoardDocument();
			s._baseXml = BoardFile.ItemsToXml(doc.Items);
			s.RecordFileStamp();
			return s;
		}

		public void Relocate(string newPath)
		{
			FilePath = newPath; // SaveAs: keep syncing, now against the new location
			RecordFileStamp();
		}

		/// <summary>True if the file changed since our last sync (or vanished), so a poll only runs the full
		/// load + merge when someone actually saved.</summary>
		public bool DiskChanged()
		{
			try
			{
				var fi = new FileInfo(FilePath);
				// A file that was there at the last sync and is now gone counts as a change; one
				// that was already absent (-1) does not.
				if (!fi.Exists)
					return _lastLength >= 0;
				return fi.LastWriteTimeUtc != _lastWriteUtc || fi.Length != _lastLength;
			}
			catch
			{
				// If the file can't be read, report no change; the next poll tries again.
				return false;
			}
		}

		void RecordFileStamp()
		{
			try
			{
				var fi = new FileInfo(FilePath);
				if (fi.Exists)
				{
					_lastWriteUtc = fi.LastWriteTimeUtc;
					_lastLength = fi.Length;
				}
				else
				{
					_lastWriteUtc = default;
					// -1 marks "absent at last sync" so a later disappearance isn't taken as a
					// deletion.
					_lastLength = -1;
				}
			}
			catch { }
		}

		public sealed class SyncResult
		{
			public bool Wrote;
			public List<BoardItem> NewItems;  // merged items to display, in shared order (null when our local copy stands)
			public int FromOthers;
			public int Conflicts;
			public bool Busy;     // lock couldn't be taken - redo the whole sync on the next poll
			public bool WasDeleted; // the shared file disappeared since we last looked
			public string Error;
		}

		public SyncResult Sync(BoardDocument mine, bool dirty, Func<int, bool> askKeepMine)
		{
			var r = new SyncResult();
			// Sampled before the lock is taken so the shared file is only reloaded when it
			// actually changed.
			var diskBefore = DiskChanged();
			if (!dirty && !diskBefore)
				return r;
			try
			{
				using (var fileLock = AtomicLock.Acquire(FilePath + ".lock", TimeSpan.FromSeconds(3)))
				{
					if (fileLock == null)
					{
						r.Busy = true;
						return r;
					}
					var baseItems = BoardFile.ItemsFromXml(_baseXml);
					List<BoardItem> theirs;
					if (File.Exists(FilePath))
						theirs = diskBefore || DiskChanged() ? LoadShared(FilePath, _images).Items : baseItems;
					else
					{
						theirs = null;
						r.WasDeleted = _lastLength >= 0; // it existed when we last looked - somebody deleted it
					}

					List<BoardItem> merged;
					if (theirs == null)
						merged = mine.Items; // file gone: ours wins, the write below recreates it
					else
					{
						var m = BoardMerge.Merge(baseItems, mine.Items, theirs, preferMine: true);
						// The merge first assumes we win; only when there are conflicts and the
						// user says no is it rerun letting their versions win.
						if (m.Conflicts > 0 && askKeepMine != null && !askKeepMine(m.Conflicts))
							m = BoardMerge.Merge(baseItems, mine.Items, theirs, preferMine: false);
						merged = m.Items;
						r.FromOthers = m.FromOthers;
						r.Conflicts = m.Conflicts;
					}

					var mergedXml = BoardFile.ItemsToXml(merged);
					var mineXml = BoardFile.ItemsToXml(mine.Items);
					var theirsXml = theirs == null ? null : BoardFile.ItemsToXml(theirs);
					// Items are compared through XML, so the UI is only handed a new list when the
					// merge changed what we show.
					if (mergedXml != mineXml)
						r.NewItems = BoardFile.ItemsFromXml(mergedXml);

					// Only write when the result differs from the file's content; a deleted file
					// (theirs null) is always rewritten.
					if (theirsXml != mergedXml)
					{
						// View position and zoom are our own, never merged.
						var toWrite = new BoardDocument { ViewX = mine.ViewX, ViewY = mine.ViewY, Zoom = mine.Zoom, Items = BoardFile.ItemsFromXml(mergedXml) };
						BoardFile.Save(FilePath, toWrite, _images);
						r.Wrote = true;
					}

					// The merged result becomes the new common ancestor, and the stamp recorded
					// under the lock keeps our own write from showing up as someone else's change.
					_baseXml = mergedXml;
					RecordFileStamp();
				}
			}
			catch (Exception ex)
			{
				r.Error = ex.Message;
			}
			return r;
		}

		/// <summary>Loads the shared file, retrying briefly while a collaborator's save is replacing it.</summary>
		static BoardDocument LoadShared(string path, ImageStore images)
		{
			// Up to six attempts, 200 ms apart (about one second); the sixth failure is thrown to
			// the caller.
			for (int attempt = 0; ; attempt++)
				try
				{
					return BoardFile.Load(path, images);
				}
				catch (IOException) when (attempt < 5)
				{
					Thread.Sleep(200); // their atomic save replaced the file while we read it
				}
				catch (InvalidDataException) when (attempt < 5)
				{
					Thread.Sleep(200); // caught mid-rename between their atomic write's delete and move
				}
		}
	}
}
