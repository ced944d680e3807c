/*
 * Reads the --pipe, --revit and --selftest options, runs the workspace window as the application's
 * main window, and returns the window's exit code once it closes.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace LorreNia.Workspace
{
	public static class Program
	{
		[STAThread]public static int Main(string[] args)
		{
			string pipe=null, test=null;int revit=0;
			// Stopping at i+1 keeps a trailing flag without a value from being read, and an
			// unparsable --revit value leaves revit at 0.
			for(int i=0;i+1<args.Length;i++) {
				if(args[i]=="--pipe") pipe=args[i+1];
				else if(args[i]=="--revit") int.TryParse(args[i+1],out revit);
				else if(args[i]=="--selftest") test=args[i+1];
			}
			var app=new Application {ShutdownMode=ShutdownMode.OnMainWindowClose};
			var window=new WorkspaceWindow(pipe,revit,test);
			app.Run(window);
			return window.ExitCode;
		}
	}
}
