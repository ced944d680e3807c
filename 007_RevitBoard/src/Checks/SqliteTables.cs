using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace RevitBoard.Checks
{
    /// <summary>
    /// The tables of one SQLite database image (as embedded in a Leica .lgsx), read whole when made:
    /// each row a column-name → value map (long, double, string, byte[] or null).
    /// </summary>
    public sealed class SqliteTables
    {
        private readonly Dictionary<string, List<Dictionary<string, object>>> tables =
            new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);

        public SqliteTables(byte[] image)
        {
            // SQLite reads files, so the image goes to a temporary one for as long as it is read.
            string file = Path.Combine(Path.GetTempPath(), "lgsx-" + Guid.NewGuid().ToString("N") + ".sqlite");
            File.WriteAllBytes(file, image);
            try
            {
                using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
                {
                    connection.Open();
                    var names = new List<string>();
                    using (var list = connection.CreateCommand())
                    {
                        list.CommandText = "SELECT name FROM sqlite_master WHERE type = $type";
                        list.Parameters.AddWithValue("$type", "table");
                        using var reader = list.ExecuteReader();
                        while (reader.Read()) names.Add(reader.GetString(0));
                    }
                    foreach (string name in names)
                    {
                        var rows = new List<Dictionary<string, object>>();
                        using (var select = connection.CreateCommand())
                        {
                            // A table name cannot be a parameter; it is quoted as an identifier.
                            select.CommandText = "SELECT * FROM \"" + name.Replace("\"", "\"\"") + "\"";
                            using var reader = select.ExecuteReader();
                            while (reader.Read())
                            {
                                var row = new Dictionary<string, object>(StringComparer.Ordinal);
                                for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                                rows.Add(row);
                            }
                        }
                        tables[name] = rows;
                    }
                }
            }
            catch (SqliteException e) { throw new InvalidDataException("the embedded database cannot be read: " + e.Message, e); }
            finally { try { File.Delete(file); } catch { } }
        }

        public bool Has(string table) => tables.ContainsKey(table);

        /// <summary>The table's rows; an absent table has none.</summary>
        public List<Dictionary<string, object>> Rows(string table) =>
            tables.TryGetValue(table, out var rows) ? rows : new List<Dictionary<string, object>>();
    }
}
