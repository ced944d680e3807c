using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using RevitBoard.Checks;
using RevitBoard.Workspace;

namespace LorreNia.Workspace
{
	/// <summary>
	/// The 360 Workspace: the model Revit sends (meshes per element, in metres from the model's origin),
	/// the point cloud on request, and the 360 stations of the model's Pano360 store, in one 3D view.
	/// It talks to the Revit add-in over the named pipe it was started with (<see cref="WsChannel"/>):
	/// in: hello, frames, mesh, points, delete, selection, camera, status, focus, pano;
	/// out: ready, select, set-camera, need-points, need-pano, frames.
	/// </summary>
	public sealed class WorkspaceWindow : Window
	{
		const double MetresPerFoot=0.3048;

		public int ExitCode {get;set;}

		readonly string test;
		WsChannel channel;
		string boards,temp;
		double[] origin={0,0,0};
		PanoStore store;
		List<PanoStation> stations=new List<PanoStation>();
		List<WsFrame> frames=new List<WsFrame>();

		readonly Viewport3D view=new Viewport3D();
		readonly PerspectiveCamera camera=new PerspectiveCamera {FieldOfView=70,NearPlaneDistance=0.05,FarPlaneDistance=5000};
		readonly Model3DGroup modelGroup=new Model3DGroup(),pointGroup=new Model3DGroup(),sphereGroup=new Model3DGroup();
		readonly Dictionary<long,GeometryModel3D> elements=new Dictionary<long,GeometryModel3D>();
		readonly Dictionary<long,Color> colours=new Dictionary<long,Color>();
		readonly HashSet<long> selected=new HashSet<long>();
		readonly TextBlock status=new TextBlock {Margin=new Thickness(8,3,8,3),TextWrapping=TextWrapping.Wrap};
		readonly ComboBox stationBox=new ComboBox {Width=220,Margin=new Thickness(2,0,2,0),DisplayMemberPath="Name"};
		readonly CheckBox follow=new CheckBox {Content="Follow Revit",IsChecked=true,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(8,0,8,0)};
		string style="shaded";
		double opacity=1;
		PanoStation atStation;
		Point lastMouse;
		bool dragging,moved;

		public WorkspaceWindow(string pipe,int revit,string test)
		{
			this.test=test;
			Title="LorreNia Workspace";
			Width=1200;Height=800;
			view.Camera=camera;
			var lights=new Model3DGroup();
			lights.Children.Add(new AmbientLight(Color.FromRgb(110,110,110)));
			lights.Children.Add(new DirectionalLight(Colors.White,new Vector3D(-0.4,-0.6,-1)));
			foreach(var g in new Model3D[]{lights,modelGroup,pointGroup,sphereGroup}) view.Children.Add(new ModelVisual3D {Content=g});
			camera.Position=new Point3D(-10,-10,8);camera.LookDirection=new Vector3D(10,10,-7);camera.UpDirection=new Vector3D(0,0,1);

			var bar=new ToolBar();
			bar.Items.Add(Button("Fit",()=>Run("{\"cmd\":\"frame\"}")));
			bar.Items.Add(Button("Free",()=>Run("{\"cmd\":\"free\"}")));
			bar.Items.Add(follow);
			bar.Items.Add(Button("Camera to Revit",SendCamera));
			bar.Items.Add(Button("Points",()=>Send(new WsMessage {Type="need-points",Spacing=20,Count=3000000})));
			// Flips between shaded and edges and always sets opacity back to 1.
			bar.Items.Add(Button("Shaded / edges",()=>Run("{\"cmd\":\"look\",\"look\":{\"style\":\""+(style=="edges"?"shaded":"edges")+"\",\"opacity\":1}}")));
			bar.Items.Add(new Separator());
			bar.Items.Add(stationBox);
			bar.Items.Add(Button("Go",()=>{if(stationBox.SelectedItem is PanoStation s) Run("{\"cmd\":\"go\",\"id\":"+Str(s.Id)+"}");}));
			bar.Items.Add(Button("Import LGSx...",ImportLgsx));
			var root=new DockPanel();
			DockPanel.SetDock(bar,Dock.Top);root.Children.Add(bar);
			DockPanel.SetDock(status,Dock.Bottom);root.Children.Add(status);
			// The mouse is taken on the backed border: a Viewport3D alone is hit only where a model is drawn.
			var pane=new Border {Background=new SolidColorBrush(Color.FromRgb(0x2B,0x2B,0x2B)),Child=view};root.Children.Add(pane);
			Content=root;

			pane.MouseLeftButtonDown+=(s,e)=>{dragging=true;moved=false;lastMouse=e.GetPosition(view);view.CaptureMouse();};
			pane.MouseLeftButtonUp+=(s,e)=>{view.ReleaseMouseCapture();dragging=false;if(!moved) Pick(e.GetPosition(view));};
			pane.MouseMove+=MouseDrag;
			// Off a station, each notch moves 15% of LookDirection, whose length Frame sets to the
			// model size. At a station it zooms instead: a 120 delta takes 3° off the field of
			// view, kept within 20–110°.
			pane.MouseWheel+=(s,e)=>{if(atStation==null) camera.Position+=camera.LookDirection*(e.Delta>0?0.15:-0.15);else camera.FieldOfView=Math.Max(20,Math.Min(110,camera.FieldOfView-e.Delta/40.0));};

			if(pipe!=null) Loaded+=(s,e)=>Connect(pipe);
			if(revit>0) WatchRevit(revit);
			if(test!=null) Loaded+=(s,e)=>SelfTest.Start(this,test);
			Closed+=(s,e)=>channel?.Dispose();
		}

		static Button Button(string text,Action click)
		{
			var b=new Button {Content=text,Margin=new Thickness(2,0,2,0)};
			b.Click+=(s,e)=>click();
			return b;
		}

		/// <summary>A JSON string literal of the text, for commands built by hand.</summary>
		public static string Str(string s)=>JsonSerializer.Serialize(s??"");

		// ---------- the link to Revit ----------

		async void Connect(string pipe)
		{
			var client=new NamedPipeClientStream(".",pipe,PipeDirection.InOut,PipeOptions.Asynchronous);
			// On a failed or timed-out connection the window stays open, without a channel.
			try {await client.ConnectAsync(10000);}
			catch(Exception ex) {Say("Revit is not reachable ("+ex.Message+"): only what is on this computer is shown.");return;}
			channel=new WsChannel(client);
			// Both callbacks go through the Dispatcher so that they touch WPF objects only on the
			// window's thread.
			channel.Listen(m=>Dispatcher.BeginInvoke(new Action(()=>FromRevit(m))),()=>Dispatcher.BeginInvoke(new Action(()=>Say("Revit closed the link."))));
			Send(new WsMessage {Type="ready"});
		}

		void WatchRevit(int id)
		{
			try
			{
				var p=Process.GetProcessById(id);
				p.EnableRaisingEvents=true;
				p.Exited+=(s,e)=>Dispatcher.BeginInvoke(new Action(Close));
			}
			catch(Exception) {}
		}

		void Send(WsMessage m)
		{
			if(channel==null||!channel.Connected) {Say("Not linked to Revit.");return;}
			try {channel.Send(m);} catch(Exception ex) {Say("Not sent to Revit: "+ex.Message);}
		}

		void Say(string text) {status.Text=text??"";}

		void Fault(string what,Exception ex)
		{
			Say(what+": "+ex.Message);
			if(test!=null) SelfTest.Errors.Add(what+": "+ex);
		}

		/// <summary>One message from Revit.</summary>
		public void FromRevit(WsMessage m)
		{
			try
			{
				switch(m.Type)
				{
					case "hello":
						Title="LorreNia Workspace - "+m.Model;
						// The origin is taken only when it has exactly three values.
						if(m.Origin!=null&&m.Origin.Length==3) origin=m.Origin;
						temp=m.TempFolder;
						if(m.BoardsFolder!=null) {boards=m.BoardsFolder;store=new PanoStore(boards);LoadStations();}
						Say("Linked to \""+m.Model+"\" in Revit.");
						break;
					case "frames": frames=m.Frames??new List<WsFrame>();break;
					case "mesh": LoadMesh(m);break;
					case "points": LoadPoints(m.File,m.PointCount);Say((m.PointCount).ToString("N0")+" points: "+m.Text);break;
					// Each id leaves all four collections; unknown ids are ignored.
					case "delete": foreach(var id in m.Ids??new long[0]) {if(elements.TryGetValue(id,out var g)) modelGroup.Children.Remove(g);elements.Remove(id);colours.Remove(id);selected.Remove(id);}break;
					case "selection": selected.Clear();foreach(var id in m.Ids??new long[0]) selected.Add(id);Restyle();break;
					case "camera":
						// Revit's camera is ignored while standing in a station or when Follow is
						// off.
						if(follow.IsChecked==true&&atStation==null&&m.Eye!=null&&m.Forward!=null&&m.Up!=null)
						{camera.Position=new Point3D(m.Eye[0],m.Eye[1],m.Eye[2]);camera.LookDirection=new Vector3D(m.Forward[0],m.Forward[1],m.Forward[2]);camera.UpDirection=new Vector3D(m.Up[0],m.Up[1],m.Up[2]);}
						break;
					case "status": Say(m.Text);break;
					case "focus": if(WindowState==WindowState.Minimized) WindowState=WindowState.Normal;Activate();break;
					case "pano":
						var s=stations.FirstOrDefault(x=>x.Id==m.Id);
						// The picture is copied into the store and the stations are saved; the
						// sphere is redrawn only if the view is still at that station.
						if(s!=null&&m.File!=null&&File.Exists(m.File)) {s.Image=store.KeepImage(s.Id,File.ReadAllBytes(m.File),"jpg");store.Save(stations);if(atStation==s) ShowSphere(s);}
						Say(m.Text);
						break;
				}
			}
			catch(Exception ex) {Fault(m.Type,ex);}
		}

		// ---------- what Revit sends ----------

		void LoadMesh(WsMessage m)
		{
			// A mesh may come in several messages; only the first clears what is shown, and the
			// rest add to it.
			if(m.First) {modelGroup.Children.Clear();elements.Clear();colours.Clear();}
			// File layout: VertexCount×3 floats, then VertexCount×3 colour bytes, the padding,
			// then IndexCount uint32 indices.
			using var r=new BinaryReader(File.OpenRead(m.File));
			var xyz=new float[m.VertexCount*3];
			for(int i=0;i<xyz.Length;i++) xyz[i]=r.ReadSingle();
			var rgb=r.ReadBytes(m.VertexCount*3);
			// Colour bytes are 3 per vertex, so the index block is padded to a 4-byte boundary: 5
			// vertices give 15 bytes and one pad byte, 4 vertices give 12 bytes and none.
			for(int pad=(3*m.VertexCount)%4;pad!=0&&pad<4;pad++) r.ReadByte();
			var idx=new int[m.IndexCount];
			for(int i=0;i<idx.Length;i++) idx[i]=(int)r.ReadUInt32();
			foreach(var e in m.Elements??new List<WsElement>())
			{
				var mesh=new MeshGeometry3D();
				for(int v=e.V0;v<e.V0+e.VN;v++) mesh.Positions.Add(new Point3D(xyz[v*3],xyz[v*3+1],xyz[v*3+2]));
				// Indices in the file point into the whole vertex array; subtracting V0 makes them
				// local to this element, so V0=100 and index 102 become 2.
				for(int i=e.I0;i<e.I0+e.IN;i++) mesh.TriangleIndices.Add(idx[i]-e.V0);
				mesh.Freeze();
				// The element's own colour, else its first vertex's.
				var c=e.Color!=0||e.VN==0?Color.FromRgb((byte)(e.Color>>16),(byte)(e.Color>>8),(byte)e.Color):Color.FromRgb(rgb[e.V0*3],rgb[e.V0*3+1],rgb[e.V0*3+2]);
				// An element sent again replaces its old model rather than adding a second one.
				if(elements.TryGetValue(e.Id,out var old)) modelGroup.Children.Remove(old);
				var g=new GeometryModel3D {Geometry=mesh};
				elements[e.Id]=g;colours[e.Id]=c;
				modelGroup.Children.Add(g);
			}
			Restyle();
			if(m.Last) Say(elements.Count+" elements from Revit.");
		}

		/// <summary>The points as small squares, grouped by colour (4 levels a channel) so each group is one model.</summary>
		void LoadPoints(string file,int count)
		{
			pointGroup.Children.Clear();
			using var r=new BinaryReader(File.OpenRead(file));
			var xyz=new float[count*3];
			for(int i=0;i<xyz.Length;i++) xyz[i]=r.ReadSingle();
			var rgb=r.ReadBytes(count*3);
			var groups=new Dictionary<int,MeshGeometry3D>();
			const double h=0.012;
			for(int i=0;i<count;i++)
			{
				// Top two bits of each channel give at most 64 groups: (200,100,30) gives 3, 1 and
				// 0, so key 3<<4|1<<2|0 = 52.
				int key=(rgb[i*3]>>6)<<4|(rgb[i*3+1]>>6)<<2|rgb[i*3+2]>>6;
				if(!groups.TryGetValue(key,out var mesh)) groups[key]=mesh=new MeshGeometry3D();
				int n=mesh.Positions.Count;
				double x=xyz[i*3],y=xyz[i*3+1],z=xyz[i*3+2];
				// A vertical square facing Y, 2h = 24 mm across; each point adds 4 positions.
				mesh.Positions.Add(new Point3D(x-h,y,z-h));mesh.Positions.Add(new Point3D(x+h,y,z-h));mesh.Positions.Add(new Point3D(x+h,y,z+h));mesh.Positions.Add(new Point3D(x-h,y,z+h));
				// Both windings of the two triangles, so the square shows from either side.
				foreach(var k in new[]{0,1,2,0,2,3,0,2,1,0,3,2}) mesh.TriangleIndices.Add(n+k);
			}
			foreach(var g in groups)
			{
				// Back to full range: level 3 gives 255, level 1 gives 85, level 0 gives 0.
				var c=Color.FromRgb((byte)((g.Key>>4&3)*85),(byte)((g.Key>>2&3)*85),(byte)((g.Key&3)*85));
				g.Value.Freeze();
				pointGroup.Children.Add(new GeometryModel3D {Geometry=g.Value,Material=new EmissiveMaterial(new SolidColorBrush(c))});
			}
		}

		/// <summary>Shaded, or see-through edges; the selection in orange.</summary>
		void Restyle()
		{
			foreach(var e in elements)
			{
				var c=selected.Contains(e.Key)?Color.FromRgb(0xFF,0x8C,0x00):colours[e.Key];
				var brush=new SolidColorBrush(c) {Opacity=style=="edges"?0.18*opacity:opacity};
				var material=new MaterialGroup();
				material.Children.Add(new DiffuseMaterial(brush));
				if(style=="edges"||selected.Contains(e.Key)) material.Children.Add(new EmissiveMaterial(new SolidColorBrush(c) {Opacity=style=="edges"?0.35:0.25}));
				e.Value.Material=material;e.Value.BackMaterial=material;
			}
		}

		// ---------- the page's commands ----------

		/// <summary>
		/// A command as the page gives it: go (to a station by id), free (leave the station), frame (fit the
		/// model), look (style shaded or edges, opacity).
		/// </summary>
		public void Run(string json)
		{
			try
			{
				using var doc=JsonDocument.Parse(json);
				var cmd=doc.RootElement.GetProperty("cmd").GetString();
				switch(cmd)
				{
					case "go":
						var id=doc.RootElement.GetProperty("id").GetString();
						var s=stations.FirstOrDefault(x=>x.Id==id);
						if(s==null) {Say("No station "+id+".");break;}
						GoTo(s);
						break;
					case "free": atStation=null;sphereGroup.Children.Clear();camera.FieldOfView=70;break;
					case "frame": Frame();break;
					case "look":
						var look=doc.RootElement.GetProperty("look");
						if(look.TryGetProperty("style",out var st)) style=st.GetString();
						if(look.TryGetProperty("opacity",out var op)) opacity=op.GetDouble();
						Restyle();
						break;
					default: Say("Unknown command "+cmd+".");break;
				}
			}
			catch(Exception ex) {Fault("command "+json,ex);}
		}

		void Frame()
		{
			var b=modelGroup.Bounds;
			if(b.IsEmpty) b=pointGroup.Bounds;
			if(b.IsEmpty) return;
			var centre=new Point3D(b.X+b.SizeX/2,b.Y+b.SizeY/2,b.Z+b.SizeZ/2);
			double size=Math.Max(b.SizeX,Math.Max(b.SizeY,b.SizeZ));
			var look=new Vector3D(1,1,-0.7);look.Normalize();
			// 1.4 model sizes back along the diagonal, looking at the centre.
			camera.Position=centre-look*size*1.4;camera.LookDirection=look*size;camera.UpDirection=new Vector3D(0,0,1);
		}

		/// <summary>Stands in the station looking along its X axis, inside its 360 picture.</summary>
		void GoTo(PanoStation s)
		{
			atStation=s;
			var f=s.Frame();
			// Stations are in feet and the origin in metres: X=100 ft is 30.48 m, less an origin
			// of 10 gives 20.48.
			var at=new Point3D(s.X*MetresPerFoot-origin[0],s.Y*MetresPerFoot-origin[1],s.Z*MetresPerFoot-origin[2]);
			// The frame is 3×3 by rows; its first column is the station's X axis and its third
			// column is up.
			camera.Position=at;camera.LookDirection=new Vector3D(f[0],f[3],f[6]);camera.UpDirection=new Vector3D(0,0,1);
			ShowSphere(s);
			if(s.Image==null||!File.Exists(store.ImagePath(s)))
			{
				// No picture yet: Revit draws one from its point cloud.
				Send(new WsMessage {Type="need-pano",Id=s.Id,Text=s.Name,At=new[]{s.X,s.Y,s.Z},Forward=new[]{f[0],f[3],f[6]},Up=new[]{f[2],f[5],f[8]},File=Path.Combine(temp??Path.GetTempPath(),"pano-"+s.Id+".jpg")});
				Say("Asking Revit for the 360 picture of \""+s.Name+"\"...");
			}
			else Say("At \""+s.Name+"\".");
		}

		/// <summary>A sphere of 8 m round the station with its picture inside (equirectangular, longitude 0 on the station's X axis).</summary>
		void ShowSphere(PanoStation s)
		{
			sphereGroup.Children.Clear();
			var path=store?.ImagePath(s);
			if(path==null||!File.Exists(path)) return;
			var image=new BitmapImage();
			// OnLoad reads the whole file now and lets it go, so the store can overwrite the
			// picture later.
			image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.UriSource=new Uri(path);image.EndInit();
			var f=s.Frame();
			// Centred on the camera, which GoTo has just put at the station.
			var centre=camera.Position;
			var mesh=new MeshGeometry3D();
			// 33×65 vertices and 4096 triangles; the j=0 and j=segments columns share positions
			// but take u=0 and u=1, so the texture doesn't wrap backwards at the seam.
			const int rings=32,segments=64;const double radius=8;
			for(int i=0;i<=rings;i++)
				for(int j=0;j<=segments;j++)
				{
					// Latitude runs from +90° at the top row to -90°. Longitude falls from π to
					// -π, so u=0.5 is the X axis and, from inside, the picture's right lies to the
					// station's right: j=16 of 64 gives +π/2 (the Y axis), left of centre.
					double lat=Math.PI/2-Math.PI*i/rings,lon=Math.PI-2*Math.PI*j/segments;
					double x=Math.Cos(lat)*Math.Cos(lon),y=Math.Cos(lat)*Math.Sin(lon),z=Math.Sin(lat);
					// The station's axes are the columns of its frame.
					mesh.Positions.Add(centre+radius*new Vector3D(f[0]*x+f[1]*y+f[2]*z,f[3]*x+f[4]*y+f[5]*z,f[6]*x+f[7]*y+f[8]*z));
					mesh.TextureCoordinates.Add(new Point((double)j/segments,(double)i/rings));
				}
			for(int i=0;i<rings;i++)
				for(int j=0;j<segments;j++)
				{
					int a=i*(segments+1)+j,b=a+segments+1;
					foreach(var k in new[]{a,a+1,b,a+1,b+1,b}) mesh.TriangleIndices.Add(k);
				}
			var material=new EmissiveMaterial(new ImageBrush(image));
			sphereGroup.Children.Add(new GeometryModel3D {Geometry=mesh,Material=material,BackMaterial=material});
		}

		void LoadStations()
		{
			stations=store==null?new List<PanoStation>():store.Load();
			stationBox.ItemsSource=stations;
		}

		/// <summary>For the self-test: the store and origin that a hello from Revit would give.</summary>
		public void SetStoreForTest(string boardsFolder,double[] origin,string tempFolder)
		{
			boards=boardsFolder;this.origin=origin;temp=tempFolder;
			store=new PanoStore(boardsFolder);
			LoadStations();
		}

		// ---------- out to Revit ----------

		void Pick(Point at)
		{
			long? hit=null;
			VisualTreeHelper.HitTest(view,null,r=>
			{
				// Only models in elements count; point squares and the station sphere are passed
				// over so a click can reach the model behind them.
				if(r is RayMeshGeometry3DHitTestResult m&&elements.FirstOrDefault(e=>e.Value==m.ModelHit).Value!=null) {hit=elements.First(e=>e.Value==m.ModelHit).Key;return HitTestResultBehavior.Stop;}
				return HitTestResultBehavior.Continue;
			},new PointHitTestParameters(at));
			// A click on nothing clears the selection and sends an empty list to Revit.
			selected.Clear();
			if(hit!=null) selected.Add(hit.Value);
			Restyle();
			Send(new WsMessage {Type="select",Ids=selected.ToArray()});
		}

		void SendCamera()
		{
			var d=camera.LookDirection;d.Normalize();
			Send(new WsMessage {Type="set-camera",Perspective=true,Eye=new[]{camera.Position.X,camera.Position.Y,camera.Position.Z},Forward=new[]{d.X,d.Y,d.Z},Up=new[]{camera.UpDirection.X,camera.UpDirection.Y,camera.UpDirection.Z}});
		}

		void ImportLgsx()
		{
			if(store==null) {Say("Open the Workspace from Revit first: stations are kept with the model's boards.");return;}
			var dialog=new Microsoft.Win32.OpenFileDialog {Filter="Leica project (*.lgsx;*.lgs)|*.lgsx;*.lgs"};
			if(dialog.ShowDialog(this)!=true) return;
			var frame=frames.FirstOrDefault();
			// Only the first frame places the import; with none, stations stay on the internal
			// origin.
			var placed=frame==null?new PanoFrame {Id="internal",Name="Internal origin"}:new PanoFrame {Id=frame.Id,Name=frame.Name,Rotation=frame.Rotation,Ox=frame.Ox,Oy=frame.Oy,Oz=frame.Oz};
			try
			{
				var made=store.ImportLgsx(dialog.FileName,placed,Environment.UserName,null,out string note,out int skipped);
				// A re-import replaces stations with the same Source and Name and keeps the rest.
				stations=stations.Where(s=>!made.Any(m=>m.Source==s.Source&&m.Name==s.Name)).Concat(made).ToList();
				store.Save(stations);
				LoadStations();
				Say($"{made.Count} station(s) imported, {skipped} skipped, placed by \"{placed.Name}\": {note}");
			}
			catch(Exception ex) {Fault("import",ex);}
		}

		void MouseDrag(object sender,MouseEventArgs e)
		{
			if(!dragging) return;
			var p=e.GetPosition(view);
			double dx=p.X-lastMouse.X,dy=p.Y-lastMouse.Y;
			// More than 2 px of movement in total makes this a drag, so the button release will
			// not pick.
			if(Math.Abs(dx)+Math.Abs(dy)>2) moved=true;
			lastMouse=p;
			// Turning: about the vertical, then about the camera's right axis.
			var look=camera.LookDirection;
			// Right is zero when looking straight up or down; the vertical turn is then skipped.
			// Both turns are 0.3° a pixel.
			var right=Vector3D.CrossProduct(look,new Vector3D(0,0,1));
			var turn=new Transform3DGroup();
			turn.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0,0,1),-dx*0.3)));
			if(right.Length>1e-9) turn.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(right,-dy*0.3)));
			camera.LookDirection=turn.Transform(look);
		}

		/// <summary>A picture of the window as it is now, as PNG.</summary>
		public async Task Capture(string path)
		{
			// Waits until layout and rendering have settled so the capture shows the current
			// state.
			await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ContextIdle);
			// RenderTargetBitmap needs at least one pixel each way, even before the window has a
			// size.
			var target=new RenderTargetBitmap(Math.Max(1,(int)ActualWidth),Math.Max(1,(int)ActualHeight),96,96,PixelFormats.Pbgra32);
			target.Render(this);
			var encoder=new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(target));
			using var file=File.Create(path);
			encoder.Save(file);
		}
	}
}
