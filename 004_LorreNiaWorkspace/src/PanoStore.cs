using System;
using System.Collections.Generic;
using System.IO;
using QuateRix.Core;
using RevitBoard.Checks;

namespace LorreNia.Workspace
{
	/// <summary>
	/// The 360 stations of one model, kept with its boards: &lt;boards&gt;/Pano360/stations.xml lists them,
	/// their pictures lie beside it; the same store the Revit side reads as the LorreNia store.
	/// </summary>
	public sealed class PanoStore : StationStore
	{
		public PanoStore(string boardsFolder) : base(Path.Combine(boardsFolder,"Pano360"),"LorreNia") {}

		/// <summary>The setups of a Leica .lgsx/.lgs that have a 360 photo, as placed stations (see StationStore.Import).</summary>
		public List<PanoStation> ImportLgsx(string path,PanoFrame frame,string author,Action<string> log,out string note,out int skipped)
			=>Import(path,frame,author,log,out note,out skipped);
	}
}
