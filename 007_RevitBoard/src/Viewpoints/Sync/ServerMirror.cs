using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using RevitBoard.Ui;
using RevitBoard.Viewpoints;

namespace RevitBoard.Viewpoints.Sync
{
	/// <summary>The server's copy of <see cref="ViewpointStore"/>: every local change is sent,
	/// every change received is written into the folder, and pictures are uploaded and downloaded
	/// in the background.
	///
	/// What it does:
	///   - Remembers the field values sent and not yet confirmed (_cache), keyed id, field, request.
	///   - A field still waiting to be confirmed keeps the value set here over the server's.
	///   - After connecting, the changes missed are taken in as one batch.
	///   - The changes not yet confirmed and the pictures not yet sent are kept in files and sent again
	///     after a restart.
	///   - A change that could not be written keeps the saved change number before it, so it comes again.
	///   - Pictures are sent and fetched one at a time, and only a picture not already here is fetched.</summary>
	public sealed class ServerMirror : IDisposable
	{
		/// <summary>The number of the last change written here.</summary>
		public const string StateFile = ".sync";

		/// <summary>The changes not yet confirmed, one per line, sent again at start-up.</summary>
		public const string OutboxFile = ".outbox";

		/// <summary>The pictures waiting to be uploaded, saved with OutboxFile.</summary>
		public const string UploadsFile = ".uploads";

		// Field values sent and not yet confirmed, by row and field, with the request they went with.
		private readonly object _gate = new object();
		private readonly Dictionary<string, Dictionary<string, (string Req, string Value)>> _cache =
			new Dictionary<string, Dictionary<string, (string Req, string Value)>>();

		private readonly ConcurrentQueue<(string Id, string Field, bool Deleted)> _toUpload =
			new ConcurrentQueue<(string Id, string Field, bool Deleted)>();
		private readonly ConcurrentQueue<(string, string, string, long)> _pictures =
			new ConcurrentQueue<(string, string, string, long)>();
		private readonly object _gate2 = new object();
		private readonly Timer _every;
		private readonly Task _input;
		private readonly SemaphoreSlim _classes = new SemaphoreSlim(0);
		private readonly CancellationTokenSource _transfers = new CancellationTokenSource();
		private readonly SyncClient _links;
		private readonly HttpClient _all = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
		private readonly ViewpointStore _this;
		private readonly string _server;
		private readonly string _code;
		private readonly string _settings;
		private readonly string _outbox;
		private readonly string _uploads;
		private long _synced;
		private long _deferred;
		private long _cut;
		private string _yourId;
		private List<Msg> _presence = new List<Msg>();
		public event Action RemoteChanged;
		public event Action<bool> ConnectionChanged;

		/// <summary>Its connection to the server.</summary>
		public bool Connected
		{
			get { return _links.Connected; }
		}

		/// <summary>The last change number caught up with.</summary>
		public long Seq
		{
			get { return _synced; }
		}

		/// <summary>Whether the batch of missed changes has been taken in since connecting.</summary>
		public bool CaughtUp { get; private set; }

		/// <summary>The changes and pictures not yet sent.</summary>
		public int Waiting
		{
			get { return _links.Waiting + _toUpload.Count; }
		}

		/// <summary>The project's key.</summary>
		public string Code
		{
			get { return _code; }
		}

		/// <summary>It sends what this folder holds of the project to the server, and writes into
		/// the folder what the server sends.</summary>
		/// <param name="store">The folder of viewpoints.</param>
		/// <param name="server">The server's address.</param>
		/// <param name="code">The project's key.</param>
		/// <param name="user">Whoever is logged in.</param>
		/// <param name="name">The name shown to the others.</param>
		public ServerMirror(
			ViewpointStore store, string server, string code, string user, string name)
		{
			_this = store;
			_server = server.TrimEnd('/');
			_code = code;
			Directory.CreateDirectory(store.Root);
			_settings = Path.Combine(store.Root, StateFile);
			_outbox = Path.Combine(store.Root, OutboxFile);
			_uploads = Path.Combine(store.Root, UploadsFile);
			try
			{
				long n;
				if (File.Exists(_settings)
					&& long.TryParse(File.ReadAllText(_settings).Trim(), NumberStyles.Integer,
						CultureInfo.InvariantCulture, out n))
				{
					_synced = n;
				}
			}
			catch { }
			_links = new SyncClient(_server, code, user, name, () => _synced);
			List<Msg> left = ReadOutbox();
			_links.Restore(left);
			// The changes from last time keep their values over the server's, as fresh ones do.
			foreach (Msg m in left)
			{
				Keep(m);
			}

			foreach (var u in Uploading())
			{
				_toUpload.Enqueue(u);
			}

			_links.Received += Received;
			_links.Confirmed += Confirmed;
			_links.ConnectionChanged += Connection;
			// Everything saved into the folder is sent.
			_this.LocalChanged += Sent;
			_this.LocalDeleted += Sent;
			_this.LocalCommented += Sent;
			_this.LocalFile += FileSaved;
			TableStore.LocalSaved += TableSaved;
			TeamPresence.Written += WhoIsEditing;
			// The others' presence is written every five seconds.
			_every = new Timer(OfEveryone, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
			_input = Task.Run(Picturing);
			_links.Start();
		}

		// ---- from the folder to the server ----

		// Changed fields are sent and remembered until the server confirms them; only a new row
		// asks the server to create it.
		private void Sent(string row, Dictionary<string, string> changed, bool create)
		{
			if (changed.Count == 0)
			{
				return;
			}

			Msg i = new Msg { T = "patch", Id = row, Fields = changed, Create = create };
			_links.Send(i);
			Keep(i);
			Outbox();
		}

		private void Sent(string id)
		{
			Msg d = new Msg { T = "delete", Id = id };
			_links.Send(d);
			Keep(d);
			Outbox();
		}

		// A patch's fields are remembered with its request. Until the server confirms a delete, a
		// row it sends (the catch-up after connecting) stays deleted here: the row's "" entry marks it.
		private void Keep(Msg m)
		{
			lock (_gate)
			{
				if (m.T == "delete")
				{
					_cache[m.Id] = new Dictionary<string, (string, string)> { [""] = (m.Req, null) };
				}
				else if (m.T == "patch" && m.Fields != null)
				{
					Dictionary<string, (string, string)> row_ = null;
					if (!_cache.TryGetValue(m.Id, out row_))
					{
						_cache[m.Id] = row_ = new Dictionary<string, (string, string)>();
					}

					foreach (KeyValuePair<string, string> kv in m.Fields)
					{
						row_[kv.Key] = (m.Req, kv.Value);
					}
				}
			}
		}

		private void Sent(string id, string thread, string body)
		{
			_links.Send(new Msg { T = "comment", Id = thread, Row = id, Body = body });
			Outbox();
		}

		// Tables saved for this folder are sent; a table without a body is a deletion.
		private void TableSaved(string folder, string id, string body)
		{
			if (!string.Equals(folder, _this.Root, StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			_links.Send(new Msg { T = "table", Id = id, Body = body, Deleted = body == null });
			Outbox();
		}

		// Picture changes are queued and sent by the transfer task.
		private void FileSaved(string id, string file, bool deleted)
		{
			_toUpload.Enqueue((id, file, deleted));
			SavingUploads();
			_classes.Release();
		}

		// Tells the others which row is being edited in this folder.
		private void WhoIsEditing(string folder, string id, bool editing)
		{
			if (string.Equals(folder, _this.Root, StringComparison.OrdinalIgnoreCase))
			{
				_links.Send(new Msg { T = "presence", Row = id, Editing = editing });
			}
		}

		// ---- from the server to the folder ----

		// Applies what the server sends.
		private void Received(Msg f)
		{
			bool changed = false;
			switch (f.T)
			{
				case "welcome":
					_yourId = f.Id;
					_deferred = f.Seq;
					_cut = 0;
					break;
				case "batch":
					foreach (Msg row in f.Rows ?? new List<Msg>())
					{
						ApplyRow(row);
						changed = true;
					}

					foreach (Msg t in f.Tables ?? new List<Msg>())
					{
						Later(t.Seq, "table " + t.Id, () =>
							TableStore.ApplyRemote(_this.Root, t.Id, t.Body, t.Deleted));
						changed = true;
					}

					foreach (Msg c in f.Comments ?? new List<Msg>())
					{
						Later(c.Seq, "comment " + c.Id,
							() => _this.ApplyRemoteComment(c.Row, c.Id, c.Body));
						changed = true;
					}

					foreach (Msg pic in f.Files ?? new List<Msg>())
					{
						ApplyFile(pic);
					}

					if (f.Last)
					{
						Synced(_deferred);
						CaughtUp = true;
						Log.Write($"sync {_code}: caught up to change {_synced}");
					}

					break;
				case "row":
					ApplyRow(f);
					Synced(f.Seq);
					changed = true;
					break;
				case "table":
					Later(f.Seq, "table " + f.Id, () =>
						TableStore.ApplyRemote(_this.Root, f.Id, f.Body, f.Deleted));
					Synced(f.Seq);
					changed = true;
					break;
				case "comment":
					Later(f.Seq, "comment " + f.Id,
						() => _this.ApplyRemoteComment(f.Row, f.Id, f.Body));
					Synced(f.Seq);
					changed = true;
					break;
				case "file":
					ApplyFile(f);
					Synced(f.Seq);
					break;
				case "presence":
					_presence = (f.Rows ?? new List<Msg>()).Where(r => r.Id != _yourId).ToList();
					WhosEditing();
					break;
				case "error":
				case "ack":
					Settled(f.Req);
					break;
			}

			if (changed)
			{
				RemoteChanged?.Invoke();
			}
		}

		// The fields sent with a request the server has answered no longer override its values.
		private void Settled(string req)
		{
			if (req == null)
			{
				return;
			}

			lock (_gate)
			{
				foreach (string id in _cache.Keys.ToList())
				{
					Dictionary<string, (string Req, string Value)> row = _cache[id];
					foreach (string field in row.Where(kv => kv.Value.Req == req)
						.Select(kv => kv.Key).ToList())
					{
						row.Remove(field);
					}

					if (row.Count == 0)
					{
						_cache.Remove(id);
					}
				}
			}
		}

		// Saves the change number caught up to, never past a change that could not be written
		// nor past a picture still to be fetched (the downloads waiting are not saved).
		private void Synced(long f)
		{
			if (_cut > 0)
			{
				f = Math.Min(f, _cut - 1);
			}

			foreach (var d in _pictures)
			{
				f = Math.Min(f, d.Item4 - 1);
			}

			if (f <= _synced)
			{
				return;
			}

			_synced = f;
			try
			{
				File.WriteAllText(_settings, _synced.ToString(CultureInfo.InvariantCulture));
			}
			catch { }
		}

		// A row from the server, with the fields still waiting to be confirmed kept at the value
		// set here; a null value here removes the field, and a row deleted here stays deleted.
		private void ApplyRow(Msg f)
		{
			Dictionary<string, string> now =
				f.Fields ?? new Dictionary<string, string>();
			bool deleted = f.Deleted;
			lock (_gate)
			{
				Dictionary<string, (string Req, string Value)> of_the_row = null;
				if (_cache.TryGetValue(f.Id, out of_the_row))
				{
					deleted |= of_the_row.ContainsKey("");
					foreach (KeyValuePair<string, (string Req, string Value)> kv in of_the_row)
					{
						if (kv.Value.Value == null)
						{
							now.Remove(kv.Key);
						}
						else
						{
							now[kv.Key] = kv.Value.Value;
						}
					}
				}
			}

			Later(f.Seq, "row " + f.Id, () => _this.ApplyRemote(f.Id, now, deleted));
		}

		// One change that cannot be written does not stop the ones received with it, and the
		// number does not pass the change.
		private void Later(long n, string what, Action a)
		{
			try
			{
				a();
			}
			catch (InvalidDataException e)
			{
				// Not a temporary fault, receiving it again does not change what is wrong.
				Log.Write($"sync: {what} (change {n}) refused: {e.Message}");
			}
			catch (Exception e)
			{
				Log.Write($"sync: {what} (change {n}) not written: {e.Message}");
				// Caught up stays before this change, so it is received again.
				Won(n);
			}
		}

		// The earliest failed change; caught up does not go past it.
		private void Won(long n)
		{
			if (n > 0)
			{
				if (_cut == 0 || n < _cut)
				{
					_cut = n;
				}
			}
		}

		// A deleted picture is removed at once; any other is queued for download unless the copy
		// here is the same.
		private void ApplyFile(Msg msg)
		{
			if (msg.Deleted)
			{
				Later(msg.Seq, "picture " + msg.Row + "/" + msg.Name, () =>
					_this.ApplyRemoteFile(msg.Row, msg.Name, null));
				RemoteChanged?.Invoke();
				return;
			}

			// Names from the server are checked before they are used in a path or an address.
			if (!ViewpointStore.SafeRowId(msg.Row) || !ViewpointStore.SafeFileName(msg.Name))
			{
				Log.Write($"sync: picture refused, unsafe name: {msg.Row}/{msg.Name}");
				return;
			}

			if (ETag(_this.FilePath(msg.Row, msg.Name)) == msg.Etag)
			{
				return;
			}

			_pictures.Enqueue((msg.Row, msg.Name, msg.Etag, msg.Seq));
			_classes.Release();
		}

		// Writes who else is editing which row; when not connected, nobody is shown.
		private void WhosEditing()
		{
			if (!_links.Connected)
			{
				TeamPresence.KeepRemote(_this.Root, new string[0]);
				return;
			}

			List<Msg> all = _presence;
			foreach (Msg e in all)
			{
				TeamPresence.WriteRemote(_this.Root, e.Id, e.Name, e.User, e.Row, e.Editing);
			}

			TeamPresence.KeepRemote(_this.Root, all.Select(m => m.Id).ToList());
		}

		// ---- server to disk ----

		// The address of a row's file on the server.
		private string Raw(string row, string file)
		{
			return $"{_server}/v1/projects/{Uri.EscapeDataString(_code)}/files/{row}/{file}";
		}

		// Sends and fetches pictures one at a time, uploads first; woken by a change or every ten
		// seconds, and only while connected.
		private async Task Picturing()
		{
			while (!_transfers.IsCancellationRequested)
			{
				try
				{
					await _classes.WaitAsync(TimeSpan.FromSeconds(10), _transfers.Token)
						.ConfigureAwait(false);
				}
				catch
				{
					// The program is closing, which is the only way the token is cancelled.
					break;
				}

				if (!_links.Connected)
				{
					continue;
				}

				try
				{
					while (_toUpload.TryPeek(out var u) && !_transfers.IsCancellationRequested)
					{
						if (!await Uploaded(u.Id, u.Field, u.Deleted).ConfigureAwait(false))
						{
							break;
						}

						_toUpload.TryDequeue(out var _);
						SavingUploads();
					}

					while (_pictures.TryPeek(out var d) && !_transfers.IsCancellationRequested)
					{
						if (!await DownloadedPicture(d.Item1, d.Item2, d.Item3, d.Item4)
							.ConfigureAwait(false))
						{
							break;
						}

						_pictures.TryDequeue(out var _);
					}
				}
				catch (Exception e) when (!_transfers.IsCancellationRequested)
				{
					Log.Write($"sync: picture transfer: {e.Message}");
				}
				catch
				{
					break;
				}
			}
		}

		// True when taken or given up on, so one picture that cannot be taken does not stop the others;
		// false to go round again after a while.
		private async Task<bool> DownloadedPicture(string row, string file, string etag, long seq)
		{
			// A copy may have arrived in the meantime; nothing is fetched if it is already here.
			if (ETag(_this.FilePath(row, file)) == etag)
			{
				return true;
			}

			try
			{
				using (HttpResponseMessage r = await _all
					.GetAsync(Raw(row, file), _transfers.Token)
					.ConfigureAwait(false))
				{
					if (!r.IsSuccessStatusCode)
					{
						Log.Write($"sync: picture {row}/{file} not downloaded: {(int)r.StatusCode}");
						if ((int)r.StatusCode >= 400 && (int)r.StatusCode < 500)
						{
							return true;
						}

						// A server fault: caught up stays before this change and the picture is tried again.
						Won(seq);
						return false;
					}

					byte[] b = await r.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
					_this.ApplyRemoteFile(row, file, b);
					RemoteChanged?.Invoke();
					return true;
				}
			}
			catch (Exception e) when (!_transfers.IsCancellationRequested)
			{
				Log.Write($"sync: picture {row}/{file} not downloaded: {e.Message}");
				Won(seq);
				return false;
			}
		}

		// ---- pictures up ----

		// True when sent or given up on; false to go round again after a while. A picture no longer
		// here has nothing to send.
		private async Task<bool> Uploaded(string row, string file, bool deleted)
		{
			if (deleted)
			{
				_links.Send(new Msg { T = "file", Row = row, Name = file, Deleted = true });
				Outbox();
				return true;
			}

			string path = _this.FilePath(row, file);
			byte[] content;
			try
			{
				content = File.Exists(path) ? File.ReadAllBytes(path) : null;
			}
			catch (IOException)
			{
				return false;
			}

			if (content == null)
			{
				return true;
			}

			try
			{
				HttpResponseMessage r = await _all
					.PutAsync(Raw(row, file), new ByteArrayContent(content), _transfers.Token)
					.ConfigureAwait(false);
				if (!r.IsSuccessStatusCode)
				{
					string text = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
					Log.Write($"sync: picture {row}/{file} not uploaded: {(int)r.StatusCode} {text}");
					return (int)r.StatusCode >= 400 && (int)r.StatusCode < 500;
				}
			}
			catch (Exception e) when (!_transfers.IsCancellationRequested)
			{
				Log.Write($"sync: picture {row}/{file}: {e.Message}");
				return false;
			}

			_links.Send(new Msg { T = "file", Row = row, Name = file, Etag = ETag(content) });
			Outbox();
			return true;
		}

		// Lowercase hex of the SHA-1 over the file's bytes; null when there is no file to read.
		private static string ETag(string file)
		{
			try
			{
				return File.Exists(file) ? ETag(File.ReadAllBytes(file)) : null;
			}
			catch
			{
				return null;
			}
		}

		private static string ETag(byte[] content)
		{
			using (SHA1 sha = SHA1.Create())
			{
				return BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "")
					.ToLowerInvariant();
			}
		}

		// ---- the outbox ----

		// Writes the changes not yet confirmed, one per line.
		private void Outbox()
		{
			lock (_gate2)
			{
				try
				{
					Put(_outbox, _links.NotConfirmed().Select(m => m.ToJson()).ToList());
				}
				catch (Exception e)
				{
					Log.Write("sync: outbox not saved: " + e.Message);
				}
			}
		}

		// An empty list deletes the file; otherwise the lines are written beside it and swapped in.
		private static void Put(string file, List<string> lines)
		{
			if (lines.Count == 0)
			{
				File.Delete(file);
				return;
			}

			string tmp = file + ".tmp";
			File.WriteAllLines(tmp, lines, new System.Text.UTF8Encoding(false));
			if (File.Exists(file))
			{
				File.Replace(tmp, file, null, true);
			}
			else
			{
				File.Move(tmp, file);
			}
		}

		// The changes from last time still to send, one per line, read at start-up.
		private List<Msg> ReadOutbox()
		{
			var list = new List<Msg>();
			try
			{
				if (File.Exists(_outbox))
				{
					foreach (string line in File.ReadAllLines(_outbox))
					{
						if (line.Trim().Length > 0)
						{
							list.Add(Msg.Parse(line));
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write("sync: outbox not read: " + ex.Message);
			}

			if (list.Count > 0)
			{
				Log.Write($"sync {_code}: {list.Count} change(s) from last time still to send");
			}

			return list;
		}

		// One picture per line: row, file, whether removed. What was waiting to be sent is not
		// lost by the program closing.
		private void SavingUploads()
		{
			lock (_gate2)
			{
				try
				{
					Put(_uploads, _toUpload.ToArray()
						.Select(u => u.Id + "\t" + u.Field + "\t" + (u.Deleted ? "1" : "0")).ToList());
				}
				catch (Exception ex)
				{
					Log.Write("sync: upload list not saved: " + ex.Message);
				}
			}
		}

		// The pictures waiting to be sent from last time; lines without three parts are skipped.
		private IEnumerable<(string, string, bool)> Uploading()
		{
			if (!File.Exists(_uploads))
			{
				yield break;
			}

			string[] all;
			try
			{
				all = File.ReadAllLines(_uploads);
			}
			catch
			{
				yield break;
			}

			foreach (string line in all)
			{
				string[] f = line.Split('\t');
				if (f.Length != 3)
				{
					continue;
				}

				yield return (f[0], f[1], f[2] == "1");
			}
		}

		/// <summary>Moves the viewpoints and tables of a local folder into this project and sends
		/// them to the server, with their comments and pictures.</summary>
		/// <param name="folderViewpointsRoot">The folder to move from.</param>
		/// <returns>The number of viewpoints moved.</returns>
		public int Import(string folderViewpointsRoot)
		{
			ViewpointStore old = new ViewpointStore(Path.GetDirectoryName(folderViewpointsRoot));
			old.Scan();
			int e = 0;
			foreach (ViewpointEntry d in old.Entries)
			{
				string new_one = Path.Combine(_this.Root, d.Id);
				Copy(d.Folder, new_one);
				_links.Send(new Msg
				{
					T = "patch",
					Id = d.Id,
					Fields = RowCodec.Encode(d.Data),
					Create = true
				});
				// Each comment is sent with the text of its file.
				foreach (Comment t in d.Comments)
				{
					string f = Path.Combine(d.Folder, "comments", t.Id + ".xml");
					if (File.Exists(f))
					{
						_links.Send(new Msg { T = "comment", Id = t.Id, Row = d.Id,
							Body = File.ReadAllText(f) });
					}
				}

				// The snapshot, the markup and the images are queued for upload when present.
				foreach (string file in new[] { "shot.png", "markup.isf" }
					.Concat(d.Data.Images.Select(k => "images/" + k)))
				{
					if (File.Exists(_this.FilePath(d.Id, file)))
					{
						_toUpload.Enqueue((d.Id, file, false));
					}
				}

				++e;
			}

			// Tables are written here and sent as well.
			TableStore tables = new TableStore(folderViewpointsRoot);
			foreach (TableDef t in tables.List())
			{
				TableStore.ApplyRemote(_this.Root, t.Id, TableStore.ToXml(t), false);
				_links.Send(new Msg { T = "table", Id = t.Id, Body = TableStore.ToXml(t) });
			}

			Outbox();
			SavingUploads();
			_classes.Release();
			Log.Write($"sync {_code}: {e} row(s) moved from {folderViewpointsRoot}");
			return e;
		}

		// Copies a folder over, leaving out lock and temporary files.
		private static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string f in Directory.GetFiles(from))
			{
				if (!f.EndsWith(".lock") && !f.EndsWith(".tmp"))
				{
					File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
				}
			}

			foreach (string folder in Directory.GetDirectories(from))
			{
				Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
			}
		}

		public void Dispose()
		{
			// No more events from the folder once it is no longer used to send.
			_this.LocalChanged -= Sent;
			_this.LocalDeleted -= Sent;
			_this.LocalCommented -= Sent;
			_this.LocalFile -= FileSaved;
			TableStore.LocalSaved -= TableSaved;
			TeamPresence.Written -= WhoIsEditing;
			_every.Dispose();
			Outbox();
			SavingUploads();
			_transfers.Cancel();
			_classes.Release();
			try
			{
				_input.Wait(2000);
			}
			catch
			{
			}

			_links.Dispose();
			_all.Dispose();
			TeamPresence.KeepRemote(_this.Root, new string[0]);
		}

		// ---- connection ----

		// The server has confirmed a request: its fields no longer override, and the outbox is saved.
		private void Confirmed(string req)
		{
			Settled(req);
			Outbox();
		}

		// Losing the connection means the missed changes must be taken in again; connecting wakes
		// the transfers.
		private void Connection(bool up)
		{
			if (!up)
			{
				CaughtUp = false;
			}

			if (up)
			{
				_classes.Release();
			}

			ConnectionChanged?.Invoke(up);
		}

		// Timer: writes the others' presence.
		private void OfEveryone(object state)
		{
			WhosEditing();
		}
	}
}
