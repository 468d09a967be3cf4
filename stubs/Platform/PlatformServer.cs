// Stand-in for the Sense platform server: a TCP pack server on 127.0.0.1 that answers the client's packets
// from the data of seed.json, kept in memory, through the repository classes in Repositories.cs.
using System.Collections;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Sense.Client.Proto;

namespace Sense
{
    public class PlatformServer
    {
        private const int MaxPackSize = 1024 * 1024 * 4 - 1;
        private const int ChunkSize = MaxPackSize - 1000;
        private readonly ConcurrentDictionary<TcpClient, string> _clients = new ConcurrentDictionary<TcpClient, string>();
        private readonly ConcurrentDictionary<string, MemoryStream> _files = new ConcurrentDictionary<string, MemoryStream>();
        private TcpListener? _listener;

        public PlatformServer(string seedPath)
        {
            PlatformData.Load(seedPath);
        }

        public void Start(ushort port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _listener = listener;
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener?.Stop();
            foreach (var tcp in _clients.Keys)
                tcp.Close();
        }

        public void SendSystem(string command)
        {
            foreach (var tcp in _clients.Keys)
            {
                var packet = new ResponsePacket { PacketType = PacketType.System, IsSuccess = true };
                packet.ResponseDatas.Add(Any.Pack(new SystemParam { Command = command }));
                Send(tcp, packet);
            }
            Console.WriteLine($"System {command}: 已发送给{_clients.Count}个客户端");
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var tcp = listener.AcceptTcpClient();
                    _clients[tcp] = "";
                    new Thread(() => Receive(tcp)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }

        private void Receive(TcpClient tcp)
        {
            try
            {
                var stream = tcp.GetStream();
                var header = new byte[4];
                while (true)
                {
                    stream.ReadExactly(header);
                    var body = new byte[BitConverter.ToUInt32(header) & 0x3FFFFF];
                    stream.ReadExactly(body);
                    Handle(tcp, RequestPacket.Parser.ParseFrom(body));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidProtocolBufferException)
            {
            }
            _clients.TryRemove(tcp, out _);
            tcp.Close();
        }

        private void Handle(TcpClient tcp, RequestPacket packet)
        {
            switch (packet.PacketType)
            {
                case PacketType.Heartbeat:
                    _clients[tcp] = packet.Mark;
                    Send(tcp, new ResponsePacket { PacketType = PacketType.Heartbeat, IsSuccess = true });
                    break;
                case PacketType.Request:
                case PacketType.Modify:
                    var call = packet.RequestData.Unpack<CallMethodParam>();
                    var response = Call(call);
                    response.Id = packet.Id;
                    Console.WriteLine($"{call.ClassName}.{call.MethodName}: {(response.IsSuccess ? "成功" : "失败," + response.ErrorInfo)}, {response.ResponseDatas.Count}项");
                    Send(tcp, response);
                    break;
                case PacketType.BigPackage:
                    var file = packet.RequestData.Unpack<FileParam>();
                    var content = _files.GetOrAdd(file.FileId, _ => new MemoryStream());
                    file.Content.WriteTo(content);
                    if (content.Length < file.Lenght)
                        break;
                    _files.TryRemove(file.FileId, out _);
                    var whole = content.ToArray();
                    if (Md5(whole) == file.Md5)
                        Handle(tcp, RequestPacket.Parser.ParseFrom(whole));
                    else
                        Console.WriteLine($"BigPackage {file.FileId}: Md5校验失败");
                    break;
            }
        }

        private static ResponsePacket Call(CallMethodParam call)
        {
            var response = new ResponsePacket { PacketType = PacketType.Join };
            try
            {
                var method = typeof(PlatformServer).Assembly.GetType("Sense." + call.ClassName)?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == call.MethodName && m.GetParameters().Length == call.Params.Count)
                    ?? throw new MissingMethodException($"未找到方法{call.ClassName}.{call.MethodName}");
                var args = method.GetParameters().Select((p, i) => Convert(call.Params[i], p.ParameterType)).ToArray();
                object? result;
                lock (PlatformData.Lock)
                {
                    result = method.Invoke(null, args);
                }
                response.IsSuccess = result as bool? ?? true;
                if (result is IEnumerable items)
                    response.ResponseDatas.AddRange(items.Cast<IMessage>().Select(Any.Pack));
                else if (!response.IsSuccess)
                    response.ErrorInfo = "未找到匹配的数据";
            }
            catch (Exception e)
            {
                response.IsSuccess = false;
                response.ErrorInfo = (e as TargetInvocationException)?.InnerException?.Message ?? e.Message;
            }
            return response;
        }

        private static object Convert(MethodParam param, System.Type type)
        {
            switch (param.Type)
            {
                case ParamType.Guid:
                    return Guid.Parse(param.Value);
                case ParamType.Int:
                    return int.Parse(param.Value);
                case ParamType.Custom:
                    var parser = (MessageParser)typeof(PacketType).Assembly.GetType("Sense.Client.Proto." + param.CustomTypeName)!.GetProperty("Parser")!.GetValue(null)!;
                    var messages = param.CustomTypeValue.Select(parser.ParseFrom).ToList();
                    if (!type.IsGenericType)
                        return messages.First();
                    var list = (IList)Activator.CreateInstance(type)!;
                    messages.ForEach(m => list.Add(m));
                    return list;
                default:
                    return param.IsRepeated ? JsonSerializer.Deserialize<List<string>>(param.Value)! : param.Value;
            }
        }

        private static void Send(TcpClient tcp, ResponsePacket packet)
        {
            var data = packet.ToByteArray();
            if (data.Length <= MaxPackSize)
            {
                WritePack(tcp, data);
                return;
            }
            var fileId = Guid.NewGuid().ToString();
            var md5 = Md5(data);
            for (int offset = 0; offset < data.Length; offset += ChunkSize)
            {
                var chunk = new ResponsePacket { PacketType = PacketType.BigPackage, IsSuccess = true };
                chunk.ResponseDatas.Add(Any.Pack(new FileParam
                {
                    FileId = fileId,
                    Lenght = data.Length,
                    Md5 = md5,
                    Content = ByteString.CopyFrom(data, offset, Math.Min(ChunkSize, data.Length - offset))
                }));
                WritePack(tcp, chunk.ToByteArray());
            }
        }

        private static void WritePack(TcpClient tcp, byte[] body)
        {
            try
            {
                lock (tcp)
                {
                    var stream = tcp.GetStream();
                    stream.Write(BitConverter.GetBytes(body.Length));
                    stream.Write(body);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
        }

        private static string Md5(byte[] data)
        {
            return BitConverter.ToString(MD5.HashData(data));
        }
    }
}
