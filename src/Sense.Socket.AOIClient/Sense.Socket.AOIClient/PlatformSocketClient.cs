/*
 * Runs one shared TCP pack client to a platform server. Init reads the address and port from
 * appsetting.json and builds the client and a heartbeat timer. It must run before Start, which
 * connects, sends a join heartbeat and then blocks until cancelled. Send wraps messages in a
 * RequestPacket and splits oversized packets into BigPackage chunks carrying an MD5. OnProcessPack
 * reassembles chunks, records heartbeat replies, runs restart or stop commands and stores join and
 * string-data responses by id. The timer measures time since the last heartbeat reply to trigger
 * reconnection.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using HPSocket;
using HPSocket.Tcp;
using Newtonsoft.Json;
using Sense.Client.Proto;
using Sense.Socket.AOIClient.DataService;
using SqlSugar;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using Timer = System.Timers.Timer;
using System.IO;

namespace Sense.Socket.AOIClient
{
    public class PlatformSocketClient
    {
        /// <summary>
        /// Static; set when Start connects and on each Heartbeat response, and read by the timer to
        /// detect silence.
        /// </summary>
        private static DateTime LastKeepAliveTime = new DateTime();
        private string _groupName;
        private Timer _timer;

        private string _ipAddress;
        private ushort _port;
        private CancellationTokenSource _cancellationTokenSource;

        public static PlatformSocketClient Instance => _client;

        private static PlatformSocketClient _client = new PlatformSocketClient();

        public ITcpPackClient Client { get; private set; }

        /// <summary>
        /// Holds Join and SaveStringData responses keyed by packet Id; TryAdd keeps the first
        /// response for a repeated Id.
        /// </summary>
        public ConcurrentDictionary<string, ResponsePacket> MapDatas = new ConcurrentDictionary<string, ResponsePacket>();
        /// <summary>
        /// Partial incoming BigPackage payloads keyed by FileId, kept until their length and hash
        /// check out.
        /// </summary>
        private ConcurrentDictionary<string, LargeFileInfo> _chunkedFileDic = new ConcurrentDictionary<string, LargeFileInfo>();

        /// <summary>
        /// These defaults are replaced in Init with 2 retries, a 5000 ms gap and a 20000 ms
        /// heartbeat.
        /// </summary>
        private int _retryNum = 3;
        private int _retryGapTime = 5000;
        private int _heartbeatGapTime = 30000;

        #region 单例模式

        /// <summary>
        /// Private, so the instance created in _client and exposed through Instance is the one
        /// callers use.
        /// </summary>
        private PlatformSocketClient()
        {

        }

        #endregion

        public void Init(string name = "AOI")
        {
            // Init requires the config file in the application base directory; if it is missing,
            // Init throws before changing any field.
            var servicJson = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsetting.json");
            if (!File.Exists(servicJson))
                throw new Exception("未找到文件路径:" + servicJson);
            SocketConfig jsonData = JsonConvert.DeserializeObject<SocketConfig>(File.ReadAllText(servicJson, Encoding.UTF8));
            _cancellationTokenSource = new CancellationTokenSource();
            _retryNum = 2;
            _retryGapTime = 5000;
            _groupName = name;
            _heartbeatGapTime = 20000;

            _ipAddress = jsonData.Address;
            _port = jsonData.Port;

            // MaxPackSize is one below the 4 MB buffer, and Send compares packet sizes against it
            // to decide whether to chunk.
            var client = new TcpPackClient()
            {
                SocketBufferSize = 1024 * 1024 * 4,
                MaxPackSize = 1024 * 1024 * 4 - 1,
                Async = true,
                Address = jsonData.Address,
                Port = jsonData.Port,
                PackHeaderFlag = 0
            };

            this.Client = client;
            // The client and timer are new objects on each call, so each handler ends up attached
            // once, including after Restart calls Init again.
            this.Client.OnReceive -= OnReceive;
            this.Client.OnConnect -= OnConnect;
            this.Client.OnPrepareConnect -= OnPrepareConnect;
            this.Client.OnClose -= OnClose;

            this.Client.OnPrepareConnect += OnPrepareConnect;
            this.Client.OnConnect += OnConnect;
            this.Client.OnReceive += OnReceive;
            this.Client.OnClose += OnClose;
            _timer = new Timer(_heartbeatGapTime);
            _timer.Elapsed -= ElapsedEventHandler;
            _timer.Elapsed += ElapsedEventHandler;

            // The SQLite setup runs only when local.db already exists next to the executable;
            // otherwise Init skips it.
            var dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "local.db");
            if (File.Exists(dbPath))
            {
                DBContext.Init(DbType.Sqlite, "Data Source=" + dbPath + ";Cache=Shared");
                new CodeFirstCommand(DbType.Sqlite, "Data Source=" + dbPath + ";Cache=Shared").Init();
            }
        }

        #region Method

        /// <summary>
        /// Blocks the calling thread. After a successful connect it sends the join heartbeat,
        /// starts the timer and loops until the token is cancelled. If the first connect fails, it
        /// only logs and returns, and the timer is not started.
        /// </summary>
        public void Start()
        {
            if (!Client.Connect())
            {
                LogHelper.DebugConsoleOutput("第一次注册连接失败");
            }
            else
            {
                Join();
                LastKeepAliveTime = DateTime.Now;
                _timer.Start();

                while (true)
                {
                    if (_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        break;
                    }
                    // Wait(-1) blocks on the client with no timeout. The following wait spaces
                    // loop passes by the retry gap and returns early once the token is cancelled.
                    Client.Wait(-1);
                    _cancellationTokenSource.Token.WaitHandle.WaitOne(_retryGapTime);
                }
            }
        }

        /// <summary>
        /// Connects without starting the timer or sending a join. The string is empty on success
        /// and otherwise gives a reason; an exception becomes a false result.
        /// </summary>
        public (bool, string) TryConnect()
        {
            try
            {
                var b = Client.Connect();
                if (b)
                {
                    // Connect returned true, but the result reports IsConnected as read at this
                    // point.
                    return (Client.IsConnected, "");
                }
                else
                {
                    return (false, "连接失败");
                }
            }
            catch (Exception ex)
            {
                return (false, "连接异常," + ex.Message);
            }
        }

        /// <summary>
        /// Announces this client with a Heartbeat packet marked by the group name. Unlike Send, it
        /// has no null or started check and no chunking.
        /// </summary>
        public void Join()
        {
            var packet = new RequestPacket()
            {
                Mark = _groupName,
                PacketType = PacketType.Heartbeat
            };

            var requestData = packet.ToByteArray();
            var size = requestData.Length;
            Client.Send(requestData, size);
        }

        /// <summary>
        /// With _retryNum 2, the loop runs for i from 1 to 4. Each pass sends a heartbeat and
        /// returns if Send succeeds. From i = 2 on, a failed send stops and reconnects the client,
        /// ending the loop if it is connected 500 ms later. Otherwise the pass sleeps 5000 ms and
        /// tries again.
        /// </summary>
        private void RetryOffline()
        {
            int i = 1;
            while (i < _retryNum + 3)
            {
                LogHelper.DebugConsoleOutput($"心跳包机制第{i}次连断线重试");
                // Send returns false while the client is not started, so after a failed reconnect
                // the later passes go straight to reconnecting.
                bool success = Send(PacketType.Heartbeat, null);
                if (success)
                {
                    return;
                }
                else
                {
                    LogHelper.DebugConsoleOutput($"心跳包机制第{i}次连断线重试已失败");
                }

                if (i >= _retryNum)
                {
                    LogHelper.DebugConsoleOutput($"心跳包机制已超出规定次数{_retryNum}次,断开连接进行重连");
                    Client.Stop();
                    if (Client.Connect())
                    {
                        Thread.Sleep(500);
                        if (Client.IsConnected)
                        {
                            LogHelper.DebugConsoleOutput($"心跳包机制断线重连成功");
                            break;
                        }
                    }
                    LogHelper.DebugConsoleOutput($"心跳包机制断开连接进行重连失败");
                }
                Thread.Sleep(_retryGapTime);
                i++;
            }
        }

        /// <summary>
        /// Packs data into Any so the receiver can unpack it by type; null data leaves RequestData
        /// empty. Returns false if Init has not run or the client has not started.
        /// </summary>
        public bool Send(PacketType type, IMessage? data,string id="")
        {
            if (Client == null || !Client.HasStarted) { return false; }
            var packet = new RequestPacket()
            {
                PacketType = type,
                Mark = _groupName,
                Id = id
            };
            if (data != null)
                packet.RequestData = Any.Pack(data);

            var requestData = packet.ToByteArray();

            var size = requestData.Length;
            // A packet below MaxPackSize goes out in one send. A larger one is chunked, and true
            // is returned whatever the individual chunk sends report.
            if (size < Client.MaxPackSize)
            {
                return Client.Send(requestData, size);
            }
            else
            {
                SendChunkedPackage(requestData);
                return true;
            }
        }

        #endregion

        #region Event

        /// <summary>
        /// The counter lets a tick that arrives while another is still inside skip the check; the
        /// finally resets it to 0. Exceptions are swallowed here, so none leaves the handler.
        /// </summary>
        private void ElapsedEventHandler(object? sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                if (Interlocked.Increment(ref _counter) == 1)
                {
                    if (Client.HasStarted && Client.IsConnected)
                    {
                        LogHelper.DebugConsoleOutput("发送心跳包,当前最后消息时间:" + LastKeepAliveTime.ToString("HH:mm:ss"));
                        Send(PacketType.Heartbeat, null);

                        // With a 20000 ms interval, more than 40000 ms since the last heartbeat
                        // reply starts the reconnect loop, even though a heartbeat was just sent.
                        if ((DateTime.Now - LastKeepAliveTime).TotalMilliseconds > _heartbeatGapTime*2)
                        {
                            LogHelper.DebugConsoleOutput("心跳包检测超时，进行重连");
                            RetryOffline();
                        }

                    }
                    else
                    {
                        RetryOffline();
                    }
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                Interlocked.Exchange(ref _counter, 0);
            }

        }

        HandleResult OnPrepareConnect(IClient sender, IntPtr socket)
        {
            LogHelper.DebugConsoleOutput($"待连接服务器{sender.Address}:{sender.Port}");
            return HandleResult.Ok;
        }

        HandleResult OnConnect(IClient sender)
        {
            LogHelper.DebugConsoleOutput($"连接服务器{sender.Address}:{sender.Port}");
            return HandleResult.Ok;
        }

        HandleResult OnReceive(IClient sender, byte[] data)
        {
            LogHelper.DebugConsoleOutput($"接受服务器{sender.Address}:{sender.Port}的数据");
            return OnProcessPack(data);
        }

        HandleResult OnClose(IClient sender, SocketOperation socketOperation, int errorCode)
        {
            LogHelper.DebugConsoleOutput("关闭客户端");

            return HandleResult.Ok;
        }

        int _counter = 0;
        /// <summary>
        /// Parses one pack as a ResponsePacket. Any exception, including a failed parse, is
        /// swallowed, and Ok is still returned.
        /// </summary>
        HandleResult OnProcessPack(byte[] data)
        {
            HandleResult result = HandleResult.Ok;
            try
            {
                var responsePacket = new MessageParser<ResponsePacket>(() => new ResponsePacket()).ParseFrom(data);
                // A BigPackage chunk that does not complete its payload ends processing here. When
                // it does complete, responsePacket becomes the reassembled inner packet and is
                // dispatched by its own type.
                if (responsePacket.PacketType == PacketType.BigPackage && !TryGetAllChunkedData(ref responsePacket))
                    return result;
                switch (responsePacket.PacketType)
                {
                    case PacketType.Heartbeat:
                        LastKeepAliveTime = DateTime.Now;
                        break;

                    case PacketType.System:
                        // Only the first ResponseDatas entry is read, as a SystemParam; commands
                        // other than restart and stop are ignored.
                        var param = responsePacket.ResponseDatas.Select(i => i.Unpack<SystemParam>()).FirstOrDefault();
                        if (param != null)
                        {
                            switch (param.Command)
                            {
                                case "restart":
                                    // Restart runs on the receiving thread and ends by calling
                                    // Start, so this call blocks there until the new token is
                                    // cancelled or the new connect fails.
                                    Restart();
                                    break;
                                case "stop":
                                    Stop();
                                    break;
                            }
                        }
                        break;

                    case PacketType.Join:
                    case PacketType.SaveStringData:
                        MapDatas.TryAdd(responsePacket.Id, responsePacket);
                        break;
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        #endregion

        #region 程序指令操作

        /// <summary>
        /// Each chunk is appended at the current Index, so chunks must arrive in order. The first
        /// chunk for a FileId creates the entry from its total length and MD5. The entry is removed
        /// only once IsSuccess holds, and the full bytes are then parsed as a ResponsePacket.
        /// </summary>
        bool TryGetAllChunkedData(ref ResponsePacket packet)
        {
            var param = packet.ResponseDatas.Select(i => i.Unpack<FileParam>()).FirstOrDefault();
            if (_chunkedFileDic.TryGetValue(param.FileId, out LargeFileInfo info))
            {
                // AddOffestByte throws when a chunk exceeds the remaining length; OnProcessPack
                // catches that, and the chunk is not stored.
                info.AddOffestByte(param.Content.ToByteArray());
            }
            else
            {
                info = new LargeFileInfo(param);
                info.AddOffestByte(param.Content.ToByteArray());
                _chunkedFileDic.TryAdd(param.FileId, info);
            }
            if (info.IsSuccess())
            {
                _chunkedFileDic.TryRemove(param.FileId, out _);
                packet = new MessageParser<ResponsePacket>(() => new ResponsePacket()).ParseFrom(info.Datas);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stops the current timer, client and token before Init replaces them and Start connects
        /// again.
        /// </summary>
        private void Restart()
        {
            _timer.Stop();
            _timer.Dispose();
            Client.Stop();
            _cancellationTokenSource.Cancel();
            Init("AOI");
            Start();
        }

        /// <summary>
        /// Afterwards Init must run again before Start, since the timer is disposed and the token
        /// cancelled.
        /// </summary>
        private void Stop()
        {
            _timer.Stop();
            _timer.Dispose();
            _cancellationTokenSource.Cancel();
            Client.Stop();
        }

        #endregion

        #region Chunked

        void SendChunkedPackage(byte[] content)
        {
            // The chunk size is MaxPackSize minus 1000, leaving room for the RequestPacket and
            // FileParam wrapping. With the 4194303 limit that is 4193303, so a 10000000-byte
            // packet gives len 1613394 and count 3, with chunks at offsets 0, 4193303 and 8386606
            // and the last shrunk to 1613394. An exact multiple leaves len 0 and every chunk full.
            int chunkedSize = Convert.ToInt32(Client.MaxPackSize - 1000);
            var len = content.Length % chunkedSize;
            var count = (content.Length / chunkedSize) + (len == 0 ? 0 : 1);
            var md5 = MD5Helper.GetMD5Hash(content);
            // Every chunk carries the same new FileId, plus the total length and the MD5 of the
            // whole packet. The receiver uses these to group the chunks, size the buffer and
            // verify the result.
            var fileId = Guid.NewGuid().ToString();
            for (int i = 0; i < count; i++)
            {
                var offest = i * chunkedSize;
                if (content.Length - offest < chunkedSize)
                {
                    chunkedSize = len;
                }
                var bites = ByteString.CopyFrom(content, offest, chunkedSize);
                var packet = new RequestPacket()
                {
                    PacketType = PacketType.BigPackage,
                    RequestData = Any.Pack(new FileParam()
                    {
                        FileId = fileId,
                        Lenght = content.Length,
                        Md5 = md5,
                        Content = bites
                    })
                };
                var sendData = packet.ToByteArray();
                Client.Send(sendData, sendData.Length);
            }


        }

        #endregion
    }
}
