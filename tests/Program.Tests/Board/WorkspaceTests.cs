/*
 * Exercises the panorama-station store and the table store on a temporary folder. Stations and
 * their photos must survive a save and a reload through a new store. Importing a scan file must
 * skip setups that have no 360 photo and report them. Local saves and deletes raise the static
 * LocalSaved event, while changes applied from the server do not.
 */
using System.Text;
using LorreNia.Workspace;
using Microsoft.Data.Sqlite;
using RevitBoard.Checks;
using RevitBoard.Viewpoints;
using Xunit;

namespace Program.Tests.Board;

// The stores behind the Tracker's tables and the Workspace's 360 stations.
public sealed class WorkspaceTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("ws-").FullName;
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    [Fact]
    public void PanoStore_keeps_stations_and_skips_setups_without_a_360_photo()
    {
        var store = new PanoStore(dir);
        var marked = new PanoStation { Name = "Marked", Placed = true, Z = 4.92 };
        // KeepImage stores the photo bytes under the station's id and returns the value that Save
        // records as Image.
        marked.Image = store.KeepImage(marked.Id, new byte[] { 0xFF, 0xD8, 1 }, "jpg");
        store.Save(new List<PanoStation> { marked });
        var back = Assert.Single(new PanoStore(dir).Load());
        Assert.Equal((marked.Id, "Marked", 4.92), (back.Id, back.Name, back.Z));
        Assert.True(File.Exists(store.ImagePath(back)));

        var lgsx = Path.Combine(dir, "site.lgsx");
        var db = Path.Combine(dir, "db.sqlite");
        using (var c = new SqliteConnection("Data Source=" + db + ";Pooling=False"))
        {
            c.Open();
            var cmd = c.CreateCommand();
            // This setup table has only some of the columns and no photo for its one setup, so the
            // import has to skip the setup and say why.
            cmd.CommandText = "CREATE TABLE Hds_OdbSetup(mId INTEGER, mName TEXT, mPosition0 REAL, mPosition1 REAL, mPosition2 REAL, mRotation3 REAL);" +
                              "INSERT INTO Hds_OdbSetup VALUES (1, 'No photo', 1, 2, 3, 1);";
            cmd.ExecuteNonQuery();
        }
        // Here the database follows the marker directly, with no bytes in between.
        File.WriteAllBytes(lgsx, Encoding.ASCII.GetBytes("wild::geosystems").Concat(File.ReadAllBytes(db)).ToArray());
        var logged = new List<string>();
        var made = store.ImportLgsx(lgsx, new PanoFrame { Id = "internal", Name = "internal" }, "me", logged.Add, out string note, out int skipped);
        Assert.Empty(made);
        // Nothing is made: the single setup is counted as skipped and logged by name with its
        // reason.
        Assert.Equal(1, skipped);
        Assert.Equal("No photo: no 360 photo", Assert.Single(logged));
        Assert.StartsWith("Leica: 1 setup(s), 0 with 360 photos", note);
    }

    [Fact]
    public void TableStore_sends_local_saves_but_not_what_the_server_wrote()
    {
        var store = new TableStore(dir);
        Assert.Equal(TableStore.DefaultId, Assert.Single(store.List()).Id);      // an empty folder has the issues table

        var sent = new List<string>();
        Action<string, string, string> saved = (folder, id, body) => sent.Add(id + ":" + (body == null ? "deleted" : "saved"));
        TableStore.LocalSaved += saved;
        try
        {
            // Choices holds one choice per line. ChoiceList trims each line and drops the blank
            // one, which leaves Low and High.
            var snags = new TableDef { Id = "snags", Name = "Snags", Columns = { new ColumnDef { Key = "Cost", Kind = "Choice", Own = true, Choices = "Low\r\n\r\n High " } } };
            store.Save(snags);
            // Server writes go through ApplyRemote, which stores the table without raising
            // LocalSaved.
            TableStore.ApplyRemote(dir, "remote", TableStore.ToXml(new TableDef { Id = "remote", Name = "From server" }), false);
            Assert.Equal(new[] { "issues", "remote", "snags" }, store.List().Select(t => t.Id));
            Assert.Equal(new[] { "Low", "High" }, store.Get("snags").Columns[0].ChoiceList());
            // A null body passed to ApplyRemote removes the remote table, again without raising
            // the event.
            TableStore.ApplyRemote(dir, "remote", null, true);
            store.Delete("snags");
        }
        finally { TableStore.LocalSaved -= saved; }
        // Only the two local actions were reported.
        Assert.Equal(new[] { "snags:saved", "snags:deleted" }, sent);
        Assert.Single(store.List());
    }
}
