/*
 * Maps the Configuration table, where each row is one parameter keyed by ParamId and tied to a
 * target object both by Guid and by TargetOjbectValue, the string DBService filters on. ChildNode
 * narrows that filter, and ParentId and SortNo carry hierarchy and order. The attribute lengths
 * and nullability shape the columns when tables are created from this class.
 */
using SqlSugar;

namespace Sense.Socket.AOIClient.DataService
{
    [SugarTable("Configuration")]
    internal class Configuration
    {
        /// <summary>
        /// Primary key; DBService.UpdateConfiguration relies on it to find each row to update.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, ColumnDescription = "参数id")]
        public Guid ParamId { get; set; }

        [SugarColumn(ColumnDescription = "参数名称", Length = 100)]
        public string ParamName { get; set; }

        [SugarColumn(ColumnDescription = "参数目标对象")]
        public Guid TargetOjbectId { get; set; }

        [SugarColumn(ColumnDescription = "目标对象值", Length = 50, IsNullable = true)]
        public string TargetOjbectValue { get; set; }

        [SugarColumn(ColumnDescription = "参数类型", Length = 100, IsNullable = true)]
        public string ParamType { get; set; }

        [SugarColumn(ColumnDescription = "参数描述", Length = 300, IsNullable = true)]
        public string ParamDescription { get; set; }

        /// <summary>
        /// Values of every ParamType are stored as text of up to 300 characters, for example "3".
        /// </summary>
        [SugarColumn(ColumnDescription = "参数实际值", Length = 300)]
        public string ParamValue { get; set; }

        [SugarColumn(ColumnDescription = "参数实际值", Length = 300, IsNullable = true)]
        public string ParamDefaultValue { get; set; }

        [SugarColumn(ColumnDescription = "父项id", IsNullable = true)]
        public Guid ParentId { get; set; }

        [SugarColumn(ColumnDescription = "是否可变更")]
        public bool IsModified { get; set; }

        [SugarColumn(ColumnDescription = "是否删除")]
        public bool IsDeleted { get; set; }

        [SugarColumn(ColumnDescription = "子节点名称", Length = 200, IsNullable = true)]
        public string ChildNode { get; set; }

        [SugarColumn(ColumnDescription = "显示名称", Length = 200, IsNullable = true)]
        public string DisplayName { get; set; }

        [SugarColumn(ColumnDescription = "排序")]
        public int SortNo { get; set; }
    }
}
