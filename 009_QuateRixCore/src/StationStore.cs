using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using RevitBoard.Checks;

namespace QuateRix.Core
{
    /// <summary>
    /// A folder of 360 stations: stations.xml lists them, their pictures lie beside it.
    /// Import reads the spherical photos of an .e57, or the setups of a Leica .lgsx/.lgs,
    /// places them by a frame and keeps them.
    /// </summary>
    public class StationStore
    {
        const double FeetPerMetre = 1 / 0.3048;
        static readonly XmlSerializer xml = new XmlSerializer(typeof(List<PanoStation>));

        public StationStore(string folder, string name) { Folder = folder; Name = name; }

        public string Folder { get; }
        public string Name { get; }
        string ListFile => Path.Combine(Folder, "stations.xml");

        /// <summary>Every station kept; none when the folder has no list yet.</summary>
        public List<PanoStation> Load()
        {
            if (!File.Exists(ListFile)) return new List<PanoStation>();
            List<PanoStation> stations;
            using (var f = File.OpenRead(ListFile)) stations = (List<PanoStation>)xml.Deserialize(f);
            foreach (var s in stations)
            {
                s.Store = Name;
                s.ImagePath = s.Image == null ? null : Path.Combine(Folder, s.Image);
            }
            return stations;
        }

        public void Save(List<PanoStation> stations)
        {
            Directory.CreateDirectory(Folder);
            using (var f = File.Create(ListFile)) xml.Serialize(f, stations);
        }

        /// <summary>
        /// Brings in the 360 photos of the file as placed stations: scanner positions are in
        /// metres, placed in the model by the frame. A station imported before from the same
        /// file under the same name is replaced. Photos without a pose or a picture are skipped.
        /// </summary>
        public List<PanoStation> Import(string path, PanoFrame frame, string user, Action<string> log, out string reader, out int skipped)
        {
            var made = new List<PanoStation>();
            skipped = 0;
            string note;
            if (path.EndsWith(".e57", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var image in E57Images.List(path, out note))
                {
                    if (image.Kind != "spherical" || image.Length <= 0 || !image.HasPose)
                    {
                        skipped++;
                        log?.Invoke(image.Name + ": " + (image.Kind != "spherical" ? image.Kind + " photo, not a 360" : !image.HasPose ? "no pose" : "no picture"));
                        continue;
                    }
                    made.Add(Keep(path, frame, user, image.Name, image.X, image.Y, image.Z, image.Rotation, E57Images.ReadImage(path, image), image.Format ?? "jpg"));
                }
                reader = "E57: " + note;
            }
            else
            {
                foreach (var setup in LgsxFile.Read(path, out note))
                {
                    if (setup.Faces == null)
                    {
                        skipped++;
                        log?.Invoke(setup.Name + ": no 360 photo");
                        continue;
                    }
                    made.Add(Keep(path, frame, user, setup.Name, setup.X, setup.Y, setup.Z, setup.Rotation, LgsxFile.Panorama360(path, setup), "jpg"));
                }
                reader = "Leica: " + note;
            }
            var all = Load().Where(s => !made.Any(m => m.Source == s.Source && m.Name == s.Name)).ToList();
            all.AddRange(made);
            Save(all);
            return made;
        }

        PanoStation Keep(string path, PanoFrame frame, string user, string name, double x, double y, double z, double[] rotation, byte[] picture, string format)
        {
            double[] r = frame.Rotation;
            x *= FeetPerMetre; y *= FeetPerMetre; z *= FeetPerMetre;
            var at = new[] { frame.Ox + r[0] * x + r[1] * y + r[2] * z, frame.Oy + r[3] * x + r[4] * y + r[5] * z, frame.Oz + r[6] * x + r[7] * y + r[8] * z };
            var station = new PanoStation
            {
                Name = name, Source = path, X = at[0], Y = at[1], Z = at[2], Placed = true, Author = user, Store = Name,
                Rotation = Rot.Multiply(frame.Rotation, rotation)
            };
            station.Image = KeepImage(station.Id, picture, format);
            station.ImagePath = ImagePath(station);
            return station;
        }

        /// <summary>Keeps a station's picture beside the list and gives its file name.</summary>
        public string KeepImage(string stationId, byte[] picture, string extension)
        {
            Directory.CreateDirectory(Folder);
            var name = stationId + "." + extension.TrimStart('.');
            File.WriteAllBytes(Path.Combine(Folder, name), picture);
            return name;
        }

        public string ImagePath(PanoStation s) => s.Image == null ? null : Path.Combine(Folder, s.Image);
    }
}
