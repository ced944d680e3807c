/*
 * Starts the add-in's App as Revit would, with the licence check replaced through App.Allowed, and
 * calls it over the pipe through Bridge.Call. PipeOverride is set to the name the test expects
 * Startup to serve, QuateRix- plus this process id. The finally clears the override and shuts the
 * App down, so the server does not outlive the test.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuateRix.Protocol;
using Xunit;

namespace Program.Tests.Ai;

/// <summary>The add-in's pipe server, started as Revit starts it, answering 003's bridge.</summary>
[Collection("QuateRix pipe")]
public class LinkTests
{
    [Fact]
    public void Startup_serves_status_and_levels_over_the_pipe_and_a_refused_licence_refuses()
    {
        using var model = new Model();
        Level.Create(model.Doc, 0).Name = "Ground";
        Level.Create(model.Doc, Model.Ft(3200)).Name = "First";
        QuateRix.Revit.App.Allowed = () => true;
        QuateRix.Revit.App.Startup(new UIControlledApplication(model.Ui));
        QuateRix.Mcp.Program.PipeOverride = "QuateRix-" + Environment.ProcessId;
        try
        {
            var status = QuateRix.Mcp.Bridge.Call(new PipeRequest { Tool = "status" });
            Assert.True(status.Ok, status.Error);
            Assert.Contains("\"levels\":2", status.Text);
            var levels = QuateRix.Mcp.Bridge.Call(new PipeRequest { Tool = "list_levels" });
            Assert.Matches("Ground.*First", levels.Text);

            // Allowed is replaced after Startup, and the next list_levels already fails with the
            // licence message. So the check applies to calls made after the server has started.
            QuateRix.Revit.App.Allowed = () => false;
            var refused = QuateRix.Mcp.Bridge.Call(new PipeRequest { Tool = "list_levels" });
            Assert.False(refused.Ok);
            Assert.Contains("Ultra plan", refused.Error);
        }
        finally
        {
            QuateRix.Mcp.Program.PipeOverride = null;
            QuateRix.Revit.App.Shutdown();
        }
    }
}
