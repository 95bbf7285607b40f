using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace BraroTia.DataServices
{
    public interface IDataService
    {
        ConcurrentDictionary<string, TableInfo> TableInfos { get; }

        Task InitializeAsync();

        void CreateDeviceDataTable(string name, IEnumerable<KeyValuePair<string, Type>> structure);

        void AppendRecord(string name, object[] values);

        void LimitRecordCount(string name);
    }

    public class TableInfo
    {
        /// <summary>
        /// Column names and types in table order, the ID column first.
        /// </summary>
        public List<KeyValuePair<string, Type>> Structre { get; } = new List<KeyValuePair<string, Type>>();

        /// <summary>
        /// The ID of the newest record.
        /// </summary>
        public int LastId { get; set; }
    }

    /// <summary>
    /// Keeps the devices' main data in a table per model, through the ADO.NET provider and connection
    /// string named "Data" in App.config (a Microsoft Access file, created when missing).
    /// </summary>
    public class AccessDataService : IDataService
    {
        private readonly DbProviderFactory _Factory;
        private readonly string _ConnectionString;
        private readonly string _ProviderName;
        private readonly int _MaxRecordCount;

        public AccessDataService()
        {
            // Without a "Data" entry, settings is null and the constructor throws.
            var settings = ConfigurationManager.ConnectionStrings["Data"];
            _ProviderName = settings.ProviderName;
            _Factory = DbProviderFactories.GetFactory(_ProviderName);
            _ConnectionString = settings.ConnectionString;
            // Throws unless MaxRecordCount is set in appSettings as a whole number.
            _MaxRecordCount = int.Parse(ConfigurationManager.AppSettings["MaxRecordCount"]);
        }

        /// <summary>
        /// Keyed by table name, which is also the name passed to the other methods.
        /// </summary>
        public ConcurrentDictionary<string, TableInfo> TableInfos { get; } = new ConcurrentDictionary<string, TableInfo>();

        /// <summary>
        /// Creates the Access file when it is missing and checks that the database opens.
        /// </summary>
        public Task InitializeAsync()
        {
            return Task.Run(() =>
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = _ConnectionString };
                var path = builder["Data Source"] as string;
                // Only the OleDb provider gets its file created; any other provider must find its
                // database already in place.
                if (_ProviderName == "System.Data.OleDb" && !File.Exists(path))
                {
                    // ADOX.Catalog is a COM class, so its component must be registered. Create
                    // builds an empty database from the same connection string.
                    var catalog = Activator.CreateInstance(Type.GetTypeFromProgID("ADOX.Catalog"));
                    catalog.GetType().InvokeMember("Create", BindingFlags.InvokeMethod, null, catalog, new object[] { _ConnectionString });
                }
                // Opening and closing at once makes a bad connection string or a missing provider
                // fail in the returned task, not at the first write.
                using (Open())
                {
                }
            });
        }

        /// <summary>
        /// Creates the table of a model once, with an ID column before the given columns.
        /// </summary>
        public void CreateDeviceDataTable(string name, IEnumerable<KeyValuePair<string, Type>> structure)
        {
            // All three public methods lock the same object, so inserts, deletes and LastId never
            // interleave.
            lock (this)
            {
                // Only the first call for a name does anything; a later structure for it is
                // ignored.
                if (TableInfos.ContainsKey(name))
                {
                    return;
                }
                var table = new TableInfo();
                table.Structre.Add(new KeyValuePair<string, Type>("ID", typeof(int)));
                table.Structre.AddRange(structure);
                using (var connection = Open())
                {
                    try
                    {
                        // Any DbException from this query is taken to mean the table does not
                        // exist. An empty table gives DBNull, so LastId starts at 0.
                        var last = Command(connection, $"SELECT MAX([ID]) FROM [{name}]").ExecuteScalar();
                        table.LastId = last == null || last is DBNull ? 0 : Convert.ToInt32(last);
                    }
                    catch (DbException)
                    {
                        // ID is skipped because it is written explicitly. DateTime maps to
                        // DATETIME, string to TEXT, and every other type to INTEGER.
                        var columns = table.Structre.Skip(1).Select(c => $"[{c.Key}] {SqlType(c.Value)}");
                        Command(connection, $"CREATE TABLE [{name}] ([ID] INTEGER PRIMARY KEY, {string.Join(", ", columns)})").ExecuteNonQuery();
                    }
                }
                // Registered only after the query or the CREATE succeeds, so a failed create lets
                // a later call try again.
                TableInfos[name] = table;
            }
        }

        /// <summary>
        /// Appends one record; the values follow the table's columns after ID.
        /// </summary>
        public void AppendRecord(string name, object[] values)
        {
            lock (this)
            {
                // Throws KeyNotFoundException unless CreateDeviceDataTable ran for this name.
                var table = TableInfos[name];
                var columns = string.Join(", ", table.Structre.Select(c => $"[{c.Key}]"));
                // Parameters are positional, so values must hold one entry per column after ID, in
                // Structre order.
                var marks = string.Join(", ", table.Structre.Select(c => "?"));
                using (var connection = Open())
                {
                    // The new ID is LastId + 1: after LastId 41 the record gets ID 42.
                    Command(connection, $"INSERT INTO [{name}] ({columns}) VALUES ({marks})",
                        new object[] { table.LastId + 1 }.Concat(values).ToArray()).ExecuteNonQuery();
                }
                // Counted only after the insert succeeds, so a failed insert leaves LastId
                // unchanged.
                table.LastId++;
            }
        }

        /// <summary>
        /// Deletes all but the newest MaxRecordCount records of a table.
        /// </summary>
        public void LimitRecordCount(string name)
        {
            lock (this)
            {
                using (var connection = Open())
                {
                    // With LastId 1000 and MaxRecordCount 200, IDs up to 800 go and 801 to 1000
                    // stay. While LastId ≤ MaxRecordCount the bound is ≤ 0 and nothing is deleted.
                    Command(connection, $"DELETE FROM [{name}] WHERE [ID] <= ?", TableInfos[name].LastId - _MaxRecordCount).ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The caller owns the open connection and must dispose it.
        /// </summary>
        private DbConnection Open()
        {
            var connection = _Factory.CreateConnection();
            connection.ConnectionString = _ConnectionString;
            connection.Open();
            return connection;
        }

        private DbCommand Command(DbConnection connection, string sql, params object[] values)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var value in values)
            {
                var parameter = _Factory.CreateParameter();
                // A null Value would not send SQL NULL; DBNull.Value does.
                parameter.Value = value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        private static string SqlType(Type type)
        {
            return type == typeof(DateTime) ? "DATETIME" : type == typeof(string) ? "TEXT" : "INTEGER";
        }
    }
}
