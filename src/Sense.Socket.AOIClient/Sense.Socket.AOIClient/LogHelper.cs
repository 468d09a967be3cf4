/*
 * Writes diagnostic messages straight to the console.
 */
namespace Sense.Socket.AOIClient
{
    public static class LogHelper
    {
        public static void DebugConsoleOutput(string content)
        {
            Console.WriteLine(content);
        }
    }
}
