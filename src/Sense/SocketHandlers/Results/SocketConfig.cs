namespace Sense.Socket.AOIClient
{
    /// <summary>
    /// Socket endpoint settings. Using ushort keeps Port within 0–65535.
    /// </summary>
    public class SocketConfig
    {
        /// <summary>
        /// IP地址
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// 端口
        /// </summary>
        public ushort Port { get; set; }
    }
}
