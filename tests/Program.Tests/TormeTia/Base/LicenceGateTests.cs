using System.Net;
using System.Text;
using App.Commands;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Commands;
using WindowGeometry;
using Xunit;

namespace Program.Tests.TormeTia.Base;

[CollectionDefinition("TormeTia licence lock", DisableParallelization = true)]
public class LicenceLockCollection { }

/// <summary>The command gate: no key and no licence server here, so licensed tools are refused.</summary>
[Collection("TormeTia licence lock")]
public class LicenceGateTests
{
    [Fact]
    public void WithoutASignInOnlyTheUpgradeGateCommandsAreAllowed()
    {
        Assert.False(License.IsSignedIn);
        Assert.False(License.IsFeatureAllowed(typeof(FastSupportCommand)));
        Assert.False(License.IsFeatureAllowed(typeof(ShowLinkCommand)));
        Assert.False(License.IsFeatureAllowed(typeof(SectionCommand)));
        Assert.True(License.IsFeatureAllowed(typeof(OpenFolderCommand)));
        Assert.True(License.IsFeatureAllowed(typeof(RevitCommands.ShowPanelCommand)));
        UtilityException refusal = Assert.Throws<UtilityException>(License.RequireLicense);
        Assert.Contains("not signed in", refusal.Message);
    }

    /// <summary>A licensed tool of its own: it records whether its body ran.</summary>
    private sealed class Probe : RevitCommandBase
    {
        public bool Ran;

        protected override Result ExecuteCore(UIApplication app)
        {
            Ran = true;
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// Runs the command through Revit's entry point. WPF is not on this machine: the account dialog
    /// and the panels the gate resets on the way out cannot load here, so that ends the run.
    /// </summary>
    private static void Execute(IExternalCommand command)
    {
        Application application = new Application();
        ExternalCommandData data = new ExternalCommandData(new UIApplication(application) { ActiveUIDocument = new UIDocument(new Document(application)) });
        string message = "";
        try
        {
            command.Execute(data, ref message, new ElementSet());
        }
        catch (FileNotFoundException missing) when (missing.Message.Contains("Presentation"))
        {
        }
    }

    [Fact]
    public void ALicensedCommandIsRefusedWhenNotSignedIn()
    {
        Probe probe = new Probe();
        Execute(probe);
        Assert.False(probe.Ran);
    }

    [Fact]
    public void ALockRefusesLicensedCommandsButNotTheLogFolder()
    {
        using HttpListener server = Serve("{\"locked\": true, \"message\": \"This test build has ended.\"}", out string url);
        LicenseChecker.Start(url, "key");
        try
        {
            Assert.True(SpinWait.SpinUntil(() => LicenseChecker.IsLocked, 10000));
            Probe probe = new Probe();
            Execute(probe);
            Assert.False(probe.Ran);
            Assert.Contains("TormeTia: This test build has ended.", TaskDialog.Shown);
            // The log folder stays reachable while locked: its body makes the folder.
            if (Directory.Exists(StoragePaths.LogFolder())) Directory.Delete(StoragePaths.LogFolder(), true);
            Execute(new OpenFolderCommand());
            Assert.True(Directory.Exists(StoragePaths.LogFolder()));
        }
        finally
        {
            using HttpListener open = Serve("{\"locked\": false}", out string openUrl);
            LicenseChecker.Start(openUrl, "key");
            Assert.True(SpinWait.SpinUntil(() => !LicenseChecker.IsLocked, 10000));
        }
    }

    /// <summary>A one-answer licence-check server on loopback.</summary>
    private static HttpListener Serve(string json, out string url)
    {
        int port = new Random().Next(20000, 60000);
        url = $"http://127.0.0.1:{port}/check/";
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                byte[] body = Encoding.UTF8.GetBytes(json);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        return listener;
    }
}
