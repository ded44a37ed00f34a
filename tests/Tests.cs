using Microsoft.Data.Sqlite;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Torvoza.Brineren.Api.Interface;
using Torvoza.Brineren.Api.WeixinVideoShopSafe;
using Torvoza.Brineren.Commons;
using Xunit;

namespace Torvoza.Brineren.Tests
{
    /// <summary>
    /// Makes the database from the schema and the stand-in's row, and runs the stand-in.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Four levels up from the test build folder, for example bin/Debug/&lt;framework&gt;/, is
        /// the folder that holds src and stubs.
        /// </summary>
        private static readonly string Root = Path.Combine(AppContext.BaseDirectory, "../../../../");
        private readonly Process stub;

        public StandIn()
        {
            // The database file is deleted first so that each run starts from the schema and seed
            // row; File.Delete does nothing if the file is missing.
            File.Delete(new SqliteConnectionStringBuilder(Setting(ConfigSettingsEnums.ConnectionString)).DataSource);
            Sql(File.ReadAllText(Root + "src/schema.sql") + File.ReadAllText(Root + "stubs/shop.sql"));
            var dll = Directory.GetFiles(Root + "stubs/bin", "Stub.dll", SearchOption.AllDirectories)[0];
            stub = Process.Start("dotnet", $"\"{dll}\" --urls {Setting(ConfigSettingsEnums.APIURL)} --Logging:LogLevel:Default=Warning");
            // Polls up to 100 times, 200 ms apart. A refused connection surfaces as an
            // AggregateException from the .Result inside PostHttpResponse, while any HTTP
            // response, even an error status, ends the wait.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    Commons.Common.PostHttpResponse(Setting(ConfigSettingsEnums.APIURL), "{}");
                    return;
                }
                catch (AggregateException)
                {
                    Thread.Sleep(200);
                }
            }
        }

        private static string Setting(ConfigSettingsEnums setting) => Commons.Common.GetSettingsValue(setting);

        public static object Sql(string sql)
        {
            using var connection = new SqliteConnection(Setting(ConfigSettingsEnums.ConnectionString));
            connection.Open();
            using var command = new SqliteCommand(sql, connection);
            // ExecuteScalar runs the whole script and returns the first column of the first row;
            // SQLite's COUNT(*) comes back as a long, hence 1L below.
            return command.ExecuteScalar();
        }

        public void Dispose()
        {
            stub.Kill();
            stub.WaitForExit();
        }
    }

    public class ApiEncryptClientTests : IClassFixture<StandIn>
    {
        private const string Customer = "C001";

        private static string Decode(string text) => Commons.Common.Decode(text, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);

        /// <summary>
        /// Reads the row through the same GetApiInfo the client uses, so the keys are still
        /// encoded.
        /// </summary>
        private static ApiInfo Row() => new Api.Common.Common().GetApiInfo(Customer);

        /// <summary>
        /// The shop's current row with a plain session key and no AutoID.
        /// </summary>
        private static ApiInfo PlainKeys()
        {
            // The test names say that a client with no AutoID treats its keys as plain and leaves
            // the row alone.
            var apiInfo = Row();
            apiInfo.AutoID = null;
            apiInfo.SessionKey = Decode(apiInfo.SessionKey);
            return apiInfo;
        }

        [Fact]
        public void DecryptGivesTheReceiverDetails()
        {
            var info = new ApiEncryptClient(Customer).Decrypt("3700000004");
            Assert.Equal(new[] { "李四", "13900000002", "13900000002", "上海市浦东新区世纪大道4号" },
                new[] { info.ReceiverName, info.ReceiverMobile, info.ReceiverPhone, info.ReceiverAddress });
        }

        [Fact]
        public void SearchByReceiverGathersEveryPage()
        {
            Assert.Equal(new[] { "3700000001", "3700000002", "3700000003" }, new ApiEncryptClient(Customer).SearchByReceiver("张三", "13800000001", "", 2));
        }

        [Fact]
        public void NearExpiryRenewsTheTokenAndSavesTheKeysEncoded()
        {
            // Setting the expiry two minutes ahead makes the client renew before decrypting.
            StandIn.Sql($"UPDATE ThirdPlatformManagement SET SessionKeyExpireTime = '{DateTime.Now.AddMinutes(2):yyyy-MM-dd HH:mm:ss}'");
            var old = Row();
            Assert.NotNull(new ApiEncryptClient(Customer).Decrypt("3700000001"));
            var renewed = Row();
            Assert.NotEqual(old.SessionKey, renewed.SessionKey);
            Assert.NotEqual(Decode(old.RefreshKey), Decode(renewed.RefreshKey));
            Assert.True(renewed.SessionKeyExpireTime > DateTime.Now.AddMinutes(110) && renewed.RefreshKeyExpireTime > DateTime.Now.AddDays(360));
            Assert.NotNull(new ApiEncryptClient(PlainKeys()).Decrypt("3700000001"));
        }

        [Fact]
        public void PlainKeysWithoutAutoIdNeedNoRowAndNoRenewal()
        {
            var apiInfo = PlainKeys();
            apiInfo.SessionKeyExpireTime = DateTime.MinValue;
            const string renewalCount = "SELECT COUNT(*) FROM ApiCallLog WHERE Method = 'refresh_token'";
            var renewals = StandIn.Sql(renewalCount);
            Assert.Equal("张三", new ApiEncryptClient(apiInfo).Decrypt("3700000002").ReceiverName);
            // An unchanged count shows that no refresh_token call was logged, even with an expired
            // time.
            Assert.Equal(renewals, StandIn.Sql(renewalCount));
        }

        [Fact]
        public void PlatformErrorCodesGiveNullOrAnEmptyList()
        {
            Assert.Null(new ApiEncryptClient(Customer).Decrypt("9999"));
            Assert.Equal(1L, StandIn.Sql("SELECT COUNT(*) FROM Log WHERE Content LIKE '%9999%'"));
            var apiInfo = PlainKeys();
            apiInfo.SessionKey = "bad";
            Assert.Empty(new ApiEncryptClient(apiInfo).SearchByReceiver("张三", "13800000001"));
        }

        [Fact]
        public void RenewalErrorKeepsTheOldKeys()
        {
            var old = Row();
            var apiInfo = PlainKeys();
            apiInfo.AutoID = old.AutoID;
            apiInfo.RefreshKey = "bad";
            apiInfo.SessionKeyExpireTime = DateTime.Now;
            new ApiEncryptClient(apiInfo).Decrypt("3700000001");
            var after = Row();
            Assert.Equal((old.SessionKey, old.RefreshKey, old.SessionKeyExpireTime), (after.SessionKey, after.RefreshKey, after.SessionKeyExpireTime));
        }
    }
}
