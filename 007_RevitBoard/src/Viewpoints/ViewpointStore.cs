using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using RevitBoard.Storage;
using RevitBoard.Ui;
using RevitBoard.Viewpoints.Sync;

namespace RevitBoard.Viewpoints
{
    /// <summary>
    /// Where COORDINATION LIVES — next to the model, like the boards:
    /// "&lt;project&gt;_boards/Viewpoints/". Surviving project transfer and
    /// local→cloud copy-down with the folder, without a word from us, is
    /// the whole reason viewpoints are plain files and not a database.
    /// </summary>
    public sealed class ViewpointStore
    {
        public const string FolderName = "Viewpoints";
        public const string XmlFile    = "viewpoint.xml";
        public const string ShotFile   = "shot.png";
        public const string MarkupFile = "markup.isf";
        public const string CommentsFolder = "comments";
        public const string ImagesFolder = "images";
        public string Root { get; }

        static readonly System.Xml.Serialization.XmlSerializer VpSerializer
            = new System.Xml.Serialization.XmlSerializer(typeof(Viewpoint));
        static readonly System.Xml.Serialization.XmlSerializer CmSerializer
            = new System.Xml.Serialization.XmlSerializer(typeof(Comment));

        readonly Dictionary<string, ViewpointEntry> _byId = new Dictionary<string, ViewpointEntry>(StringComparer.OrdinalIgnoreCase);

        public ViewpointStore(string modelBoardsFolder)
            => Root = Path.Combine(modelBoardsFolder, FolderName);

        public List<ViewpointEntry> Entries
            => _byId.Values.OrderByDescending(e => e.Data.CreatedUtc).ToList();

        public ViewpointEntry Get(string id)
            => id != null && _byId.TryGetValue(id, out var e) ? e : null;

        /// <summary>Two people can have the same Windows username on different
        /// machines; id sharing one coordination folder is the bigger risk.</summary>
        public static string MyId => Environment.UserName.ToLowerInvariant();

        public static string NewId()
            => DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 4);

        /// Cheap when nothing changed (directory listing + timestamps), full
        /// reload only on delta. Per-viewpoint comments change too (someone
        /// answers) — that counts as a delta.
        public bool Scan()
        {
            var ours = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var changed = false;
            string[] dirs;
            try { dirs = Directory.Exists(Root) ? Directory.GetDirectories(Root) : new string[0]; }
            catch { return false; }

            foreach (var dir in dirs)
            {
                var id = Path.GetFileName(dir);
                // Folders whose names start with "." are skipped, so the .deleted tombstone folder
                // is never read as a viewpoint.
                if (id.StartsWith(".")) continue;                 // .deleted & friends
                var xml = Path.Combine(dir, XmlFile);
                DateTime stamp;
                try
                {
                    if (!File.Exists(xml)) continue;
                    stamp = File.GetLastWriteTimeUtc(xml);
                }
                catch { continue; }                               // mid-replace: catch next tick
                ours.Add(id);

                _byId.TryGetValue(id, out var e);
                // Only a changed last-write stamp triggers a reread. AtomicWrite bumps the stamp
                // for this reason.
                if (e == null || e.Stamp != stamp)
                {
                    var vp = ReadXml<Viewpoint>(VpSerializer, xml);
                    // An entry that is already cached keeps its old data when a reread fails and
                    // is retried next scan. A new id with an unreadable xml is left uncached.
                    if (vp == null) { if (e == null) ours.Remove(id); continue; }
                    vp.Id = id;
                    if (e == null) _byId[id] = e = new ViewpointEntry { Folder = dir };
                    e.Data = vp; e.Stamp = stamp; changed = true;
                }
                // Comments are checked even when viewpoint.xml is unchanged: an answer changes
                // only the comments folder.
                changed |= ScanComments(e);
            }
            // Ids that no folder listed this pass are dropped from the cache. A folder whose first
            // read failed was taken out of ours above, so it never enters the cache half-read.
            foreach (var gone in _byId.Keys.Where(k => !ours.Contains(k)).ToList()) { _byId.Remove(gone); changed = true; }
            return changed;
        }

        bool ScanComments(ViewpointEntry e)
        {
            string[] files;
            try
            {
                var dir = Path.Combine(e.Folder, CommentsFolder);
                files = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.xml") : new string[0];
            }
            catch { return false; }

            // Sorting makes the signature independent of the order the listing returns. The same
            // set of file names always gives the same signature.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            var sig = string.Join("|", files.Select(Path.GetFileName));
            // The signature covers file names only. A comment file rewritten under the same name
            // is not reread, and comment ids are never reused.
            if (sig == e.CommentSig) return false;

            var old = e.Comments.ToDictionary(c => c.Id, StringComparer.OrdinalIgnoreCase);
            var list = new List<Comment>();
            foreach (var f in files)
            {
                var id = Path.GetFileNameWithoutExtension(f);
                // Comments already loaded are reused by id, so only newly listed files are parsed.
                if (!old.TryGetValue(id, out var c))
                {
                    c = ReadXml<Comment>(CmSerializer, f);
                    // One unreadable new file abandons the whole pass, leaving the signature
                    // unchanged, so the full set is retried on the next scan.
                    if (c == null) return false;                  // mid-write: catch next tick
                    c.Id = id;
                }
                list.Add(c);
            }
            // Ties on time are ordered by id, so every machine shows the same order.
            e.Comments = list.OrderBy(c => c.TimeUtc).ThenBy(c => c.Id, StringComparer.OrdinalIgnoreCase).ToList();
            e.CommentSig = sig;
            return true;
        }

        /// Reads can collide with a save *replacing* the file, so the stream
        /// shares ReadWrite and Delete, and a failed read or a half-written
        /// document is retried a few times.
        ///
        /// A missing file is different: somebody deleted it, and retrying
        /// that is time frozen for nothing.
        static T ReadXml<T>(XmlSerializer s, string path) where T : class
        {
            // The loop makes at most four attempts, 100 ms apart, which is about 0.4 s of blocking
            // at worst. IOException covers a locked file, and InvalidOperationException is what
            // XmlSerializer throws on a truncated document.
            for (int i = 0; i < 4; i++)
            {
                try
                {
                    using (var r = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        return (T)s.Deserialize(r);
                }
                catch (FileNotFoundException)       { return null; }
                catch (DirectoryNotFoundException) { return null; }
                catch (IOException)             { System.Threading.Thread.Sleep(100); }
                catch (InvalidOperationException) { System.Threading.Thread.Sleep(100); }
            }
            return null;
        }

        // ---------- create ----------

        /// <summary>Plain bytes, for the sync to ship verbatim.</summary>
        public byte[] ReadShot(ViewpointEntry e)     => ReadFile(e.ShotPath);
        public byte[] ReadMarkup(ViewpointEntry e)   => ReadFile(e.MarkupPath);
        static byte[] ReadFile(string path)
        {
            for (int i = 0; i < 4; i++)
            {
                // A missing file returns null at once without retrying. Only IOException is
                // retried.
                try { return File.Exists(path) ? File.ReadAllBytes(path) : null; }
                catch (IOException) { System.Threading.Thread.Sleep(100); }
                catch (UnauthorizedAccessException) { return null; }   // don't retry
            }
            return null;
        }

        public ViewpointEntry Create(Viewpoint vp, byte[] shot)
        {
            // An id supplied by the caller is kept as is. Only an empty one gets a fresh id.
            if (string.IsNullOrEmpty(vp.Id)) vp.Id = NewId();
            var folder = Path.Combine(Root, vp.Id);
            Directory.CreateDirectory(folder);
            // The shot is written before the xml. Scan lists only folders that have viewpoint.xml,
            // so a viewpoint never appears without its picture.
            if (shot != null) AtomicWrite(Path.Combine(folder, ShotFile), shot);
            // A new viewpoint is created with ModifiedUtc equal to CreatedUtc.
            vp.ModifiedUtc = vp.CreatedUtc;
            AtomicWrite(Path.Combine(folder, XmlFile), Serialise(VpSerializer, vp));
            var e = new ViewpointEntry { Folder = folder, Data = vp,
                Stamp = File.GetLastWriteTimeUtc(Path.Combine(folder, XmlFile)) };
            _byId[vp.Id] = e;
            ChangeHistory.Event(folder, vp.Author, "created", vp.Name);
            // Baseline, not "" → everything: the first version of a file isn't a
            // one-bit change, knowing WHAT it was created with is the point.
            ChangeHistory.AppendDiff(folder, new Dictionary<string, string>(), ChangeHistory.Fields(vp), vp.Author);
            // The true flag marks a new row and sends every encoded field. Update sends false with
            // only the changed cells.
            LocalChanged?.Invoke(vp.Id, Sync.RowCodec.Encode(vp), true);
            if (shot != null) LocalFile?.Invoke(vp.Id, ShotFile, false);
            return e;
        }

        /// <summary>A file under a viewpoint changed means we wrote it: the
        /// sync ships the FILE ITSELF, not our choice of parser for it.</summary>
        public event Action<string, string, bool> LocalFile;

        /// Remote picture/markup/image arrived.
        /// Bytes are trusted the way BOARD bytes are: this shared folder IS the
        /// auth boundary (same user can already delete every board).
        public void ApplyRemoteFile(string rowId, string name, byte[] bytes)
        {
            // A refused name is logged and dropped rather than thrown, so one bad picture does not
            // stop the sync.
            if (!SafeRowId(rowId) || !SafeFileName(name))
            {
                Log.Write("sync: picture refused, unsafe name: " + rowId + "/" + name);
                return;
            }
            // The forward slash in "images/x.png" becomes the local separator. SafeFileName allows
            // no other slash, so the path stays inside the row folder.
            var path = Path.Combine(Root, rowId, name.Replace('/', Path.DirectorySeparatorChar));
            if (bytes == null)                                   // tombstone: deleted on the other end
            { try { File.Delete(path); } catch { } return; }     // deleted already = desired state
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            AtomicWrite(path, bytes);
            // No LocalFile notification: that's what prevents the ping-pong.
        }

        public string FilePath(string rowId, string name)
            => Path.Combine(Root, rowId, name.Replace('/', Path.DirectorySeparatorChar));

        /// SERVER-CONTROLLED names become path segments on every reader's disk.
        /// These allowlists ARE the whole defence against "file_id ../../x".
        public static bool SafeRowId(string id)
            => !string.IsNullOrEmpty(id) && id.Length <= 100
               && id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
               && id.Trim('.', ' ') == id;

        /// ViewpointStore writes exactly these three forms: shot.png, markup.isf,
        /// images/{hash16}.{png,jpg} . Anything else → untrusted, refused.
        static readonly System.Text.RegularExpressions.Regex SafeFile
            = new System.Text.RegularExpressions.Regex(@"^(shot\.png|markup\.isf|images/[a-f0-9]{16}\.(png|jpg))$");
        public static bool SafeFileName(string name) => name != null && SafeFile.IsMatch(name);
        public event Action<string, Dictionary<string, string>, bool> LocalChanged;
        public event Action<string> LocalDeleted;
        public event Action<string, string, string> LocalCommented;

        // The SERVER wrote this — nothing to push back.
        /// Every failure path THROWS: the whole downstream codepath (backup,
        /// atomic write) is PARAMETERIZED by this id, and the only thing
        /// standing between it and a file_id of "../../x" or a Windows device
        /// name is this check.
        public void ApplyRemote(string id, Dictionary<string, string> fields, bool deleted)
        {
            if (!SafeRowId(id)) // "..", "CON", drive-qualified, 5000 chars
                throw new InvalidDataException("unsafe row id from the server: " + id);
            var folder = Path.Combine(Root, id);
            if (deleted)
            {
                // A delete for a folder that is already gone is a no-op, so repeated tombstones
                // are harmless.
                if (!Directory.Exists(folder)) return;
                var tomb = Directory.CreateDirectory(Path.Combine(Root, ".deleted"));
                tomb.Attributes |= FileAttributes.Hidden;
                // The timestamp suffix keeps repeated deletions of the same id from colliding
                // under .deleted.
                Directory.Move(folder, Path.Combine(tomb.FullName, id + " " + DateTime.Now.ToString("yyyyMMdd-HHmmss")));
                return;
            }
            var vp = Sync.RowCodec.Decode(fields);
            vp.Id = id;
            Directory.CreateDirectory(folder);        // picture may arrive separately, not yet
            var xml = Path.Combine(folder, XmlFile);
            // The lock result is not checked here, so on a timeout the write still happens. The
            // server's copy is applied regardless.
            using (var lk = AtomicLock.Acquire(xml + ".lock", TimeSpan.FromSeconds(3)))
                AtomicWrite(xml, Serialise(VpSerializer, vp));
        }

        /// COMMENT ROWS ARE IMMUTABLE ON THE SERVER: one event = one new
        /// issue_id = one file per comment = zero conflicts, ever. If this
        /// file's id already exists locally, local wins.
        public void ApplyRemoteComment(string rowId, string id, string xmlBody)
        {
            if (!SafeRowId(rowId) || string.IsNullOrEmpty(id))
                throw new InvalidDataException("unsafe comment row from the server: " + rowId);
            var dir = Path.Combine(Root, rowId, CommentsFolder);
            // The id is passed through SafeName before it becomes a filename, because the id comes
            // from the server.
            var path = Path.Combine(dir, BoardLibrary.SafeName(id) + ".xml");
            // An existing file is never overwritten, so a comment, once on disk, stays as first
            // written.
            if (File.Exists(path)) return;            // already same (we pushed it, ids are ours)
            Directory.CreateDirectory(dir);
            AtomicWrite(path, new UTF8Encoding(false).GetBytes(xmlBody));
        }

        public static string CommentXml(Comment c)
            => new UTF8Encoding(false).GetString(Serialise(CmSerializer, c));

        // ---------- edit ----------

        /// <summary>Read → mutate → atomic-write. The ONLY way to persist:
        /// two machines editing must not stomp each other.</summary>
        public void Update(ViewpointEntry e, Action<Viewpoint> change, string byName)
        {
            var path = Path.Combine(e.Folder, XmlFile);
            using (var lk = AtomicLock.Acquire(path + ".lock", TimeSpan.FromSeconds(3)))
            {
                if (lk == null) throw new IOException("Someone else is saving this viewpoint: try again in a moment.");
                // Falling back to the cached data lets a save still succeed when the file cannot
                // be read right now.
                var cur = ReadXml<Viewpoint>(VpSerializer, path) ?? e.Data;   // they may have edited since we last looked
                cur.Id = e.Id;                               // the cached entry's id, not theirs
                var before = ChangeHistory.Fields(cur);
                // The before-encoding is taken only when someone listens, so the extra encode is
                // skipped when there are no listeners.
                var oldCells = LocalChanged == null ? null : Sync.RowCodec.Encode(cur);
                change(cur);
                cur.ModifiedUtc = DateTime.UtcNow;
                cur.ModifiedBy = byName;
                AtomicWrite(path, Serialise(VpSerializer, cur));
                e.Data = cur;
                e.Stamp = File.GetLastWriteTimeUtc(path);    // hot watcher shouldn't echo our own save
                ChangeHistory.AppendDiff(e.Folder, before, ChangeHistory.Fields(cur), byName);
                // The LOCK is still held here: "whoever changed what" is
                // decided under it.
                if (oldCells != null) LocalChanged?.Invoke(e.Id, Sync.RowCodec.Changed(oldCells, Sync.RowCodec.Encode(cur)), false);
            }
        }

        /// Same, but for the view itself: the camera, the picture, and the
        /// markup that was drawn over the old view.
        public void ReplaceView(ViewpointEntry e, Camera camera, byte[] shot, string byName, bool keepMarkup = false)
        {
            // The shot is swapped before the lock in Update is taken, so the picture and the
            // camera are not written atomically together.
            if (shot != null) AtomicWrite(e.ShotPath, shot);
            // The markup belonged to the old view: drop it unless the caller
            // keeps it, and only report a clear when WE deleted it here.
            var clear = !keepMarkup && File.Exists(e.MarkupPath);
            if (clear) { try { File.Delete(e.MarkupPath); } catch { } }

            // The camera update runs after the markup delete, so the saved xml never pairs the new
            // camera with the old drawing.
            Update(e, c => c.Camera = camera, byName);
            if (shot != null) LocalFile?.Invoke(e.Id, ShotFile, false);          // AFTER the write: they read on this
            if (clear) LocalFile?.Invoke(e.Id, MarkupFile, true);
        }

        public void SaveMarkup(ViewpointEntry e, byte[] isf, string byName = null)
        {
            // Saving and clearing both write the same log.
            ChangeHistory.Event(e.Folder, byName ?? MyId, isf == null || isf.Length == 0 ? "markup cleared" : "markup saved", null);
            // A null and an empty array both mean clear.
            if (isf == null || isf.Length == 0)
            {
                // A failed delete is ignored and the clear is still announced.
                try { File.Delete(e.MarkupPath); } catch { }
                LocalFile?.Invoke(e.Id, MarkupFile, true);       // tombstone: every other machine must see the clear
            }
            else { AtomicWrite(e.MarkupPath, isf); LocalFile?.Invoke(e.Id, MarkupFile, false); }
        }

        // ---------- comments ----------

        /// Its own file: two people commenting at the same moment read the same
        /// viewpoint.xml (storing the comment inside it would be a read-modify-
        /// write race), while separate files merge cleanly forever. The name
        /// carries the author id SANITISED FOR A FILENAME: Windows accounts are
        /// freeform.
        public Comment AddComment(ViewpointEntry e, string text, string authorName, string authorId = null)
        {
            // The single timestamp value feeds both the id prefix and TimeUtc, so sorting by name
            // and by time agree.
            var now = DateTime.UtcNow;
            // YYYYMMDDHHMMSSfff = 17 chars (3-digit ms)
            var c = new Comment
            {
                Id = now.ToString("yyyyMMddHHmmssfff") + "-" +
                     BoardLibrary.SafeName(authorId ?? MyId) + "-" + Guid.NewGuid().ToString("N").Substring(0, 4),
                Author = authorName, AuthorId = authorId ?? MyId, TimeUtc = now, Text = text,
            };
            // FullName gives an absolute comments path even when Root is relative.
            var dir = Directory.CreateDirectory(Path.Combine(e.Folder, CommentsFolder)).FullName;
            var bytes = Serialise(CmSerializer, c);
            AtomicWrite(Path.Combine(dir, c.Id + ".xml"), bytes);
            // The new comment is loaded into the cache at once instead of waiting for the next
            // Scan.
            ScanComments(e);
            LocalCommented?.Invoke(e.Id, c.Id, new UTF8Encoding(false).GetString(bytes));
            return c;
        }

        // ---------- images (pasted/dropped) ----------

        /// Added files live in the viewpoint folder (portable with the project);
        /// the name is a content hash, so re-adding the same picture is a no-op.
        public static string ImagePath(ViewpointEntry e, string name) => Path.Combine(e.Folder, ImagesFolder, name);

        /// <summary>Content-hashed so renaming a file reads as delete+add —
        /// which is true: it could be a different picture entirely.</summary>
        public string AddImage(ViewpointEntry e, byte[] bytes, string byName)
        {
            string hash;
            using (var sha = System.Security.Cryptography.SHA1.Create())
                hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").Substring(0, 16).ToLowerInvariant();
            // Bytes starting FF D8 are named .jpg, and everything else is named .png. There is no
            // further format check.
            var name = hash + (bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? ".jpg" : ".png");
            Directory.CreateDirectory(Path.Combine(e.Folder, ImagesFolder));
            var path = ImagePath(e, name);
            // The FILE first, always: other machines download the file on the
            // ROW EVENT, so a row pointing at bytes that don't exist anywhere is
            // a permanent missing file.
            if (!File.Exists(path)) AtomicWrite(path, bytes);
            LocalFile?.Invoke(e.Id, "images/" + name, false);
            // Adding the same image twice never lists it twice.
            Update(e, c => { if (!c.Images.Contains(name)) c.Images.Add(name); }, byName);
            return name;
        }

        public void RemoveImage(ViewpointEntry e, string name, string byName)
            => Update(e, c => c.Images.Remove(name), byName);

        // ---------- number ----------

        /// <summary>Numbers run per table. "issues" stands in for rows created
        /// before the field existed.</summary>
        public int NextNumber(string tableId)
        {
            var tid = tableId ?? "issues";
            // A null table id on either side counts as "issues".
            var nums = _byId.Values.Where(e => (e.Data.TableId ?? "issues") == tid).ToList();
            // Unnumbered rows (0) still count, so the next number stays clear of them.
            return Math.Max(nums.Select(e => e.Data.Number).DefaultIfEmpty(0).Max(), nums.Count(e => e.Data.Number <= 0)) + 1;
        }

        public void Delete(ViewpointEntry e, string byName = null)
        {
            ChangeHistory.Event(e.Folder, byName ?? MyId, "deleted", null);
            // Tombstone, don't destroy: photos are evidence.
            var tomb = Directory.CreateDirectory(Path.Combine(Root, ".deleted"));
            tomb.Attributes |= FileAttributes.Hidden;
            // The move happens after the history event, so the event travels with the folder into
            // .deleted.
            Directory.Move(e.Folder, Path.Combine(tomb.FullName, e.Id + " " + DateTime.Now.ToString("yyyyMMdd-HHmmss")));
            _byId.Remove(e.Id);
            LocalDeleted?.Invoke(e.Id);
        }

        static byte[] Serialise(XmlSerializer s, object o)
        {
            using (var m = new MemoryStream())
            {
                // The writer must be disposed before ToArray, because disposing flushes the last
                // bytes into the stream. The encoding is UTF-8 without a BOM.
                using (var w = XmlWriter.Create(m, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) }))
                    s.Serialize(w, o);
                return m.ToArray();
            }
        }

        internal static void AtomicWrite(string path, byte[] bytes)
        {
            // Temp file, then Replace (or Move when the file is new): the old
            // file stays readable until the swap.
            //
            // The stamp is bumped past the old one afterwards: timestamps may be
            // coarse, and a stamp that didn't advance reads as "no change" at
            // the next scan.
            var preserved = DateTime.MinValue; try { if (File.Exists(path)) preserved = File.GetLastWriteTimeUtc(path); } catch { }
            // The temp file sits beside the target, so Replace and Move stay within one folder.
            // The random suffix keeps two writers from sharing a temp name.
            var tmp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 6) + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            try
            {
                // There are up to six attempts in all, 150 ms apart. Once i reaches 5, an
                // IOException or UnauthorizedAccessException is no longer caught and escapes to
                // the caller, after the finally block deletes the temp file.
                for (int i = 0; ; i++)
                {
                    // Readers and scanners may hold the file an instant longer:
                    // retry a few times before giving up.
                    try
                    {
                        // Replace swaps in the temp file over an existing path, and Move handles a
                        // new path. Either way a reader sees the whole old file or the whole new
                        // one, never part of each.
                        if (File.Exists(path)) File.Replace(tmp, path, null, true);
                        else File.Move(tmp, path);
                        break;
                    }
                    catch (IOException) when (i < 5) { System.Threading.Thread.Sleep(150); continue; }
                    catch (UnauthorizedAccessException) when (i < 5) { System.Threading.Thread.Sleep(150); continue; }
                    // Platforms without File.Replace: copy over instead.
                    catch (PlatformNotSupportedException) { File.Copy(tmp, path, true); break; }
                }
                // Runs only when the path existed before the write. If the new stamp is not later
                // than the old one, it is set 1 ms past it, so a scan comparing stamps still sees
                // a change. Example: old 12:00:00.000, new reads 12:00:00.000, so it is set to
                // 12:00:00.001.
                try { if (preserved != DateTime.MinValue && File.GetLastWriteTimeUtc(path) <= preserved) File.SetLastWriteTimeUtc(path, preserved.AddMilliseconds(1)); } catch { }
            }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }
    }
}
