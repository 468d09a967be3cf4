// Stand-in for the HPSocket.Net package (not served here): only what PlatformSocketClient uses.
// Real TCP with pack framing: a 4-byte little-endian header (low 22 bits: body length, high 10 bits: PackHeaderFlag), then the body.
using System.Net.Sockets;

namespace HPSocket
{
    public enum HandleResult
    {
        Ok,
        Ignore,
        Error
    }

    public enum SocketOperation
    {
        Unknown,
        Connect,
        Send,
        Receive,
        Close
    }

    public interface IClient
    {
        string Address { get; set; }
        ushort Port { get; set; }
        bool HasStarted { get; }
        bool IsConnected { get; }
        bool Connect();
        bool Send(byte[] data, int length);
        bool Stop();
        bool Wait(int milliseconds);
    }
}

namespace HPSocket.Tcp
{
    public interface ITcpPackClient : IClient
    {
        uint SocketBufferSize { get; set; }
        uint MaxPackSize { get; set; }
        bool Async { get; set; }
        ushort PackHeaderFlag { get; set; }
        event Func<IClient, IntPtr, HandleResult>? OnPrepareConnect;
        event Func<IClient, HandleResult>? OnConnect;
        event Func<IClient, byte[], HandleResult>? OnReceive;
        event Func<IClient, SocketOperation, int, HandleResult>? OnClose;
    }

    public class TcpPackClient : ITcpPackClient
    {
        private readonly object _sendLock = new object();
        private readonly ManualResetEventSlim _stopped = new ManualResetEventSlim(true);
        private TcpClient? _tcp;
        private Thread? _receiveThread;

        public string Address { get; set; } = "127.0.0.1";
        public ushort Port { get; set; }
        public uint SocketBufferSize { get; set; }
        public uint MaxPackSize { get; set; } = 0x3FFFFF;
        public bool Async { get; set; }
        public ushort PackHeaderFlag { get; set; }
        public bool HasStarted { get; private set; }
        public bool IsConnected => HasStarted && _tcp?.Connected == true;

        public event Func<IClient, IntPtr, HandleResult>? OnPrepareConnect;
        public event Func<IClient, HandleResult>? OnConnect;
        public event Func<IClient, byte[], HandleResult>? OnReceive;
        public event Func<IClient, SocketOperation, int, HandleResult>? OnClose;

        public bool Connect()
        {
            if (HasStarted)
                return false;
            var tcp = new TcpClient { ReceiveBufferSize = (int)SocketBufferSize, SendBufferSize = (int)SocketBufferSize };
            OnPrepareConnect?.Invoke(this, tcp.Client.Handle);
            try
            {
                tcp.Connect(Address, Port);
            }
            catch (SocketException)
            {
                tcp.Dispose();
                return false;
            }
            _tcp = tcp;
            _stopped.Reset();
            HasStarted = true;
            OnConnect?.Invoke(this);
            _receiveThread = new Thread(() => ReceiveLoop(tcp)) { IsBackground = true };
            _receiveThread.Start();
            return true;
        }

        public bool Send(byte[] data, int length)
        {
            if (!IsConnected || length > MaxPackSize)
                return false;
            var pack = new byte[length + 4];
            BitConverter.TryWriteBytes(pack, (uint)length | ((uint)PackHeaderFlag << 22));
            Array.Copy(data, 0, pack, 4, length);
            try
            {
                lock (_sendLock)
                {
                    _tcp!.GetStream().Write(pack, 0, pack.Length);
                }
                return true;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                return false;
            }
        }

        public bool Stop()
        {
            if (!HasStarted)
                return false;
            HasStarted = false;
            _tcp?.Close();
            if (_receiveThread != null && _receiveThread != Thread.CurrentThread)
                _receiveThread.Join();
            _stopped.Set();
            return true;
        }

        public bool Wait(int milliseconds)
        {
            return _stopped.Wait(milliseconds);
        }

        private void ReceiveLoop(TcpClient tcp)
        {
            var operation = SocketOperation.Close;
            try
            {
                var stream = tcp.GetStream();
                var header = new byte[4];
                while (true)
                {
                    stream.ReadExactly(header);
                    var value = BitConverter.ToUInt32(header);
                    if ((value & 0x3FFFFF) > MaxPackSize || value >> 22 != PackHeaderFlag)
                        break;
                    var body = new byte[value & 0x3FFFFF];
                    stream.ReadExactly(body);
                    // The HandleResult returned by OnReceive is ignored in this stub, unlike
                    // HPSocket, where returning Error from a receive handler closes the
                    // connection.
                    OnReceive?.Invoke(this, body);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                operation = SocketOperation.Receive;
            }
            tcp.Close();
            // OnClose always gets error code 0 in this stub, whereas HPSocket passes the socket
            // error code of the failed operation.
            OnClose?.Invoke(this, operation, 0);
            if (_tcp == tcp)
            {
                HasStarted = false;
                _stopped.Set();
            }
        }
    }
}
