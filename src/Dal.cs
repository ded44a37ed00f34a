/*
 * Reads a shop's key row from SQLite into an ApiInfo, writes call-log and log rows, and updates
 * rows by column lists. Every query in this file goes through KS2_Commons.Command, which opens a
 * new connection from the ConnectionString setting and binds the given values in order as @p0, @p1
 * and so on. Execute disposes both the command and its connection after one non-query. GetApiInfo
 * instead passes CloseConnection to its reader, so that connection closes when the reader is
 * disposed. Times are stored as local-time text in the form yyyy-MM-dd HH:mm:ss.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using Torvoza.Brineren.Api.Interface;
using Torvoza.Brineren.Commons;

namespace Torvoza.Brineren.Api.Interface
{
    /// <summary>
    /// One shop's platform keys, a row of ThirdPlatformManagement.
    /// </summary>
    public class ApiInfo
    {
        public string AutoID { get; set; }
        public string SellerNo { get; set; }
        public string RealUserId { get; set; }
        public string AppKey { get; set; }
        public string AppSecret { get; set; }
        public string SessionKey { get; set; }
        public DateTime SessionKeyExpireTime { get; set; }
        public string RefreshKey { get; set; }
        public DateTime RefreshKeyExpireTime { get; set; }
    }
}

namespace Torvoza.Brineren.Api.Common
{
    /// <summary>
    /// Reads the shops' keys and records the platform calls.
    /// </summary>
    public class Common
    {
        /// <summary>
        /// The shop's ThirdPlatformManagement row as stored, keys still encoded.
        /// </summary>
        public ApiInfo GetApiInfo(string ksCustomer_ID)
        {
            // Only the first row that matches is read, and CloseConnection ties the connection
            // that Command opened to this reader's disposal.
            using var reader = NewDal.KS2_Commons.Command("SELECT * FROM ThirdPlatformManagement WHERE KsCustomer_ID = @p0", ksCustomer_ID).ExecuteReader(CommandBehavior.CloseConnection);
            reader.Read();
            var apiInfo = new ApiInfo();
            // Each property is filled from the column of the same name, so the table needs a
            // column for every ApiInfo property. ChangeType with the invariant culture turns the
            // stored text times into DateTime values.
            foreach (var property in typeof(ApiInfo).GetProperties())
            {
                property.SetValue(apiInfo, Convert.ChangeType(reader[property.Name], property.PropertyType, CultureInfo.InvariantCulture));
            }
            return apiInfo;
        }

        public static void CallApiSuccess(string sellerNo, string platformName, string method)
        {
            // One row is added for each successful call; the tests count the rows whose Method is
            // refresh_token.
            NewDal.KS2_Commons.Execute("INSERT INTO ApiCallLog (SellerNo, PlatformName, Method, CallTime) VALUES (@p0, @p1, @p2, @p3)", sellerNo, platformName, method, NewDal.KS2_Commons.Now());
        }
    }
}

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// Stores log rows in the database.
    /// </summary>
    public class Log
    {
        /// <summary>
        /// Log holds no state, so a single shared instance is enough.
        /// </summary>
        public static readonly Log Instance = new Log();

        public void SaveLog(string title, string content)
        {
            Brineren.NewDal.KS2_Commons.Execute("INSERT INTO Log (Title, Content, LogTime) VALUES (@p0, @p1, @p2)", title, content, Brineren.NewDal.KS2_Commons.Now());
        }
    }
}

namespace Torvoza.Brineren.NewDal
{
    /// <summary>
    /// SQL on the database of the ConnectionString setting; values go in as @p0, @p1, ...
    /// </summary>
    public class KS2_Commons
    {
        /// <summary>
        /// Updates one row; columns and values are comma lists in the same order.
        /// </summary>
        public void UpdateTableColumnValue(string table, string keyColumn, string keyValue, string columns, string values)
        {
            var names = columns.Split(',');
            // Example: columns "SessionKey,RefreshKey" give "SessionKey = @p0, RefreshKey = @p1",
            // and the key then takes @p2. Both lists are split on commas, so their counts must
            // match and no value may contain a comma.
            var sets = string.Join(", ", names.Select((name, i) => $"{name} = @p{i}"));
            // Only the values are parameters; the table and column names are spliced into the SQL
            // text.
            Execute($"UPDATE {table} SET {sets} WHERE {keyColumn} = @p{names.Length}", values.Split(',').Append(keyValue).ToArray());
        }

        internal static SqliteCommand Command(string sql, params object[] values)
        {
            // The caller owns this open connection: Execute disposes it, and GetApiInfo closes it
            // through its reader.
            var connection = new SqliteConnection(Commons.Common.GetSettingsValue(ConfigSettingsEnums.ConnectionString));
            connection.Open();
            var command = new SqliteCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                // A null value is bound as DBNull.Value, so it is stored as SQL NULL.
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            return command;
        }

        internal static int Execute(string sql, params object[] values)
        {
            using var command = Command(sql, values);
            // Disposing the command alone leaves its connection open, so the connection is
            // disposed here as well.
            using var connection = command.Connection;
            return command.ExecuteNonQuery();
        }

        internal static string Now()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
