/*
 * Console driver for trying out socket calls. Main initialises the PlatformSocketClient singleton
 * with "AOI" and runs its Start on a background thread. It then reads lines forever, mapping each
 * recognised command word to one PlatformSocketHandler call with fixed arguments; unrecognised
 * lines do nothing, and results are kept only in locals. LoadData walks the materials returned by
 * the service and uploads files from a fixed directory as blob configurations, one call per file.
 */
using Sense.Client.Proto;
using System.Xml.Serialization;

namespace Sense.Socket.AOIClient
{
    internal class Program
    {
        private static async Task Main(string[] args)
        {
            PlatformSocketClient.Instance.Init("AOI");
            // As a background thread it does not keep the process alive; the endless read loop
            // below is what does.
            var backThread = new System.Threading.Thread(() => PlatformSocketClient.Instance.Start())
            { IsBackground = true };
            backThread.Start();
            while (true)
            {
                var line = Console.ReadLine();
                // Command words are compared exactly and case-sensitively, so "Test" matches
                // nothing.
                if (line == "test")
                {
                    // The test command issues two reads: configurations for a fixed object value,
                    // then blob configs tagged productInfo.
                    var res = PlatformSocketHandler.GetConfigurationByObjValue(PlatformSocketClient.Instance, "be20e447-d299-11ec-9096-34735aab95c2", "", true);
                    var res2 = PlatformSocketHandler.GetBlobConfigByTag(PlatformSocketClient.Instance, "productInfo");
                }
                else if (line == "getmater")
                {
                    var res = PlatformSocketHandler.GetAllMaterial(PlatformSocketClient.Instance, false);
                }
                else if (line == "copy")
                {
                    var res = PlatformSocketHandler.CopyBlobConfig(PlatformSocketClient.Instance, "产品名称", "targetGroup");
                }
                else if (line == "all")
                {
                    var res = PlatformSocketHandler.GetConfigurationByObjValue(PlatformSocketClient.Instance, "AlgorithmGeneralParam", "", false);
                }
                else if (line == "get")
                {
                    var res = PlatformSocketHandler.GetBlobConfigByGroupName(PlatformSocketClient.Instance, "产品名称", "");
                }
                else if (line == "get1")
                {
                    var res = PlatformSocketHandler.GetBlobConfigByName(PlatformSocketClient.Instance, "test12", "param21", "");
                }
                else if (line == "insert")
                {
                    var bytes = File.ReadAllBytes(@"C:\Users\operator\Desktop\product.xml");
                    var res = PlatformSocketHandler.AddOrUpdateBlobConfig(PlatformSocketClient.Instance, "文件名称1", "xml", "产品名称", "productInfo", bytes, "");
                }
                else if (line == "insert2")
                {
                    var bytes = File.ReadAllBytes(@"C:\Users\operator2\Desktop\product.xml");
                    // The two records share group, tag, type and file bytes and differ only in
                    // Name and a fresh Guid Id; both are sent in a single AddBlobConfig call.
                    var data = new BlobConfigurationBuf()
                    {
                        Id = Guid.NewGuid().ToString(),
                        GroupName = "aoi",
                        Tag = "productInfo",
                        Name = "param2",
                        Type = "xml",
                        Content = Google.Protobuf.ByteString.CopyFrom(bytes)
                    };
                    var data2 = new BlobConfigurationBuf()
                    {
                        Id = Guid.NewGuid().ToString(),
                        GroupName = "aoi",
                        Tag = "productInfo",
                        Name = "param3",
                        Type = "xml",
                        Content = Google.Protobuf.ByteString.CopyFrom(bytes)
                    };
                    var res = PlatformSocketHandler.AddBlobConfig(PlatformSocketClient.Instance, new List<BlobConfigurationBuf>() { data, data2 });
                }
                else if (line == "update")
                {
                    // No Content is set, so it stays at the protobuf default, an empty ByteString.
                    var data = new BlobConfigurationBuf()
                    {
                        Id = "970373a4-7bb5-419e-b41f-371156abcb53",
                        GroupName = "aoi",
                        Tag = "productInfo",
                        Name = "param3",
                        Type = "xml"
                    };
                    var res = PlatformSocketHandler.UpdateBlobConfig(PlatformSocketClient.Instance, data);
                }
                else if (line == "delete")
                {
                    var res = PlatformSocketHandler.DeleteBlobConfigById(PlatformSocketClient.Instance, "6ce8bcd2-8369-4e45-b2d9-f54e7e3a6c8d");
                }
                else if (line == "deletename")
                {
                    var res = PlatformSocketHandler.DeleteBlobConfigByName(PlatformSocketClient.Instance, "aoi", "param2");
                }
                else if (line == "updatename")
                {
                    // An empty byte array is sent as the new content.
                    var res = PlatformSocketHandler.UpdateBlobConfigByName(PlatformSocketClient.Instance, "aoi", "param3", new byte[0]);
                }
                else if (line == "localUpdate")
                {
                    // Makes the same call as the getmater command.
                    var data = PlatformSocketHandler.GetAllMaterial(PlatformSocketClient.Instance, false);
                }
                else if (line == "load")
                {
                    LoadData();
                }
                else if (line == "import")
                {
                    var data = PlatformSocketHandler.ReloadLocalData(PlatformSocketClient.Instance);
                }
                else if (line == "updateLocalConfig")
                {
                    // This branch and updateRemoteConfig differ only in the last argument passed
                    // to UpdateConfiguration: false here and true there.
                    var data = PlatformSocketHandler.GetConfigurationByObjValue(PlatformSocketClient.Instance, "b540b828-2771-11ed-9e83-7486e2299457", "", true);
                    var y_col = data.Datas.FirstOrDefault(i => i.ParamName == "y_col");
                    var x_col = data.Datas.FirstOrDefault(i => i.ParamName == "x_col");
                    // The edited ConfigurationBuf objects are sent back whole, so all their other
                    // fields keep the values just read.
                    y_col.ParamValue = "3";
                    x_col.ParamValue = "4";
                    PlatformSocketHandler.UpdateConfiguration(PlatformSocketClient.Instance, new List<ConfigurationBuf> { y_col, x_col }, false);
                }
                else if (line == "updateRemoteConfig")
                {
                    var data = PlatformSocketHandler.GetConfigurationByObjValue(PlatformSocketClient.Instance, "b540b828-2771-11ed-9e83-7486e2299457", "", true);
                    var y_col = data.Datas.FirstOrDefault(i => i.ParamName == "y_col");
                    var x_col = data.Datas.FirstOrDefault(i => i.ParamName == "x_col");
                    y_col.ParamValue = "3";
                    x_col.ParamValue = "4";
                    PlatformSocketHandler.UpdateConfiguration(PlatformSocketClient.Instance, new List<ConfigurationBuf> { y_col, x_col }, true);
                }
            }
        }

        /// <summary>
        /// 文件转byte数组
        /// </summary>
        /// <param name="filepath">文件地址</param>
        /// <returns></returns>
        public static byte[] FileToByte(string filepath)
        {
            // Reads the whole file into memory; a missing file throws rather than returning null
            // or an empty array.
            var buffer = File.ReadAllBytes(filepath);
            return buffer;
        }

        /// <summary>
        /// For each material, looks up its AiId parameter and treats that value as a subfolder name
        /// under the fixed directory; materials without AiId or without that folder are skipped.
        /// Each file picked by name or extension is read whole and sent through
        /// AddOrUpdateBlobConfig with the materialId and a fixed label for its kind. The responses
        /// are discarded, so a failed upload does not stop the rest.
        /// </summary>
        public static void LoadData()
        {
            var directory = @"D:\workspace\config\config";
            var materialList = PlatformSocketHandler.GetAllMaterial(PlatformSocketClient.Instance, true).Datas;
            foreach (var material in materialList)
            {
                var materialId = material.MaterialId;
                var paramList = PlatformSocketHandler.GetMaterialParamByMaterialId(PlatformSocketClient.Instance, materialId, true).Datas;
                // FirstOrDefault yields null when no parameter is named AiId, and the next check
                // skips that material.
                var aiIdParam = paramList.FirstOrDefault(i => i.ParamName == "AiId");
                if (aiIdParam != null)
                {
                    // For example, an AiId value of "A12" gives the folder A12 inside the fixed
                    // directory; Path.Combine returns the value alone if it is itself a rooted
                    // path.
                    var aiIdDir = Path.Combine(directory, aiIdParam.ParamValue);
                    if (!Directory.Exists(aiIdDir)) continue;
                    var di = new DirectoryInfo(aiIdDir);
                    // Only the folder's top level is listed, so files in subfolders are not
                    // uploaded.
                    FileInfo[] files = di.GetFiles();

                    // EndsWith here is case-sensitive, so "model.hobj" is uploaded but
                    // "model.HOBJ" is not.
                    foreach (var file in files.Where(i => i.Name.EndsWith(".hobj")))
                    {
                        var response = PlatformSocketHandler.AddOrUpdateBlobConfig(PlatformSocketClient.Instance, file.Name, "hobj", materialId, "hobj", FileToByte(file.FullName), "");
                    }
                    foreach (var file in files.Where(i => i.Name.EndsWith(".tif")))
                    {
                        var response = PlatformSocketHandler.AddOrUpdateBlobConfig(PlatformSocketClient.Instance, file.Name, "tif", materialId, "region", FileToByte(file.FullName), "");
                    }
                    // train.png and product.xml are matched by exact name, so other .png or .xml
                    // files are left out; files matching no filter are ignored.
                    foreach (var file in files.Where(i => i.Name == "train.png"))
                    {
                        var response = PlatformSocketHandler.AddOrUpdateBlobConfig(PlatformSocketClient.Instance, "train.png", "png", materialId, "train", FileToByte(file.FullName), "");
                    }
                    foreach (var file in files.Where(i => i.Name.EndsWith(".shm")))
                    {
                        var response = PlatformSocketHandler.AddOrUpdateBlobConfig(PlatformSocketClient.Instance, file.Name, "shm", materialId, "shm", FileToByte(file.FullName), "");
                    }
                    foreach (var file in files.Where(i => i.Name == "product.xml"))
                    {
                        var response = PlatformSocketHandler.AddOrUpdateBlobConfig(PlatformSocketClient.Instance, "product.xml", "xml", materialId, "ProductInfo", FileToByte(file.FullName), "");
                    }
                    foreach (var file in files.Where(i => i.Name.EndsWith(".bmp")))
                    {
                        var response = PlatformSocketHandler.AddOrUpdateBlobConfig(PlatformSocketClient.Instance, file.Name, "bmp", materialId, "bmp", FileToByte(file.FullName), "");
                    }
                    foreach (var file in files.Where(i => i.Name.EndsWith(".trt")))
                    {
                        var response = PlatformSocketHandler.AddOrUpdateBlobConfig(PlatformSocketClient.Instance, file.Name, "trt", materialId, "trt", FileToByte(file.FullName), "");
                    }
                    foreach (var file in files.Where(i => i.Name.EndsWith(".yaml")))
                    {
                        var response = PlatformSocketHandler.AddOrUpdateBlobConfig(PlatformSocketClient.Instance, file.Name, "yaml", materialId, "yaml", FileToByte(file.FullName), "");
                    }
                }
            }
        }

        /// <summary>
        /// Serializes obj as XML with a serializer built for T rather than for obj's runtime type;
        /// an obj that T's serializer cannot handle makes Serialize throw
        /// InvalidOperationException.
        /// </summary>
        public static byte[] Serialize<T>(Object obj)
        {
            byte[] bytes;
            using (var memoryStream = new MemoryStream())
            {
                var serializer = new XmlSerializer(typeof(T));
                serializer.Serialize(memoryStream, obj);
                // ToArray copies the buffer out before the using block disposes the stream.
                bytes = memoryStream.ToArray();
            }
            return bytes;
        }
    }
}
