// Stand-in for the Sense platform's repositories that Extension.cs names: each works on the data loaded from seed.json.
using System.Text.Json;
using Google.Protobuf;
using Sense.Client.Proto;

namespace Sense
{
    public static class PlatformData
    {
        internal static readonly object Lock = new object();
        internal static List<MaterialTypeBuf> Materials = new List<MaterialTypeBuf>();
        internal static List<MaterialParamBuf> MaterialParams = new List<MaterialParamBuf>();
        internal static List<BinConvertItemBuf> BinConvertItems = new List<BinConvertItemBuf>();
        internal static List<BinFixItemBuf> BinFixItems = new List<BinFixItemBuf>();
        internal static List<MarkPointItemBuf> MarkPointItems = new List<MarkPointItemBuf>();
        internal static List<NgAIItemBuf> NgAIItems = new List<NgAIItemBuf>();
        internal static List<NgTemplateBuf> NgTemplates = new List<NgTemplateBuf>();
        internal static List<NgTemplateItemBuf> NgTemplateItems = new List<NgTemplateItemBuf>();
        internal static List<ConfigurationBuf> Configurations = new List<ConfigurationBuf>();
        internal static List<BlobConfigurationBuf> BlobConfigurations = new List<BlobConfigurationBuf>();
        public static List<int> CompletedAOIs { get; } = new List<int>();

        internal static void Load(string path)
        {
            using var seed = JsonDocument.Parse(File.ReadAllText(path));
            List<T> Read<T>(string name) where T : IMessage<T>, new()
            {
                return seed.RootElement.GetProperty(name).EnumerateArray().Select(i => JsonParser.Default.Parse<T>(i.GetRawText())).ToList();
            }
            lock (Lock)
            {
                Materials = Read<MaterialTypeBuf>("materials");
                MaterialParams = Read<MaterialParamBuf>("materialParams");
                BinConvertItems = Read<BinConvertItemBuf>("binConvertItems");
                BinFixItems = Read<BinFixItemBuf>("binFixItems");
                MarkPointItems = Read<MarkPointItemBuf>("markPointItems");
                NgAIItems = Read<NgAIItemBuf>("ngAIItems");
                NgTemplates = Read<NgTemplateBuf>("ngTemplates");
                NgTemplateItems = Read<NgTemplateItemBuf>("ngTemplateItems");
                Configurations = Read<ConfigurationBuf>("configurations");
                BlobConfigurations = Read<BlobConfigurationBuf>("blobConfigurations");
                CompletedAOIs.Clear();
            }
        }

        internal static bool Is(string id, Guid guid)
        {
            return Guid.TryParse(id, out var value) && value == guid;
        }

        internal static bool Replace<T>(List<T> list, IEnumerable<T> items, Func<T, T, bool> match)
        {
            var indexes = items.Select(item => (Index: list.FindIndex(old => match(old, item)), Item: item)).ToList();
            if (indexes.Count == 0 || indexes.Any(i => i.Index < 0))
                return false;
            indexes.ForEach(i => list[i.Index] = i.Item);
            return true;
        }
    }

    public static class MaterialTypeRepository
    {
        public static List<MaterialTypeBuf> GetAll() => PlatformData.Materials.Where(i => !i.IsDeleted).ToList();

        public static List<MaterialTypeBuf> GetOperator() => GetAll();

        public static List<MaterialTypeBuf> GetByName(string materialName) => GetAll().Where(i => i.MaterialName == materialName).ToList();
    }

    public static class MaterialParamRepository
    {
        public static List<MaterialParamBuf> GetByMaterialId(Guid materialId) => PlatformData.MaterialParams.Where(i => PlatformData.Is(i.MaterialId, materialId)).ToList();

        public static List<MaterialParamBuf> GetByParamId(Guid paramId) => PlatformData.MaterialParams.Where(i => PlatformData.Is(i.ParamId, paramId)).ToList();

        public static List<MaterialParamBuf> GetByParamId(Guid materialId, string paramName) => GetByMaterialId(materialId).Where(i => i.ParamName == paramName).ToList();
    }

    public static class BinConvertItemRepository
    {
        public static List<BinConvertItemBuf> GetByMaterialId(Guid materialId) => PlatformData.BinConvertItems.Where(i => PlatformData.Is(i.MaterialId, materialId)).ToList();
    }

    public static class BinFixItemRepository
    {
        public static List<BinFixItemBuf> GetByMaterialId(Guid materialId) => PlatformData.BinFixItems.Where(i => PlatformData.Is(i.MaterialId, materialId)).ToList();
    }

    public static class MarkPointItemRepository
    {
        public static List<MarkPointItemBuf> GetByMaterialId(Guid materialId) => PlatformData.MarkPointItems.Where(i => PlatformData.Is(i.MaterialId, materialId)).ToList();
    }

    public static class NgAIItemRepository
    {
        public static List<NgAIItemBuf> GetByMaterialId(Guid materialId, string type) => PlatformData.NgAIItems.Where(i => PlatformData.Is(i.MaterialId, materialId) && i.Type == type).ToList();
    }

    public static class NgTemplateRepository
    {
        public static List<NgTemplateBuf> GetByMaterialId(Guid materialId) => PlatformData.NgTemplates.Where(i => PlatformData.Is(i.MaterialId, materialId)).ToList();
    }

    public static class NgTemplateItemRepository
    {
        public static List<NgTemplateItemBuf> GetByTemplateId(Guid templateId) => PlatformData.NgTemplateItems.Where(i => PlatformData.Is(i.TemplateId, templateId)).ToList();
    }

    public static class ConfigurationRepository
    {
        public static List<ConfigurationBuf> GetBytargetOjbectValue(string objValue, string childNode) =>
            PlatformData.Configurations.Where(i => i.TargetOjbectValue == objValue && (childNode == "" || i.ChildNode == childNode)).ToList();

        public static bool BatchUpdateConfiguration(List<ConfigurationBuf> configs) => PlatformData.Replace(PlatformData.Configurations, configs, (old, item) => old.ParamId == item.ParamId);
    }

    public static class BlobConfigurationRepository
    {
        private static List<BlobConfigurationBuf> Blobs => PlatformData.BlobConfigurations;

        private static bool InGroup(BlobConfigurationBuf blob, string groupName, string subgroupName) =>
            blob.GroupName == groupName && (subgroupName == "" || blob.SubgroupName == subgroupName);

        public static List<BlobConfigurationBuf> GetByGroupName(string groupName, string subgroupName) => Blobs.Where(i => InGroup(i, groupName, subgroupName)).ToList();

        public static List<BlobConfigurationBuf> GetByName(string groupName, string name, string subgroupName) => GetByGroupName(groupName, subgroupName).Where(i => i.Name == name).ToList();

        public static List<BlobConfigurationBuf> GetByTag(string tag) => Blobs.Where(i => i.Tag == tag).ToList();

        public static bool Copy(string sourceGroupName, string targetGroupName)
        {
            var copies = Blobs.Where(i => i.GroupName == sourceGroupName).Select(i => new BlobConfigurationBuf(i) { Id = Guid.NewGuid().ToString(), GroupName = targetGroupName }).ToList();
            Blobs.AddRange(copies);
            return true;
        }

        public static bool AddOrUpdateBlobConfiguration(BlobConfigurationBuf config)
        {
            var old = Blobs.FirstOrDefault(i => i.GroupName == config.GroupName && i.SubgroupName == config.SubgroupName && i.Name == config.Name);
            if (old != null)
                config.Id = old.Id;
            return PlatformData.Replace(Blobs, new[] { config }, (o, item) => o.Id == item.Id) || InsertBlobConfiguration(config);
        }

        public static bool InsertBlobConfiguration(BlobConfigurationBuf config) => BatchInsertBlobConfiguration(new List<BlobConfigurationBuf> { config });

        public static bool BatchInsertBlobConfiguration(List<BlobConfigurationBuf> configs)
        {
            Blobs.AddRange(configs);
            return true;
        }

        public static bool UpdateBlobConfiguration(BlobConfigurationBuf config) => BatchUpdateBlobConfiguration(new List<BlobConfigurationBuf> { config });

        public static bool BatchUpdateBlobConfiguration(List<BlobConfigurationBuf> configs) => PlatformData.Replace(Blobs, configs, (old, item) => old.Id == item.Id);

        public static bool UpdateByName(BlobConfigurationBuf config)
        {
            var matches = GetByName(config.GroupName, config.Name, config.SubgroupName);
            matches.ForEach(i => i.Content = config.Content);
            return matches.Count > 0;
        }

        public static bool DeleteByName(string groupName, string name) => Blobs.RemoveAll(i => i.GroupName == groupName && i.Name == name) > 0;

        public static bool DeleteById(string id) => BatchDeleteById(new List<string> { id });

        public static bool BatchDeleteById(List<string> ids) => Blobs.RemoveAll(i => ids.Contains(i.Id)) > 0;
    }

    public static class Completed
    {
        public static bool AOIUpload(int aoiId)
        {
            PlatformData.CompletedAOIs.Add(aoiId);
            return true;
        }
    }
}
