using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using RevitBoard.Checks;

namespace LorreNia.Workspace
{
	/// <summary>
	/// The 360 stations of one model, kept with its boards: &lt;boards&gt;/Pano360/stations.xml lists them,
	/// their pictures lie beside it (the folder the Revit side reads as the LorreNia store).
	/// </summary>
	public sealed class PanoStore
	{
		const double FeetPerMetre=1/0.3048;
		static readonly XmlSerializer Xml=new XmlSerializer(typeof(List<PanoStation>));

		public string Folder {get;}
		string ListFile=>Path.Combine(Folder,"stations.xml");

		public PanoStore(string boardsFolder) {Folder=Path.Combine(boardsFolder,"Pano360");}

		/// <summary>Every station kept; none when there is no list yet.</summary>
		public List<PanoStation> Load()
		{
			if(!File.Exists(ListFile)) return new List<PanoStation>();
			using(var f=File.OpenRead(ListFile)) return (List<PanoStation>)Xml.Deserialize(f);
		}

		public void Save(List<PanoStation> stations)
		{
			Directory.CreateDirectory(Folder);
			var tmp=ListFile+".tmp";
			using(var f=File.Create(tmp)) Xml.Serialize(f,stations);
			File.Move(tmp,ListFile,true);
		}

		/// <summary>Keeps a station's picture beside the list and gives its file name.</summary>
		public string KeepImage(string stationId,byte[] picture,string extension)
		{
			Directory.CreateDirectory(Folder);
			var name=stationId+"."+extension.TrimStart('.');
			File.WriteAllBytes(Path.Combine(Folder,name),picture);
			return name;
		}

		public string ImagePath(PanoStation s)=>s.Image==null?null:Path.Combine(Folder,s.Image);

		/// <summary>
		/// The setups of a Leica .lgsx/.lgs that have a 360 photo, as placed stations: scanner positions are
		/// in metres, put into the model (feet) by the frame. Setups without photos are counted as skipped;
		/// note tells what the file held. The stations are not saved: the caller adds them to its list.
		/// </summary>
		public List<PanoStation> ImportLgsx(string path,PanoFrame frame,string author,Action<string> log,out string note,out int skipped)
		{
			var made=new List<PanoStation>();
			skipped=0;
			foreach(var setup in LgsxFile.Read(path,out note))
			{
				if(setup.Faces==null) {skipped++;log?.Invoke(setup.Name+": no 360 photo");continue;}
				double x=setup.X*FeetPerMetre,y=setup.Y*FeetPerMetre,z=setup.Z*FeetPerMetre;
				var r=frame.Rotation??Rot.Identity;
				var station=new PanoStation
				{
					Name=setup.Name,Source=path,Placed=true,Author=author,
					X=frame.Ox+r[0]*x+r[1]*y+r[2]*z,Y=frame.Oy+r[3]*x+r[4]*y+r[5]*z,Z=frame.Oz+r[6]*x+r[7]*y+r[8]*z,
					Rotation=Rot.Multiply(r,setup.Rotation)
				};
				station.Image=KeepImage(station.Id,LgsxFile.Panorama360(path,setup),"jpg");
				made.Add(station);
			}
			return made;
		}
	}
}
