/*
 * Keeps a list of element unique ids for each document in one text file in the panel data folder,
 * one line per document in the form key|id,id. Every call reads the file again, and each write
 * rewrites the whole file, replacing only the current document's line. Read or write errors are
 * logged, and the code then carries on with an empty list or without writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using WindowGeometry;

namespace DoorGeometry
{
	internal static class FilterCopyRegistry
	{
		private static string StorePath()
		{
			return Path.Combine(StoragePaths.PanelDataFolder(), "filter-copies.txt");
		}

		private static string DocumentKey(Document document)
		{
			// Pipes in the key are replaced because each line is split on '|'. An unsaved
			// document, whose path is empty, is keyed by its title.
			return (string.IsNullOrEmpty(document.PathName) ? document.Title : document.PathName).Replace("|", "/");
		}

		public static bool ContainsCopy(Document document, string uniqueId)
		{
			return ReadCopies(document).Contains(uniqueId);
		}

		public static void AddCopy(Document document, string uniqueId)
		{
			var list = ReadCopies(document);
			list.Add(uniqueId);
			WriteCopies(document, list);
		}

		public static List<string> LoadCopies(Document document)
		{
			return ReadCopies(document);
		}

		public static void SaveCopies(Document document, IEnumerable<string> excludedIds)
		{
			var hashSet = new HashSet<string>(excludedIds);
			// Keeps the stored ids that are not in excludedIds, so an empty excludedIds writes the
			// list back unchanged.
			WriteCopies(document, ReadCopies(document).Where((string id) => !hashSet.Contains(id)).ToList<string>());
		}

		private static List<string> ReadCopies(Document document)
		{
			try
			{
				if (!File.Exists(StorePath()))
				{
					return new List<string>();
				}
				string text = File.ReadAllLines(StorePath()).FirstOrDefault((string l) => l.StartsWith(DocumentKey(document) + "|", StringComparison.Ordinal));
				// Because the key contains no '|', the last pipe is the separator. For example,
				// "C:/a.rvt|x,y" gives ["x","y"].
				return (text == null) ? new List<string>() : text.Substring(text.LastIndexOf('|') + 1).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
			}
			catch (Exception exception)
			{
				Log.LogError(exception, "Read filter copies");
				return new List<string>();
			}
		}

		private static void WriteCopies(Document document, List<string> uniqueIds)
		{
			try
			{
				List<string> list = (File.Exists(StorePath()) ? File.ReadAllLines(StorePath()).Where((string l) => l.Length > 0 && !l.StartsWith(DocumentKey(document) + "|", StringComparison.Ordinal)).ToList<string>() : new List<string>());
				// An empty list removes the document's line entirely instead of writing an empty
				// "key|" entry.
				if (uniqueIds.Count > 0)
				{
					list.Add(DocumentKey(document) + "|" + string.Join(",", uniqueIds));
				}
				Directory.CreateDirectory(StoragePaths.PanelDataFolder());
				File.WriteAllLines(StorePath(), list);
			}
			catch (Exception exception)
			{
				Log.LogError(exception, "Write filter copies");
			}
		}
	}
}
