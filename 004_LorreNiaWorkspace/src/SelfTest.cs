/*
 * Drives the workspace window through a scripted session with no Revit present. It writes a
 * synthetic room mesh and point cloud to binary files, and saves a marked panorama station, plus
 * up to three LGSx stations when that file exists, into a freshly emptied boards folder. It then
 * feeds the window simulated Revit messages and page commands, waiting a fixed time before each
 * screenshot. The static Xyz, Rgb and Idx lists are shared geometry buffers that Room and Column
 * clear and fill. Any recorded error makes the exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RevitBoard.Checks;
using RevitBoard.Workspace;

namespace LorreNia.Workspace
{
	/// <summary>
	/// Exercises the whole path without Revit present: a simulated room and point cloud, a marked
	/// panorama station, a column changed and deleted while the page is open, a loaded LGSx, and
	/// jumping to stations from the page.
	/// </summary>
	internal static class SelfTest
	{
		/// <summary>
		/// Three floats per vertex, one colour per vertex, and triangle indices that count vertices
		/// from the start of the whole buffer.
		/// </summary>
		static readonly List<float> Xyz=new List<float>();
		static readonly List<int> Rgb=new List<int>();
		static readonly List<int> Idx=new List<int>();

		/// <summary>
		/// Start turns a non-empty list into exit code 1 and lists every entry in the report.
		/// </summary>
		public static readonly List<string> Errors=new List<string>();
		static readonly List<string> Report=new List<string>();

		public static void Idle()
		{
		}

		/// <summary>
		/// As async void, only its own try block keeps a failure from escaping; the report, exit
		/// code and Close after the catch still run when a step throws.
		/// </summary>
		public static async void Start(WorkspaceWindow w,string dir)
		{
			Directory.CreateDirectory(dir);
			var dataDir=Path.Combine(dir,"data");
			var boards=Path.Combine(dir,"boards");
			// Removing the boards folder makes each run start without stations saved by earlier
			// runs.
			if(Directory.Exists(boards)) Directory.Delete(boards,true);
			Directory.CreateDirectory(dataDir);

			try
			{
				var meshPath=Path.Combine(dataDir,"mesh-1.bin");
				int vc,ic;
				var elements=Room(meshPath,out vc,out ic);
				var pointsPath=Path.Combine(dataDir,"points-1.bin");
				int pc=Points(pointsPath);

				// One station before Revit arrives, so it has something to be waiting for.
				var store=new PanoStore(boards);
				// The height is 1.5 divided by 0.3048, that is 1.5 metres in feet, above the room
				// centre.
				var marked=new PanoStation {Name="Marked photo",Source="test",Placed=true,X=0,Y=0,Z=1.5/0.3048};
				marked.Image=store.KeepImage(marked.Id,MarkedPhoto(),"jpg");
				var stations=new List<PanoStation>{marked};
				string err;int skipped;
				// Without that file only the marked station is saved, and the final jump to a
				// loaded station is skipped.
				if(File.Exists(Lgsx))
				{
					var part=store.ImportLgsx(Lgsx,new PanoFrame {Id="internal",Name="internal"},"test",null,out err,out skipped);
					Report.Add("LGSx: "+err);
					stations.AddRange(part.Take(3));
				}
				store.Save(stations);
				// The store has to be set before the messages below, since the page will look for
				// the saved stations.
				w.SetStoreForTest(boards,new double[]{0,0,0},dataDir);

				var messages=new[]
				{
					new WsMessage {Type="hello",Model="Self-test room",TempFolder=dataDir,BoardsFolder=boards,Origin=new double[]{0,0,0}},
					new WsMessage {Type="mesh",File=meshPath,VertexCount=vc,IndexCount=ic,Elements=elements,First=true,Last=true},
					new WsMessage {Type="points",File=pointsPath,PointCount=pc,Text="test points"}
				};
				foreach(var m in messages) w.FromRevit(m);
				// The delays are fixed waits for the page to load and draw; there is no signal
				// that it has finished.
				await Task.Delay(2500);

				await Shot(w,dir,"ws-free.png");

				// And the window's own image, rendered off itself.
				var target=new RenderTargetBitmap((int)w.ActualWidth,(int)w.ActualHeight,96,96,PixelFormats.Pbgra32);
				target.Render(w);
				var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(target));
				using(var file=File.Create(Path.Combine(dir,"ws-window.png")))encoder.Save(file);
				w.Run("{\"cmd\":\"go\",\"id\":"+WorkspaceWindow.Str(marked.Id)+"}");
				await Task.Delay(2500);
				await Shot(w,dir,"ws-station.png");

				// The same room with the free camera, then drawn as edges with the column selected.
				w.Run("{\"cmd\":\"free\"}");
				w.Run("{\"cmd\":\"frame\"}");
				w.Run("{\"cmd\":\"look\",\"look\":{\"style\":\"edges\",\"opacity\":1}}");
				// Id 7 is the column built in Room.
				w.FromRevit(new WsMessage {Type="selection",Ids=new long[]{7}});
				await Task.Delay(1500);
				await Shot(w,dir,"ws-edges-selected.png");
				w.Run("{\"cmd\":\"look\",\"look\":{\"style\":\"shaded\",\"opacity\":0.5}}");

				// Revit changes the column while this program is open.
				w.FromRevit(new WsMessage {Type="delete",Ids=new long[]{7}});
				var changedPath=Path.Combine(dataDir,"mesh-2.bin");
				// Column clears the shared buffers, so vc and ic now describe only the one-column
				// file.
				var changed=Column(changedPath,1.0,out vc,out ic);
				w.FromRevit(new WsMessage {Type="mesh",File=changedPath,VertexCount=vc,IndexCount=ic,Elements=changed});
				await Task.Delay(1500);
				await Shot(w,dir,"ws-changed.png");

				// Jumping to a loaded station through the same page.
				if(stations.Count>1)
				{
					w.Run("{\"cmd\":\"go\",\"id\":"+WorkspaceWindow.Str(stations[1].Id)+"}");
					await Task.Delay(4000);
					await Shot(w,dir,"ws-lgsx.png");
				}
			}
			catch(Exception ex){Errors.Add("self-test: "+ex);}

			Report.Add(Errors.Count==0?"no error on the page":"ERRORS:\n"+string.Join("\n",Errors));
			File.WriteAllLines(Path.Combine(dir,"workspace-selftest.txt"),Report);
			w.ExitCode=Errors.Count==0?0:1;w.Close();
		}

		static async Task Shot(WorkspaceWindow w,string dir,string name)
		{
			await w.Capture(Path.Combine(dir,name));Report.Add("picture "+name);
		}

		#region Geometry

		static void Quad(double[] a,double[] b,double[] c,double[] d,int rgb)
		{
			// v is the first new vertex; the triangles (v,v+1,v+2) and (v,v+2,v+3) split the quad
			// along its a–c diagonal, so the corners must be given in order around it.
			int v=Xyz.Count/3;
			foreach(var p in new[]{a,b,c,d}){Xyz.Add((float)p[0]);Xyz.Add((float)p[1]);Xyz.Add((float)p[2]);Rgb.Add(rgb);}
			Idx.AddRange(new[]{v,v+1,v+2,v,v+2,v+3});
		}

		/// <summary>
		/// Each of the six faces gets its own four vertices, giving 24 vertices and 36 indices per
		/// box.
		/// </summary>
		static void Box(double x0,double y0,double z0,double x1,double y1,double z1,int rgb)
		{
			Quad(new[]{x0,y0,z0},new[]{x1,y0,z0},new[]{x1,y1,z0},new[]{x0,y1,z0},rgb);
			Quad(new[]{x0,y0,z1},new[]{x1,y0,z1},new[]{x1,y1,z1},new[]{x0,y1,z1},rgb);
			Quad(new[]{x0,y0,z0},new[]{x1,y0,z0},new[]{x1,y0,z1},new[]{x0,y0,z1},rgb);
			Quad(new[]{x0,y1,z0},new[]{x1,y1,z0},new[]{x1,y1,z1},new[]{x0,y1,z1},rgb);
			Quad(new[]{x0,y0,z0},new[]{x0,y1,z0},new[]{x0,y1,z1},new[]{x0,y0,z1},rgb);
			Quad(new[]{x1,y0,z0},new[]{x1,y1,z0},new[]{x1,y1,z1},new[]{x1,y0,z1},rgb);
		}

		static WsElement Element(long id,string cat,Action draw)
		{
			// Records the vertex and index ranges that draw appended. In Room the floor gets V0=0,
			// VN=24, I0=0, IN=36, and the ceiling then starts at V0=24, I0=36.
			int v0=Xyz.Count/3,i0=Idx.Count;draw();
			return new WsElement {Id=id,Category=cat,Color=0,V0=v0,VN=Xyz.Count/3-v0,I0=i0,IN=Idx.Count-i0};
		}

		static List<WsElement> Room(string path,out int vc,out int ic)
		{
			Xyz.Clear();Rgb.Clear();Idx.Clear();
			var list=new List<WsElement>();
			list.Add(Element(1,"Floors",()=>Box(-4,-3,-0.2,4,3,0,10395294)));
			list.Add(Element(2,"Ceilings",()=>Box(-4,-3,3.0,4,3,3.05,14737632)));
			list.Add(Element(3,"Walls",()=>Box(-4.2,-3,0,-4,3,3,14142664)));
			list.Add(Element(4,"Walls",()=>Box(4,-3,0,4.2,3,3,14142664)));
			list.Add(Element(5,"Walls",()=>Box(-4,3,0,4,3.2,3,14142664)));
			list.Add(Element(6,"Walls",()=>Box(-4,-3.2,0,4,-3,3,14142664)));
			// This id, 7, is the one that is later selected, deleted and re-sent.
			list.Add(Element(7,"Columns",()=>Box(2.0,1.0,0,2.4,1.4,3,9268835)));
			list.Add(Element(8,"Pipes",()=>Pipe(-4,4,-2,2.6,0.08,4431943)));
			WsFiles.WriteMesh(path,Xyz,Rgb,Idx);
			vc=Xyz.Count/3;ic=Idx.Count;return list;
		}

		static List<WsElement> Column(string path,double shift,out int vc,out int ic)
		{
			Xyz.Clear();Rgb.Clear();Idx.Clear();
			var list=new List<WsElement>();
			list.Add(Element(7,"Columns",()=>Box(2.0+shift,1.0,0,2.4+shift,1.4,3,9268835)));
			WsFiles.WriteMesh(path,Xyz,Rgb,Idx);
			vc=Xyz.Count/3;ic=Idx.Count;return list;
		}

		// Pipes are round. A round pipe flattened to a box on screen is exactly the kind of mistake
		// the 3D model has to rule out.
		static void Pipe(double x0,double x1,double y,double z,double r,int rgb)
		{
			// Two rings of 24 vertices: one at x0 (v0 to v0+23) and one at x1 (v0+24 to v0+47).
			// Segment i joins a and b on the first ring to b+n and a+n on the second; (i+1)%n
			// wraps the last segment back to vertex 0. The ends are not capped.
			const int n=24;int v0=Xyz.Count/3;
			foreach(var x in new[]{x0,x1})
				for(int i=0;i<n;i++)
				{
					double a=2*Math.PI*i/n;
					Xyz.Add((float)x);Xyz.Add((float)(y+r*Math.Cos(a)));Xyz.Add((float)(z+r*Math.Sin(a)));Rgb.Add(rgb);
				}
			for(int i=0;i<n;i++)
			{
				int a=v0+i,b=v0+(i+1)%n;
				Idx.AddRange(new[]{a,b,b+n,a,b+n,a+n});
			}
		}

		/// <summary>Points along the walls of the room, the way a scan sits on them: a cloud to be measured from.</summary>
		static int Points(string path)
		{
			// A fixed seed produces the same cloud on every run.
			var rnd=new Random(3);
			var xyz=new List<float>();var rgb=new List<int>();
			for(int i=0;i<60000;i++)
			{
				double t=rnd.NextDouble(),z=rnd.NextDouble()*3.0,x,y;
				// i%4 deals points to the four walls in turn, 15000 each, 0.02 inside their inner
				// faces at ±4 and ±3.
				switch(i%4)
				{
					case 0:x=-3.98;y=-3+6*t;break;case 1:x=3.98;y=-3+6*t;break;
					case 2:x=-4+8*t;y=2.98;break;default:x=-4+8*t;y=-2.98;break;
				}
				// z is below 3, so the value added to the base colour runs from 0 to 119.
				xyz.Add((float)x);xyz.Add((float)y);xyz.Add((float)z);rgb.Add(0x3060C0+(int)(z*40));
			}
			WsFiles.WritePoints(path,xyz,rgb);
			return rgb.Count;
		}

		/// <summary>A panorama with the four quarter meridians and the horizon marked in colour.</summary>
		static byte[] MarkedPhoto()
		{
			// A 2:1 equirectangular image: 360 degrees across and 180 degrees down.
			const int w=2048,h=1024;var px=new int[w*h];
			const double near=6;
			for(int j=0;j<h;j++)
				for(int i=0;i<w;i++)
				{
					// Pixel centres map from longitude 180 at the left to -180 at the right, and
					// from latitude 90 at the top; i=1024 gives about -0.09.
					double lon=180-(i+.5)/w*360;
					double latd=90-(j+.5)/h*180;

					// Angular distance wrapped to 0–180: lon -179 against 180 gives
					// ((-359)+540)%360-180 = 1 degree.
					double D(double v)=>Math.Abs(((lon-v)%360+540)%360-180);
					int c=latd>0?0x7A9CC6:0x6B6B6B;
					if(D(0)<near)c=0xE53935;
					else if(D(90)<near)c=0x43A047;
					else if(D(180)<near)c=0x1E5ADC;
					else if(D(-90)<near)c=0xFFC107;
					// The horizon line is drawn last, so it covers the meridian bands where they
					// cross.
					if(Math.Abs(latd)<0.5)c=0xFFFFFF;
					// Forces full alpha; as Bgra32 on little-endian memory, a 0xRRGGBB value keeps
					// red, green and blue in place.
					px[j*w+i]=unchecked((int)0xFF000000)|c;
				}
			var src=BitmapSource.Create(w,h,96,96,PixelFormats.Bgra32,null,px,w*4);
			var enc=new JpegBitmapEncoder{QualityLevel=92};enc.Frames.Add(BitmapFrame.Create(src));
			using(var m=new MemoryStream()){enc.Save(m);return m.ToArray();}
		}

		const string Lgsx=@"E:\Point Cloud Local\Heizzentrale 4\LGSx\Heizzentrale 4 - LGSx.lgsx";

		#endregion
	}
}
