/*
 * Result wrapper with IsSuccess and ErrorMsg; the generic form adds Datas, which starts as an
 * empty list.
 */
namespace Sense.Socket.AOIClient
{
    public class ResponseData<T> : ResponseData where T : new()
    {
        public List<T> Datas { get; set; } = new List<T>();
    }

    public class ResponseData
    {
        public bool IsSuccess { get; set; }

        public string ErrorMsg { get; set; } = null!;
    }
}
