/*
 * Wraps every external command in one run sequence. Revit calls Execute, which passes the UI
 * application to RunCommand. RunCommand points length formatting at the active document, shows a
 * one-time notice, then checks the lock state and the license before it calls the subclass's
 * ExecuteCore. Results are recorded with Host.Track under the command name, with the elapsed time
 * once the body has started. After the body starts, a finally block clears the shared column,
 * beam, door and other panel state and resets Host.CurrentView, so the next command starts fresh.
 */
using System;
using Accounts;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Commands;
using DoorGeometry;
using Framing;
using WindowGeometry;

namespace App.Commands
{
    /// <summary>
    /// The base of external commands: license checks, usage tracking and error reporting.
    /// </summary>
    public abstract class RevitCommandBase : IExternalCommand
    {
        /// <summary>
        /// The command body.
        /// </summary>
        protected abstract Result ExecuteCore(UIApplication app);

        /// <summary>
        /// The Revit entry point: delegates to RunCommand(UIApplication).
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The message and elements arguments are not used; the result comes only from
            // RunCommand, which can also be called directly with a UIApplication.
            return RunCommand(commandData.Application);
        }

        /// <summary>
        /// Runs the command body after the license checks, with tracking and error handling.
        /// </summary>
        public Result RunCommand(UIApplication app)
        {
            // Runs first so that length formatting in prompts and in the body follows the active
            // document; with no open document, null is passed.
            LengthUnits.ActiveDocument(app.ActiveUIDocument?.Document);
            UpdateNotice.ShowNoticeOnce();
            string name = TormeTia.Revit.App.CommandName(GetType());
            // Only the folder and settings commands stay usable while locked; any other command is
            // tracked as "Locked" and returns Cancelled without running its body.
            if (LicenseChecker.IsLocked && GetType() != typeof(OpenFolderCommand) && GetType() != typeof(ShowSettingsCommand))
            {
                Host.Track("command", new object[] { "name", name, "result", "Locked" });
                TaskDialog.Show("TormeTia", LicenseChecker.Message);
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            if (!LicenseGate.IsUpgradeGateType(GetType()))
            {
                License.CheckBeforeTool();
            }
            // If the feature is not allowed, the check is repeated after the sign-in dialog,
            // because signing in there can allow the feature and let the command go on.
            if (!License.IsFeatureAllowed(GetType()))
            {
                if (!License.IsSignedIn)
                {
                    AccountWindow.ShowAccountDialog(app.MainWindowHandle, License.Message ?? "Start a free 14-day trial or sign in to use this tool.");
                }
                if (!License.IsFeatureAllowed(GetType()))
                {
                    bool isPro = LicenseGate.IsProType(GetType());
                    // The tracked result is "Unlicensed" when not signed in, "UltraOnly" for a pro
                    // type, and "ProOnly" otherwise.
                    Host.Track("command", new object[] { "name", name, "result", !License.IsSignedIn ? "Unlicensed" : isPro ? "UltraOnly" : "ProOnly" });
                    // Signed-in users get the upgrade prompt; the others have just seen the sign-in dialog.
                    if (License.IsSignedIn && isPro)
                    {
                        LicensePrompts.OpenUltraPricing(TormeTia.Revit.App.CommandText(GetType()));
                    }
                    else if (License.IsSignedIn)
                    {
                        LicensePrompts.ShowProToolPrompt(app, TormeTia.Revit.App.CommandText(GetType()));
                    }
                    return Autodesk.Revit.UI.Result.Cancelled;
                }
            }
            // Only allowed commands reach here; the trial prompt runs before the stopwatch starts,
            // so its time is not in the tracked ms.
            LicensePrompts.ShowTrialPrompt(app);
            // Set just before the body and cleared in finally, so a view description is present
            // only while a command body runs.
            Host.CurrentView = DescribeView(app);
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                Result result = ExecuteCore(app);
                Host.Track("command", new object[] { "name", name, "result", result.ToString(), "ms", stopwatch.Elapsed.TotalMilliseconds });
                return result;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // The user cancelled: the command was cancelled, it is not a failure.
                Host.Track("command", new object[] { "name", name, "result", "Cancelled", "ms", stopwatch.Elapsed.TotalMilliseconds });
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            catch (UtilityException ex)
            {
                // A UtilityException carries text meant for the user: it is logged, shown as-is,
                // and tracked as Cancelled rather than Failed.
                Log.Info("Message to the user: " + ex.Message);
                Host.Track("command", new object[] { "name", name, "result", "Cancelled", "message", ex.Message, "ms", stopwatch.Elapsed.TotalMilliseconds });
                TaskDialog.Show("TormeTia", ex.Message);
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Any other exception counts as Failed; the full exception goes to the log and the
                // dialog points to the log file.
                Host.Track("command", new object[] { "name", name, "result", "Failed", "ms", stopwatch.Elapsed.TotalMilliseconds });
                Log.LogError(ex, GetType().Name);
                TaskDialog.Show("TormeTia", "Error: " + ex.Message + "\n\nDetails in the log: " + Log.LogFilePath);
                return Autodesk.Revit.UI.Result.Failed;
            }
            finally
            {
                // These resets run on every exit from the try block, exceptions included, so a
                // panel left mid-pick does not carry its state into the next command.
                RunPanelState.ResetRunState();
                ColumnPanel.EndPicking();
                BeamPanelController.CancelCurrent();
                DoorPanelController.ClearState();
                PanelController.ClearMode();
                CurtainPanelHost.ResetState();
                Host.CurrentView = null;
            }
        }

        // View context for the command-log record: which view the command ran over, and how
        // many point clouds that view has. Never throws: a logging failure must not break a command.
        private static string DescribeView(UIApplication app)
        {
            try
            {
                Autodesk.Revit.DB.View view = app.ActiveUIDocument?.ActiveView;
                if (view == null)
                {
                    return "none";
                }
                string kind;
                if (view is Autodesk.Revit.DB.View3D view3D)
                {
                    // For example, a perspective 3D view with an active section box gives "3D
                    // persp box", and a plain orthographic 3D view gives "3D".
                    kind = "3D" + (view3D.IsPerspective ? " persp" : "") + (view3D.IsSectionBoxActive ? " box" : "");
                }
                else
                {
                    kind = view.ViewType.ToString();
                }
                int clouds = PipeFitPicker.GetPointCloudInstances(view.Document, view).Count;
                // For example "FloorPlan 1 cloud" or "3D box 2 clouds"; the plural s is dropped
                // only for exactly one cloud.
                return string.Format("{0} {1} cloud{2}", kind, clouds, clouds == 1 ? "" : "s");
            }
            catch (Exception)
            {
                // "?" marks a view that could not be described, which is different from "none" for
                // no active view.
                return "?";
            }
        }
    }
}
