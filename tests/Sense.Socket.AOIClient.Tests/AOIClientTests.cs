/*
 * Runs the AOI client's platform calls end to end against the in-process PlatformServer, which
 * PlatformFixture starts once for the class on the port read from appsetting.json, with the data
 * of seed.json. Every test shares the PlatformSocketClient singleton. The constructor starts it on
 * a background thread only while it is not connected, so tests that stop it leave the restart to
 * the next test's constructor. Private client state is read and set through Field, and
 * asynchronous effects are polled with WaitFor. Tests share the singleton, the server's static
 * PlatformData, Console.Out and local.db, and several change them, so parallel runs are switched
 * off for the assembly.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Sense.Client.Proto;
using Sense.Socket.AOIClient.DataService;
using SqlSugar;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sense.Socket.AOIClient.Tests
{
    /// <summary>
    /// xUnit creates this once for AOIClientTests, so the server, and the data it loaded from
    /// seed.json, live for every test in the class.
    /// </summary>
    public class PlatformFixture
    {
        public PlatformFixture()
        {
            Port = JsonConvert.DeserializeObject<SocketConfig>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsetting.json")))!.Port;
            Server = new PlatformServer(Path.Combine(AppContext.BaseDirectory, "seed.json"));
            // Listens on loopback only; if the port is already taken, TcpListener.Start throws and
            // every test in the class fails at fixture creation.
            Server.Start(Port);
        }

        public PlatformServer Server { get; }
        public ushort Port { get; }
    }

    public class AOIClientTests : IClassFixture<PlatformFixture>
    {
        /// <summary>
        /// Material ids compared as strings with the MaterialId fields the platform returns, so
        /// they must be written exactly as the seed data stores them.
        /// </summary>
        private const string MaterialA = "b540b828-2771-11ed-9e83-7486e2299457";
        private const string MaterialB = "be20e447-d299-11ec-9096-34735aab95c2";
        /// <summary>
        /// Connection string to local.db in the output folder; Import tests count rows through it
        /// directly, and the last test re-initialises DBContext with it in its finally block.
        /// </summary>
        private static readonly string LocalDb = "Data Source=" + Path.Combine(AppContext.BaseDirectory, "local.db") + ";Cache=Shared";
        private readonly PlatformFixture _platform;

        public AOIClientTests(PlatformFixture platform)
        {
            _platform = platform;
            // Also true when Client.Client is still null; after a test has stopped the client, a
            // new start thread replaces _start.
            if (Client.Client?.IsConnected != true)
            {
                Client.Init("AOI");
                _start = new Thread(Client.Start) { IsBackground = true };
                _start.Start();
                // The WaitFor result is ignored, so if the timer never gets enabled the
                // constructor still returns after 15 seconds and the test runs anyway.
                WaitFor(() => ((System.Timers.Timer)Field("_timer").GetValue(Client)!).Enabled);
            }
        }

        /// <summary>
        /// Static because xUnit builds a new test-class instance per test, while the start thread
        /// outlives them; tests check IsAlive on it.
        /// </summary>
        private static Thread? _start;

        private static PlatformSocketClient Client => PlatformSocketClient.Instance;

        /// <summary>
        /// Covers instance and static non-public fields; a name that is not found gives null, and
        /// the null-forgiving operator lets that surface as a NullReferenceException at first use.
        /// </summary>
        private static FieldInfo Field(string name) => typeof(PlatformSocketClient).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!;

        /// <summary>
        /// Polls every 50 ms for up to 15 seconds, then evaluates the condition once more so the
        /// result reflects the state at the end; a condition that turns true after 2 seconds
        /// returns true after about 2 seconds.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            var end = DateTime.Now.AddSeconds(15);
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(50);
            return condition();
        }

        [Fact]
        public void Start_JoinsWithHeartbeatAndReconnectsAfterPlatformWentAway()
        {
            Assert.Equal(_platform.Port, Client.Client.Port);
            // A static field, so the target is null; MinValue guarantees the later check can only
            // pass once a heartbeat reply has updated it.
            Field("LastKeepAliveTime").SetValue(null, DateTime.MinValue);
            Client.Join();
            // Passes only if the time was refreshed within the last 5 seconds, meaning the Join
            // heartbeat got the server's Heartbeat response.
            Assert.True(WaitFor(() => (DateTime)Field("LastKeepAliveTime").GetValue(null)! > DateTime.Now.AddSeconds(-5)));

            var timer = (System.Timers.Timer)Field("_timer").GetValue(Client)!;
            // Shortens the retry gap and the timer interval so reconnection happens within
            // WaitFor's 15 seconds; the finally block puts the interval back to 20000.
            Field("_retryGapTime").SetValue(Client, 100);
            timer.Interval = 200;
            var console = Console.Out;
            var output = new StringWriter();
            // A synchronized writer serialises writes from the client's threads; its methods lock
            // on the wrapper itself, which is why the check below locks on log before reading
            // output.
            var log = TextWriter.Synchronized(output);
            Console.SetOut(log);
            try
            {
                // Closes the listener and every accepted socket, so the client sees its connection
                // drop; the same server object then listens again on the same port.
                _platform.Server.Stop();
                Assert.True(WaitFor(() => !Client.Client.IsConnected));
                var cpu = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime;
                Thread.Sleep(1000);
                // Less than 500 ms of process CPU over one idle second shows the client is not
                // spinning while the platform is away.
                Assert.True(System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime - cpu < TimeSpan.FromMilliseconds(500));
                _platform.Server.Start(_platform.Port);
                Assert.True(WaitFor(() =>
                {
                    lock (log)
                        return output.ToString().Contains("心跳包机制断线重连成功");
                }));
                // A real request after reconnection proves calls work on the new connection, not
                // only heartbeats.
                Assert.True(Client.GetMaterialByName("料型A").IsSuccess);
                Assert.True(_start!.IsAlive);
            }
            finally
            {
                timer.Interval = 20000;
                Console.SetOut(console);
            }
        }

        [Fact]
        public void PlatformCommands_RestartReconnectsAndStopStops()
        {
            // Keeps the old client object so a reconnect can be recognised as a new instance.
            var before = Client.Client;
            _platform.Server.SendSystem("restart");
            // The server sends the System packet to every connected client; a restart must replace
            // Client.Client with a connected one.
            Assert.True(WaitFor(() => Client.Client != before && Client.Client.IsConnected));
            _platform.Server.SendSystem("stop");
            // The stop command leaves the client stopped and ends the start thread; the next
            // test's constructor starts it again because IsConnected is false.
            Assert.True(WaitFor(() => !Client.Client.HasStarted));
            Assert.True(WaitFor(() => !_start!.IsAlive));
        }

        [Fact]
        public void Materials_AllByNameAndOperator()
        {
            Assert.Equal(new[] { "料型A", "料型B" }, Client.GetAllMaterial().Datas.Select(i => i.MaterialName));
            Assert.Equal(MaterialA, Client.GetMaterialByName("料型A").Datas.Single().MaterialId);

            var console = Console.Out;
            var output = new StringWriter();
            // An Operator.json in the working directory makes GetAllMaterial use the operator
            // call; the server runs in this process and logs each call to Console, so the captured
            // output shows which repository method was reached.
            File.WriteAllText("Operator.json", "{}");
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                Assert.Equal(2, Client.GetAllMaterial().Datas.Count);
            }
            finally
            {
                Console.SetOut(console);
                File.Delete("Operator.json");
            }
            Assert.Contains("MaterialTypeRepository.GetOperator", output.ToString());
        }

        [Fact]
        public void MaterialParams_ByMaterialParamIdAndParamName()
        {
            Assert.Equal(new[] { "AiId", "Thickness" }, Client.GetMaterialParamByMaterialId(MaterialA).Datas.Select(i => i.ParamName));
            Assert.Equal("Thickness", Client.GetMaterialParamByParamId("0e8a1c01-0000-4000-8000-000000000002").Datas.Single().ParamName);
            Assert.Equal("AI002", Client.GetMaterialParamByParamName(MaterialB, "AiId").Datas.Single().ParamValue);
        }

        [Fact]
        public void MaterialItems_ByMaterial()
        {
            Assert.Single(Client.GetBinConvertItemByMaterialId(MaterialA).Datas);
            Assert.Single(Client.GetBinFixItemByMaterialId(MaterialA).Datas);
            Assert.Equal(2, Client.GetMarkPointItemByMaterialId(MaterialA).Datas.Count);
            Assert.Equal("OCR", Client.GetNgAIItemByMaterialId(MaterialA, "OCR").Datas.Single().Type);
            Assert.Empty(Client.GetBinFixItemByMaterialId(MaterialB).Datas);
        }

        [Fact]
        public void NgTemplates_ByMaterialAndItemsByTemplate()
        {
            var template = Client.GetNgTemplateByMaterialId(MaterialA).Datas.Single();
            Assert.Equal("模板A", template.TemplateName);
            Assert.Equal(new[] { "划伤", "脏污" }, Client.GetNgTemplateByTemplateId(template.TemplateId).Datas.Select(i => i.ItemName));
        }

        [Fact]
        public void ConfigurationOnline_GetByChildNodeAndUpdate()
        {
            Assert.Equal(new[] { "gain" }, Client.GetConfigurationByObjValue("AlgorithmGeneralParam", "light").Datas.Select(i => i.ParamName));
            // With no child node the server matches any ChildNode, so this returns every
            // configuration of MaterialB; the seed holds one.
            var configs = Client.GetConfigurationByObjValue(MaterialB).Datas;
            configs.Single().ParamValue = "64";
            Assert.True(Client.UpdateConfiguration(configs).IsSuccess);
            // The platform replaces the row by ParamId in memory and keeps it for the rest of the
            // run, since seed.json is loaded only when the fixture is built.
            Assert.Equal("64", Client.GetConfigurationByObjValue(MaterialB).Datas.Single().ParamValue);
        }

        [Fact]
        public void BlobConfigs_ByGroupNameAndTag()
        {
            Assert.Equal(new[] { "文件名称1", "region.tif" }, Client.GetBlobConfigByGroupName("产品名称").Datas.Select(i => i.Name));
            // A subgroup filters within the group; without one, rows of every subgroup of 产品名称 are
            // returned.
            Assert.Equal(new[] { "region.tif" }, Client.GetBlobConfigByGroupName("产品名称", "side").Datas.Select(i => i.Name));
            Assert.Equal("<param/>", Client.GetBlobConfigByName("test12", "param21").Datas.Single().Content.ToStringUtf8());
            Assert.Equal("param21", Client.GetBlobConfigByTag("param").Datas.Single().Name);
        }

        [Fact]
        public void BlobConfigs_CopyAddUpdateAndDelete()
        {
            // The server gives each copy a new Guid id, so no copy may keep an id of the seeded
            // rows, which the check below tests by prefix.
            Assert.True(Client.CopyBlobConfig("产品名称", "w9copy").IsSuccess);
            var copies = Client.GetBlobConfigByGroupName("w9copy").Datas;
            Assert.Equal(new[] { "文件名称1", "region.tif" }, copies.Select(i => i.Name));
            Assert.DoesNotContain(copies, i => i.Id.StartsWith("2b7f9e30"));

            Assert.True(Client.AddOrUpdateBlobConfig("a", "xml", "w9", "t", new byte[] { 1 }).IsSuccess);
            // The second call finds the row by group, subgroup and name and replaces it under the
            // old id, so the group still has a single "a".
            Assert.True(Client.AddOrUpdateBlobConfig("a", "xml", "w9", "t", new byte[] { 2 }).IsSuccess);
            Assert.Equal(new byte[] { 2 }, Client.GetBlobConfigByName("w9", "a").Datas.Single().Content.ToByteArray());
            Assert.True(Client.AddBlobConfig("b", "xml", "w9", "t", new byte[] { 3 }).IsSuccess);
            var c = new BlobConfigurationBuf { Id = Guid.NewGuid().ToString(), GroupName = "w9", Name = "c" };
            var d = new BlobConfigurationBuf { Id = Guid.NewGuid().ToString(), GroupName = "w9", Name = "d" };
            Assert.True(Client.AddBlobConfig(new[] { c, d }).IsSuccess);
            // Four rows: a, b, c and d; the group names w9 and w14 keep these tests apart from the
            // seeded groups.
            Assert.Equal(4, Client.GetBlobConfigByGroupName("w9").Datas.Count);

            c.Tag = "one";
            Assert.True(Client.UpdateBlobConfig(c).IsSuccess);
            Assert.Equal("c", Client.GetBlobConfigByTag("one").Datas.Single().Name);
            c.Tag = d.Tag = "many";
            // Batch update replaces each row by Id and fails unless every id is found.
            Assert.True(Client.UpdateBlobConfig(new[] { c, d }).IsSuccess);
            Assert.Equal(new[] { "c", "d" }, Client.GetBlobConfigByTag("many").Datas.Select(i => i.Name));
            // Updates content of every row matching group and name, keeping other fields; b keeps
            // its id for the batch delete below.
            Assert.True(Client.UpdateBlobConfigByName("w9", "b", new byte[] { 9 }).IsSuccess);
            var b = Client.GetBlobConfigByName("w9", "b").Datas.Single();
            Assert.Equal(new byte[] { 9 }, b.Content.ToByteArray());

            Assert.True(Client.DeleteBlobConfigByName("w9", "a").IsSuccess);
            Assert.True(Client.DeleteBlobConfigById(c.Id).IsSuccess);
            Assert.Equal(new[] { "b", "d" }, Client.GetBlobConfigByGroupName("w9").Datas.Select(i => i.Name));
            Assert.True(Client.DeleteBlobConfigById(new[] { b.Id, d.Id }).IsSuccess);
            Assert.Empty(Client.GetBlobConfigByGroupName("w9").Datas);
        }

        [Fact]
        public void PlatformFailures_ReachErrorMsg()
        {
            // The server's delete returns false when nothing matches, and a false bool result
            // becomes IsSuccess false with ErrorInfo "未找到匹配的数据", which the client exposes as
            // ErrorMsg.
            var delete = Client.DeleteBlobConfigByName("w0", "none");
            Assert.False(delete.IsSuccess);
            Assert.Equal("未找到匹配的数据", delete.ErrorMsg);
            // Guid.Parse throws while the server converts the argument, before invoking the
            // method, so the FormatException message itself, which names Guid, becomes the error
            // text.
            var badId = Client.GetMaterialParamByMaterialId("not-a-guid");
            Assert.False(badId.IsSuccess);
            Assert.Contains("Guid", badId.ErrorMsg);
        }

        [Fact]
        public void AOIUploadCompleted_ReachesPlatform()
        {
            Client.AOIUploadCompleted(7);
            // The server runs in this process, so its static CompletedAOIs list can be read
            // directly.
            Assert.Contains(7, PlatformData.CompletedAOIs);
        }

        [Fact]
        public void Import_CopiesPlatformDataToLocalDb()
        {
            Assert.True(Client.ReloadLocalData().IsSuccess);
            using var connection = new SqliteConnection(LocalDb);
            connection.Open();
            var counts = new[] { "MaterialType", "MaterialParam", "NgTemplate", "NgTemplateItem", "Configuration" }.Select(table =>
            {
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT COUNT(*) FROM " + table;
                return (long)command.ExecuteScalar()!;
            });
            // Row counts expected after importing the seed data, table by table in the order
            // listed above.
            Assert.Equal(new long[] { 2, 3, 2, 3, 5 }, counts);
        }

        [Fact]
        public void LocalReads_AfterImport()
        {
            Assert.True(Client.ReloadLocalData().IsSuccess);
            // Passing false reads from local.db; Equivalent is used because the local order is not
            // asserted.
            Assert.Equivalent(new[] { MaterialA, MaterialB }, Client.GetAllMaterial(false).Datas.Select(i => i.MaterialId));
            Assert.Equivalent(new[] { "AiId", "Thickness" }, Client.GetMaterialParamByMaterialId(MaterialA, false).Datas.Select(i => i.ParamName));
            var template = Client.GetNgTemplateByMaterialId(MaterialA, false).Datas.Single();
            Assert.Equivalent(new[] { "划伤", "脏污" }, Client.GetNgTemplateByTemplateId(template.TemplateId, false).Datas.Select(i => i.ItemName));
            Assert.Equal(new[] { "exposure" }, Client.GetConfigurationByObjValue("AlgorithmGeneralParam", "camera", false).Datas.Select(i => i.ParamName));

            // Bad ids fail in the local read with a parse message instead of reaching the
            // database.
            Assert.Equal("materialId解析失败", Client.GetMaterialParamByMaterialId("bad", false).ErrorMsg);
            Assert.Equal("materialId解析失败", Client.GetNgTemplateByMaterialId("bad", false).ErrorMsg);
            Assert.Equal("templateId解析失败", Client.GetNgTemplateByTemplateId("bad", false).ErrorMsg);
        }

        [Fact]
        public void LocalConfigurationUpdate_ChangesRowsAndFailsOnMissingRow()
        {
            Assert.True(Client.ReloadLocalData().IsSuccess);
            var grid = Client.GetConfigurationByObjValue(MaterialA, "grid", false).Datas;
            grid.ForEach(i => i.ParamValue = "7");
            // Both grid rows of MaterialA are changed in one call and read back as "7".
            Assert.True(Client.UpdateConfiguration(grid, false).IsSuccess);
            Assert.Equal(new[] { "7", "7" }, Client.GetConfigurationByObjValue(MaterialA, "grid", false).Datas.Select(i => i.ParamValue));

            // A copy with a fresh ParamId matches no local row, so the update reports "更新失败".
            var missing = new ConfigurationBuf(grid[0]) { ParamId = Guid.NewGuid().ToString() };
            Assert.Equal("更新失败", Client.UpdateConfiguration(new[] { missing }, false).ErrorMsg);
        }

        [Fact]
        public void WithoutReply_CallsTimeOutAndImportKeepsLocalDb()
        {
            Assert.True(Client.ReloadLocalData().IsSuccess);
            // Stops the socket so no reply can arrive; the next test's constructor reconnects
            // because IsConnected is then false.
            Client.Client.Stop();
            // Shortens the reply timeout so each call fails in about 300 ms; the finally block
            // restores 10000.
            PlatformSocketHandler.milliseconds = 300;
            try
            {
                Assert.Equal("任务超时", Client.GetMaterialByName("料型A").ErrorMsg);
                Assert.StartsWith("远程获取数据存在异常", Client.ReloadLocalData().ErrorMsg);
                // The failed remote fetch must leave the previous import in local.db, still two
                // materials.
                Assert.Equal(2, Client.GetAllMaterial(false).Datas.Count);
            }
            finally
            {
                PlatformSocketHandler.milliseconds = 10000;
            }
        }

        [Fact]
        public void ImportFailingOnInsert_RollsBack()
        {
            Assert.True(Client.ReloadLocalData().IsSuccess);
            var id = Guid.NewGuid();
            // Two materials with the same MaterialId make the import fail part way through.
            var data = new ImportDataInfos { MaterialTypes = { new MaterialType { MaterialId = id, MaterialName = "x" }, new MaterialType { MaterialId = id, MaterialName = "x" } } };
            Assert.False(new DBService().ImportLocalData(data).IsSuccess);
            // Still two materials, so the failed import left the earlier imported rows in place.
            Assert.Equal(2, Client.GetAllMaterial(false).Datas.Count);
        }

        [Fact]
        public void PacketsOver4MiB_GoBothWays()
        {
            // 5 MiB is above the 4 MiB − 1 single-pack limit, so the request goes out as
            // BigPackage chunks and the server splits its reply into chunks of 4,193,303 bytes,
            // two for this payload; the fixed seed makes the bytes repeatable.
            var content = new byte[5 * 1024 * 1024];
            new Random(1).NextBytes(content);
            Assert.True(Client.AddOrUpdateBlobConfig("big.bin", "bin", "w14", "big", content).IsSuccess);
            Assert.True(content.AsSpan().SequenceEqual(Client.GetBlobConfigByName("w14", "big.bin").Datas.Single().Content.Span));
        }

        [Fact]
        public void LargeFileInfo_RefusesExtraBytesAndChecksMd5()
        {
            var data = new byte[] { 1, 2, 3 };
            // Lenght is the expected total; IsSuccess needs all 3 bytes and a matching MD5.
            var file = new LargeFileInfo(new FileParam { Lenght = 3, Md5 = MD5Helper.GetMD5Hash(data) });
            file.AddOffestByte(new byte[] { 1, 2 });
            Assert.False(file.IsSuccess());
            // 2 + 2 bytes would exceed the 3 declared, so the add throws, and the next add of 1
            // byte completes the file.
            Assert.Throws<ArgumentOutOfRangeException>(() => file.AddOffestByte(new byte[] { 3, 4 }));
            file.AddOffestByte(new byte[] { 3 });
            Assert.True(file.IsSuccess());

            var wrong = new LargeFileInfo(new FileParam { Lenght = 3, Md5 = "00" });
            wrong.AddOffestByte(data);
            // All bytes are present but the MD5 differs, so the file is refused.
            Assert.False(wrong.IsSuccess());
        }

        [Fact]
        public void LoadData_UploadsStationFilesAsBlobConfigs()
        {
            // The folder is named after MaterialA's AiId parameter; only the .hobj and .xml files
            // are expected to be uploaded, as blob configs of group MaterialA tagged hobj and
            // ProductInfo, and the .txt file is not.
            var directory = Directory.CreateDirectory(Path.Combine(@"D:\workspace\config\config", "AI001")).FullName;
            File.WriteAllText(Path.Combine(directory, "model.hobj"), "hobj");
            File.WriteAllText(Path.Combine(directory, "product.xml"), "<p/>");
            File.WriteAllText(Path.Combine(directory, "notes.txt"), "skip");
            Program.LoadData();
            Assert.Equivalent(new[] { "model.hobj:hobj", "product.xml:ProductInfo" }, Client.GetBlobConfigByGroupName(MaterialA).Datas.Select(i => i.Name + ":" + i.Tag));
        }

        [Fact]
        public void LocalDatabaseSetup_CreatesTablesAndConfiguresClients()
        {
            var path = "Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            Assert.True(new CodeFirstCommand(DbType.Sqlite, path).InitTable(typeof(MaterialType)));
            Assert.True(new CodeFirstCommand(DbType.Sqlite, path).Init());
            var configured = new List<SqlSugarClient>();
            try
            {
                // Clearing _config by reflection puts DBContext back in its uninitialised state
                // for the checks below.
                typeof(DBContext).GetField("_config", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
                Assert.False(DBContext.IsFinishInit);
                // An action registered before Init runs once when Init creates the client, so
                // exactly one client is recorded.
                DBContext.ConfigureClientAction(configured.Add);
                DBContext.Init(new ConnectionConfig { DbType = DbType.Sqlite, ConnectionString = path });
                Assert.True(DBContext.IsFinishInit);
                Assert.Single(configured);
                // Registered after Init, the action runs at once on the existing client, so the
                // count goes to 2, and the next Init raises it to 3.
                DBContext.ConfigureClientAction(configured.Add);
                Assert.Equal(2, configured.Count);
                Assert.True(DBContext.InitTable(typeof(NgTemplate)));
                DBContext.Init(DbType.Sqlite, path);
                Assert.Equal(3, configured.Count);
                Assert.True(new DBService().GetAllMaterials().IsSuccess);
                Assert.Empty(new DBService().GetConfigurationByObjValue("AlgorithmGeneralParam").Datas);
            }
            finally
            {
                // Points DBContext back at local.db so other tests read the imported data.
                DBContext.Init(DbType.Sqlite, LocalDb);
            }
        }
    }
}
