// Stand-in for the Sense platform server: `Platform [port] [seed.json]`; typed `restart` or `stop` is sent to every client.
using System.Text.Json;

namespace Sense
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            var port = args.Length > 0
                ? ushort.Parse(args[0])
                : JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsetting.json"))).RootElement.GetProperty("Port").GetUInt16();
            var server = new PlatformServer(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "seed.json"));
            server.Start(port);
            Console.WriteLine($"平台服务已启动 127.0.0.1:{port}");
            while (Console.ReadLine() is string line)
            {
                if (line == "restart" || line == "stop")
                    server.SendSystem(line);
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
