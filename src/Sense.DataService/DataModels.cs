/*
 * Defines the SqlSugar table entities for material types, material parameters, defect templates
 * and template items, and sets up AutoMapper so these entities convert to and from their protobuf
 * message classes. MapperManager's static constructor scans this assembly for every Profile
 * subclass, which includes EntityToProtoProfile and TypeProfile, and builds them into one shared
 * configuration. As a result, the Guid, string and byte array converters registered in TypeProfile
 * apply to the member maps in EntityToProtoProfile wherever a member pair has those types.
 * ImportDataInfos bundles lists of the entities, together with Configuration records, into one
 * object.
 */
using AutoMapper;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Sense.Client.Proto;
using Sense.Socket.AOIClient.DataService;
using SqlSugar;
using System;
using System.Collections.Generic;

namespace Sense.Socket.AOIClient.DataService
{
    /// <summary>
    /// 料型参数表
    /// </summary>
    [SugarTable("MaterialParam")]
    class MaterialParam
    {
        /// <summary>
        /// 料型参数id
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, ColumnDescription = "料型参数id")]
        public Guid ParamId { get; set; }
        /// <summary>
        /// 料型id
        /// </summary>
        [SugarColumn(ColumnDescription = "料型id", Length = 36)]
        public Guid MaterialId { get; set; }
        /// <summary>
        /// 参数名称
        /// </summary>
        [SugarColumn(ColumnDescription = "参数名称", Length = 50)]
        public string ParamName { get; set; }
        /// <summary>
        /// 参数值
        /// </summary>
        [SugarColumn(ColumnDescription = "参数值", Length = 300)]
        public string ParamValue { get; set; }
        /// <summary>
        /// 参数描述
        /// </summary>
        [SugarColumn(ColumnDescription = "参数描述", Length = 300, IsNullable = true)]
        public string? ParamDescription { get; set; }
        /// <summary>
        /// 参数类型
        /// </summary>
        [SugarColumn(ColumnDescription = "参数类型", Length = 100, IsNullable = true)]
        public string? ParamType { get; set; }
        /// <summary>
        /// 是否删除
        /// </summary>
        [SugarColumn(ColumnDescription = "是否删除")]
        public bool IsDeleted { get; set; }
    }
    /// <summary>
    /// 产品类型表
    /// </summary>
    [SugarTable("MaterialType")]
    class MaterialType
    {
        /// <summary>
        /// 料型id
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, ColumnDescription = "料型id")]
        public Guid MaterialId { get; set; }
        /// <summary>
        /// 料型名称
        /// </summary>
        [SugarColumn(ColumnDescription = "料型名称", Length = 60)]
        public string MaterialName { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        [SugarColumn(ColumnDescription = "创建时间")]
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// 更新时间
        /// </summary>
        [SugarColumn(ColumnDescription = "更新时间")]
        public DateTime UpdateTime { get; set; }
        /// <summary>
        /// 是否删除
        /// </summary>
        [SugarColumn(ColumnDescription = "是否删除")]
        public bool IsDeleted { get; set; }
    }
    /// <summary>
    /// 不良模板表
    /// </summary>
    [SugarTable("NgTemplate")]
    class NgTemplate
    {
        /// <summary>
        /// 不良模板id
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, ColumnDescription = "模板id")]
        public Guid TemplateId { get; set; }
        /// <summary>
        /// 模板名称
        /// </summary>
        [SugarColumn(ColumnDescription = "模板名称", Length = 50)]
        public string TemplateName { get; set; }
        /// <summary>
        /// 料型id
        /// </summary>
        [SugarColumn(ColumnDescription = "料型id", IsNullable = true)]
        public Guid MaterialId { get; set; }
        /// <summary>
        /// 是否是模板  为以后的测试项管理预留
        /// </summary>
        [SugarColumn(ColumnDescription = "是否为模板")]
        public bool IsTemplate { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        [SugarColumn(ColumnDescription = "创建时间")]
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// 更新时间
        /// </summary>
        [SugarColumn(ColumnDescription = "更新时间")]
        public DateTime UpdateTime { get; set; }
        /// <summary>
        /// 是否删除
        /// </summary>
        [SugarColumn(ColumnDescription = "是否删除")]
        public bool IsDeleted { get; set; }
    }
    /// <summary>
    /// 不良模板内容表
    /// </summary>
    [SugarTable("NgTemplateItem")]
    [Serializable]
    class NgTemplateItem
    {
        /// <summary>
        /// 不良模板项目id
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, ColumnDescription = "项目id")]
        public Guid ItemId { get; set; }
        /// <summary>
        /// 不良模板id
        /// </summary>
        [SugarColumn(ColumnDescription = "模板id")]
        public Guid TemplateId { get; set; }
        /// <summary>
        /// 项目名称
        /// </summary>
        [SugarColumn(ColumnDescription = "项目名称", Length = 50)]
        public string ItemName { get; set; }
        /// <summary>
        /// 项目编号
        /// </summary>
        [SugarColumn(ColumnDescription = "项目缺陷编号")]
        public int ItemNo { get; set; }
        /// <summary>
        /// 表示颜色
        /// </summary>
        [SugarColumn(ColumnDescription = "项目表示颜色", Length = 50, IsNullable = true)]
        public string ItemDisplayColor { get; set; }
        /// <summary>
        /// 报表编号
        /// </summary>
        [SugarColumn(ColumnDescription = "报表id")]
        public int ReportNum { get; set; }
        /// <summary>
        /// 是否启用
        /// </summary>
        [SugarColumn(ColumnDescription = "是否启用")]
        public bool IsUsed { get; set; }
        /// <summary>
        /// 是否切割小图
        /// </summary>
        [SugarColumn(ColumnDescription = "是否切割小图")]
        public bool IsCutting { get; set; }
        /// <summary>
        /// 是否删除
        /// </summary>
        [SugarColumn(ColumnDescription = "是否删除")]
        public bool IsDeleted { get; set; }
        /// <summary>
        /// 区域名称
        /// </summary>
        [SugarColumn(ColumnDescription = "归属区域", IsNullable = true)]
        public string AreaName { get; set; }
        /// <summary>
        /// 数量限制
        /// </summary>
        [SugarColumn(ColumnDescription = "数量上限")]
        public int NumLimit { get; set; } = 0;
    }

    /// <summary>
    /// Bundles the rows that make up one import. Each list starts empty rather than null, so
    /// callers can Add or iterate without checking for null first.
    /// </summary>
    internal class ImportDataInfos
    {
        public List<MaterialType> MaterialTypes { get; set; } = new List<MaterialType>();
        public List<MaterialParam> MaterialParams { get; set; } = new List<MaterialParam>();
        public List<NgTemplate> NgTemplates { get; set; } = new List<NgTemplate>();
        public List<NgTemplateItem> NgTemplateItems { get; set; } = new List<NgTemplateItem>();

        public List<Configuration> Configurations { get; set; } = new List<Configuration>();
    }

    public class StringToGuid : ITypeConverter<string, Guid>
    {
        public Guid Convert(string source, Guid destination, ResolutionContext context)
        {
            // Text that is null, empty or not a valid Guid becomes Guid.Empty instead of throwing.
            // For example, "abc" maps to Guid.Empty.
            return Guid.TryParse(source, out Guid result) ? result : Guid.Empty;
        }
    }

    public class GuidToString : ITypeConverter<Guid, string>
    {
        public string Convert(Guid source, string destination, ResolutionContext context)
        {
            // Guid.Empty becomes an empty string instead of its all-zero text form. This pairs
            // with StringToGuid, so an empty id survives a round trip: Guid.Empty gives "", and ""
            // gives Guid.Empty again. Any other value is written in the default hyphenated format.
            return source == default ? string.Empty : source.ToString();
        }
    }

    public class ByteArrayToByteString : ITypeConverter<byte[], ByteString>
    {
        public ByteString Convert(byte[] source, ByteString destination, ResolutionContext context)
        {
            // A null array becomes ByteString.Empty, so the message never receives null. Otherwise
            // the bytes are copied, so later changes to the source array do not reach the message.
            return source == null ? ByteString.Empty : ByteString.CopyFrom(source);
        }
    }

    public class EntityToProtoProfile : Profile
    {
        /// <summary>
        /// Every map is declared in both directions, so the same profile serves outgoing messages
        /// and incoming ones. Each map skips any member whose source value is null, which leaves
        /// the destination's current value in place. For example, a null ParamDescription is never
        /// assigned to the message, because generated protobuf string setters reject null.
        /// Value-type members such as Guid, bool and int are boxed when checked, so they are never
        /// null and are always copied.
        /// </summary>
        public EntityToProtoProfile()
        {
            // Configuration类的映射
            CreateMap<Configuration, ConfigurationBuf>().ForAllMembers(opt => opt.Condition((src, dest, sourceMember) => sourceMember != null));
            // When mapping a message back to a Configuration entity, null members are skipped in
            // the same way. The entity therefore keeps whatever value it was constructed with.
            CreateMap<ConfigurationBuf, Configuration>().ForAllMembers(
                opt => opt.Condition((src, dest, sourceMember) => sourceMember != null));

            // MaterialParam类的映射
            CreateMap<MaterialParam, MaterialParamBuf>().ForAllMembers(opt => opt.Condition((src, dest, sourceMember) => sourceMember != null));
            CreateMap<MaterialParamBuf, MaterialParam>().ForAllMembers(opt => opt.Condition((src, dest, sourceMember) => sourceMember != null));

            // MaterialType类的映射
            CreateMap<MaterialType, MaterialTypeBuf>().ForAllMembers(opt => opt.Condition((src, dest, sourceMember) => sourceMember != null));
            CreateMap<MaterialTypeBuf, MaterialType>().ForAllMembers(opt => opt.Condition((src, dest, sourceMember) => sourceMember != null));

            // NgTemplate类的映射
            CreateMap<NgTemplate, NgTemplateBuf>().ForAllMembers(opt => opt.Condition((src, dest, sourceMember) => sourceMember != null));
            CreateMap<NgTemplateBuf, NgTemplate>().ForAllMembers(opt => opt.Condition((src, dest, sourceMember) => sourceMember != null));

            // NgTemplateItem类的映射
            CreateMap<NgTemplateItem, NgTemplateItemBuf>().ForAllMembers(opt => opt.Condition((src, dest, sourceMember) => sourceMember != null));
            CreateMap<NgTemplateItemBuf, NgTemplateItem>().ForAllMembers(opt => opt.Condition((src, dest, sourceMember) => sourceMember != null));
        }
    }

    /// <summary>
    /// 用于标记自动映射
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class MapToAttribute : Attribute
    {
        /// <summary>
        /// 要映射的实体类型
        /// </summary>
        public Type MapperType
        {
            get; set;
        }

        /// <summary>
        /// Stores the target type given in the attribute. Nothing in this code reads MapperType.
        /// </summary>
        public MapToAttribute(Type type)
        {
            this.MapperType = type;
        }
    }

    /// <summary>
    /// 单例module
    /// </summary>
    public class MapperManager
    {
        /// <summary>
        /// 单例实例
        /// </summary>
        public static IMapper Instance
        {
            get; private set;
        }

        /// <summary>
        /// Runs once, before the first access to Instance or Convert. Any exception thrown here
        /// surfaces as a TypeInitializationException on every later use of the class.
        /// </summary>
        static MapperManager()
        {
            var config = new MapperConfigurationExpression();
            // IsSubclassOf matches indirect subclasses as well as direct ones. Any Profile added
            // to this assembly is therefore picked up without changing this method.
            foreach (var type in typeof(MapperManager).Assembly.GetTypes())
            {
                if (type.IsSubclassOf(typeof(Profile)))
                {
                    // AddProfile(Type) creates the profile through its parameterless constructor.
                    // That constructor runs its CreateMap calls into this shared expression.
                    config.AddProfile(type);
                }
            }

            // The configuration is fixed once the mapper is created. New maps therefore have to go
            // into a Profile class in this assembly, not be added to Instance later.
            Instance = new MapperConfiguration(config).CreateMapper();
        }

        /// <summary>
        /// 将实体通过指定转换器转换成另一个实体
        /// </summary>
        /// <returns>转换后的对象</returns>
        public static object Convert(object data, Type targetType)
        {
            // The source type is taken from the runtime type of data, not from the declared object
            // parameter, so the matching map is chosen. For example, a MaterialType passed as
            // object with targetType MaterialTypeBuf uses the MaterialType to MaterialTypeBuf map.
            // data must not be null, because GetType is called on it, and a map must exist for the
            // pair of types. The caller casts the returned object to the target type.
            var newData = Instance.Map(data, data.GetType(), targetType);
            return newData;
        }
    }

    /// <summary>
    /// 类型定义
    /// </summary>
    public class TypeProfile : Profile
    {
        public TypeProfile()
        {
            // These converters are registered in the same configuration as EntityToProtoProfile.
            // They therefore apply to any entity member and message member pair of these types,
            // for example a Guid id on the entity paired with a string id on the message.
            CreateMap<Guid, string>().ConvertUsing<GuidToString>();
            CreateMap<string, Guid>().ConvertUsing<StringToGuid>();
            // Only this direction is registered: arrays go to ByteString, and no ByteString to
            // byte array converter is defined here.
            CreateMap<byte[], ByteString>().ConvertUsing<ByteArrayToByteString>();
        }
    }
}
