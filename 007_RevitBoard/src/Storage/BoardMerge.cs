using System;
using System.Collections.Generic;
using System.Linq;
using RevitBoard.Model;

namespace RevitBoard.Storage
{
	/// <summary>Three-way merge of a board's items: base = the common ancestor, mine = my unsaved session,
	/// theirs = what hit the shared file since we last read it (a collaborator saved first).</summary>
	public static class BoardMerge
	{
		public sealed class Result
		{
			public List<BoardItem> Items = new List<BoardItem>();
			public int FromOthers;
			public int Conflicts;
		}

		public static Result Merge(IList<BoardItem> baseItems, IList<BoardItem> mine, IList<BoardItem> theirs, bool preferMine)
		{
			// Ids must be unique within each list or ToDictionary throws.
			var baseById = baseItems.ToDictionary(b => b.Id, Xml);
			var theirById = theirs.ToDictionary(b => b.Id, e => (item: e, xml: Xml(e)));
			var mineById = mine.ToDictionary(e => e.Id, e => (item: e, xml: Xml(e)));
			var result = new Result();

			// did they reorder the items the ancestor and their copy share?
			var mineOrder = baseItems.Select(e => e.Id).ToList();
			var theirOrder = theirs.Select(e => e.Id).ToList();
			// Only the ids present in both base and theirs are compared, so their additions and
			// deletions alone don't count as a reorder. Example: base A,B,C and theirs C,A gives
			// C,A against A,C, which is a reorder.
			bool theyReorder = !theirOrder.Where(mineOrder.Contains).SequenceEqual(mineOrder.Where(theirOrder.Contains));
			var order = new List<string>();
			if (theyReorder)
			{
				order.AddRange(theirOrder);
				// Items only we have go at the end.
				order.AddRange(mine.Select(e => e.Id).Where(id => !theirById.ContainsKey(id))); // theirs..., then mine
			}
			else
			{
				// same relative order: start from ours and splice each of their new items in
				// right after the item that precedes it in their copy.
				order.AddRange(mine.Select(e => e.Id));
				string anchor = null;
				foreach (var t in theirOrder)
				{
					if (!order.Contains(t))
					{
						// A new item that leads their list goes to the front.
						int at = anchor == null ? 0 : order.IndexOf(anchor) + 1;
						order.Insert(at, t);
					}
					anchor = t;
				}
			}
			// Base ids that neither side still has are added so Pick counts their deletes.
			foreach (var id in baseById.Keys)
				if (!order.Contains(id))
					order.Add(id);

			// Distinct drops ids that were listed twice.
			foreach (var id in order.Distinct())
			{
				var keep = Pick(id);
				if (keep != null)
					result.Items.Add(keep);
			}
			return result;

			BoardItem Pick(string id)
			{
				bool inBase = baseById.TryGetValue(id, out var b);
				bool inMine = mineById.TryGetValue(id, out var me);
				bool inTheirs = theirById.TryGetValue(id, out var th);

				if (!inBase)
				{
					if (inMine && inTheirs && me.xml != th.xml)
					{
						result.Conflicts++; // added by both with different content
						return preferMine ? KeepMine() : KeepTheirs(th.item);
					}
					return inMine ? KeepMine() : KeepTheirs(th.item);
				}

				// A missing item counts as changed, since a delete is a change.
				bool mineChanged = !inMine || me.xml != b;
				bool theirsChanged = !inTheirs || th.xml != b;

				if (!theirsChanged)
					return KeepMine();   // untouched on their side: ours stands, incl. our own delete
				if (!mineChanged)
					return inTheirs ? KeepTheirs(th.item) : TakeTheirDelete();
				// Deleted on both sides: it stays gone and isn't counted as a change from others.
				if (!inMine && !inTheirs)
					return null;
				if (!inMine)
					return KeepTheirs(th.item); // we deleted, they edited: their work survives
				if (!inTheirs)
					return KeepMine(); // they deleted, we edited: our work survives
				// Both sides made the same edit, which is not a conflict.
				if (me.xml == th.xml)
					return KeepMine();

				result.Conflicts++;
				return preferMine ? KeepMine() : KeepTheirs(th.item);

				BoardItem KeepMine() => me.item;
				BoardItem KeepTheirs(BoardItem t)
				{
					result.FromOthers++;
					return t;
				}
				BoardItem TakeTheirDelete()
				{
					result.FromOthers++;
					return null;
				}
			}
		}

		public static string Xml(BoardItem item) => BoardFile.ItemsToXml(new[] { item });
	}
}
