/*
 * Reassembles one chunked payload. It is built from the first chunk's FileParam, which gives the
 * id, the expected total length and the MD5 text. AddOffestByte then appends each chunk's bytes at
 * the current Index in arrival order. IsSuccess tells the caller when the buffer is full and its
 * hash matches.
 */
using Sense.Client.Proto;
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Sense.Socket.AOIClient
{
    public class LargeFileInfo
    {
        public string Filename { get; set; }
        public string Id { get; set; }
        public string MD5Hash { get; set; }
        public int Length { get; set; }
        public byte[] Datas { get; set; }
        public int Index { get; set; }
        public DateTime LastDateTime { get; set; }

        public LargeFileInfo(FileParam param)
        {
            this.Filename = param.Name;
            this.Id = param.FileId;
            this.MD5Hash = param.Md5;
            // A negative length is rejected before any property that depends on it is set.
            if (param.Lenght < 0)
                throw new ArgumentOutOfRangeException(nameof(param));
            this.Length = param.Lenght;
            this.Datas = Array.Empty<byte>();
            this.Index = 0;
        }

        public void AddOffestByte(byte[] data)
        {
            // A chunk longer than the remaining space throws, and nothing is copied or counted. An
            // empty chunk only refreshes LastDateTime.
            if (data.Length > this.Length - this.Index)
                throw new ArgumentOutOfRangeException(nameof(data));
            int required = this.Index + data.Length;
            if (required > this.Datas.Length)
            {
                // The buffer grows by doubling but never past Length, and the long product avoids
                // int overflow. For Length 10, chunks of 3, 2 and 5 give capacities 3, then 6 (max
                // of 5 and 6), then 10 (min of 10 and 12).
                int capacity = (int)Math.Min(this.Length, Math.Max(required, (long)this.Datas.Length * 2));
                var buffer = this.Datas;
                Array.Resize(ref buffer, capacity);
                this.Datas = buffer;
            }
            Array.Copy(data, 0, this.Datas, this.Index, data.Length);
            this.Index += data.Length;
            LastDateTime = DateTime.Now;
        }

        public bool IsSuccess()
        {
            // Once Index equals Length, the buffer is exactly Length bytes, so the hash covers
            // only received data. The && skips hashing while incomplete.
            return this.Index == this.Length && MD5Helper.GetMD5Hash(this.Datas) == this.MD5Hash;
        }
    }
}
