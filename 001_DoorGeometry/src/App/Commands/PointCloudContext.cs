using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TormeTia.Revit.Infrastructure;
using Accounts;
using DoorGeometry;

namespace App.Commands;

/// <summary>
/// State shared by the point-cloud commands: the Revit application, document and
/// view, the point clouds, the fit settings and their state, and a timer.
/// </summary>
public sealed class PointCloudContext
{
	public UIApplication UiApplication;

	public UIDocument ActiveDocument;

	public Document Document;

	public View ActiveView;

	public bool IsEnabled;

	public double ReadTimeMs;

	public List<PointCloudInstance> PointClouds;

	public FitSettings FitSettings;

	public WallFitOptions CloudFitState;

	public PipeFitPicker.PickSession CloudViewState;

	/// <summary>
	/// Created with the context but not started; callers start and read it.
	/// </summary>
	public Stopwatch Timer = new Stopwatch();
}
