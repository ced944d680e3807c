using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using RevitBoard.Storage;

namespace RevitBoard.Viewpoints {
    /// <summary>병합 뷰포인트 창 설정 — 위치·크기·최상단·최대화.</summary>
    public sealed class ViewpointPrefs {
        public double Left { get; set; } = double.NaN;
        public double Top { get; set; } = double.NaN;
        public double Width { get; set; } = 1100;
        public double Height { get; set; } = 720;
        public bool Topmost { get; set; }
        public bool Maximized { get; set; }

        /// <summary>댓글을 어디까지 봤는지 — 뷰포인트마다 남이 단 댓글 수를 기억한다</summary>
        public List<Seen> SeenList { get; set; } = new List<Seen>();
        /// <summary>모델마다 붙어 있는 서버</summary>
        public List<ModelSync> Servers { get; set; } = new List<ModelSync>();
        public string LastServer { get; set; }

        /// <summary>정합성 도구 하나하나를 켜고 끄는 자리</summary>
        public Checks.GapCheckOptions Gap { get; set; }

        static readonly XmlSerializer Ser = new XmlSerializer(typeof(ViewpointPrefs));

        public sealed class Seen {
            [XmlAttribute] public string Id { get; set; }
            [XmlAttribute] public int Comments { get; set; }
        }

        public sealed class ModelSync {
            [XmlAttribute] public string Key { get; set; }
            [XmlAttribute] public string Server { get; set; }
            [XmlAttribute] public string Code { get; set; }
        }

        public ModelSync ServerOf(string modelKey) =>
            modelKey == null ? null : Servers.FirstOrDefault(d => d.Key == modelKey);

        /// <summary>읽지 않은 댓글 수 — 남이 단 것만 센다(자기가 단 건 이미 보고 있다).
        /// 본 적 없는 뷰포인트는 남이 만든 것이면 하나를 더 센다</summary>
        public int Unread(ViewpointEntry e) {
            int total = e.Comments.Count(d => !IsMine(d.AuthorId));
            var s = SeenList.FirstOrDefault(d => d.Id == e.Id);
            if (s == null) return (IsMine(e.Data.AuthorId) ? 0 : 1) + total;
            return Math.Max(0, total - s.Comments);
        }

        public bool MarkSeen(ViewpointEntry e) {
            int n = e.Comments.Count(d => !IsMine(d.AuthorId));
            var s = SeenList.FirstOrDefault(d => d.Id == e.Id);
            if (s == null) {
                SeenList.Add(new Seen { Id = e.Id, Comments = n });
                return true;
            }
            if (s.Comments == n) return false;
            s.Comments = n;
            return true;
        }

        public static bool IsMine(string authorId) =>
            string.Equals(authorId, ViewpointStore.MyId, StringComparison.OrdinalIgnoreCase);

        public static string PrefsPath => Path.Combine(BoardSettings.Folder, "viewpoints.xml");

        public static ViewpointPrefs Load() {
            try {
                if (File.Exists(PrefsPath))
                    using (var f = File.OpenRead(PrefsPath)) return (ViewpointPrefs)Ser.Deserialize(f);
            } catch { }
            return new ViewpointPrefs();
        }

        public void Save() {
            try {
                Directory.CreateDirectory(BoardSettings.Folder);
                using (var f = File.Create(PrefsPath)) Ser.Serialize(f, this);
            } catch { }
        }
    }
}
