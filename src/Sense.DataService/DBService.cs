/*
 * Reads and writes the local tables through the shared DBContext.DB and returns results in
 * ResponseData wrappers. Each read queries one table, converts the entity list to buffer types
 * with MapperManager, and reports failure through IsSuccess and ErrorMsg instead of throwing.
 * String ids are parsed as Guids before any query. ImportLocalData replaces the contents of all
 * five tables inside one transaction.
 */
using Sense.Client.Proto;

namespace Sense.Socket.AOIClient.DataService
{
    public class DBService
    {
        /// <summary>
        /// An empty table gives IsSuccess true with an empty Datas list.
        /// </summary>
        public ResponseData<MaterialTypeBuf> GetAllMaterials()
        {
            var response = new ResponseData<MaterialTypeBuf>();
            try
            {
                // Soft-deleted materials are filtered out here; the per-material queries below
                // apply no IsDeleted filter.
                var materials = DBContext.DB.Queryable<MaterialType>().Where(i => !i.IsDeleted).ToList();
                response.Datas = MapperManager.Instance.Map<List<MaterialType>, List<MaterialTypeBuf>>(materials);
                response.IsSuccess = true;
                return response;
            }
            catch (Exception e)
            {
                response.IsSuccess = false;
                response.ErrorMsg = $"GetAllMaterial异常,{e.Message}";
                return response;
            }
        }

        public ResponseData<MaterialParamBuf> GetMaterialParamByMaterialId(string materialId)
        {
            var response = new ResponseData<MaterialParamBuf>();
            try
            {
                // A malformed id ends the call with IsSuccess false and no query is run; a
                // well-formed id with no matching rows gives IsSuccess true and an empty Datas.
                if (!Guid.TryParse(materialId, out Guid materialIdGuid))
                {
                    response.IsSuccess = false;
                    response.ErrorMsg = "materialId解析失败";
                    return response;
                }
                var materialParams = DBContext.DB.Queryable<MaterialParam>().Where(i => i.MaterialId == materialIdGuid).ToList();
                response.IsSuccess = true;
                response.Datas = MapperManager.Instance.Map<List<MaterialParam>, List<MaterialParamBuf>>(materialParams);
                return response;
            }
            catch (Exception e)
            {
                response.IsSuccess = false;
                response.ErrorMsg = $"GetMaterialParamByMaterialId异常,{e.Message}";
                return response;
            }
        }

        public ResponseData<NgTemplateBuf> GetNgTemplateByMaterialId(string materialId)
        {
            var response = new ResponseData<NgTemplateBuf>();
            try
            {
                if (!Guid.TryParse(materialId, out Guid materialIdGuid))
                {
                    response.IsSuccess = false;
                    response.ErrorMsg = "materialId解析失败";
                    return response;
                }
                var ngTemplates = DBContext.DB.Queryable<NgTemplate>().Where(i => i.MaterialId == materialIdGuid).ToList();
                response.IsSuccess = true;
                response.Datas = MapperManager.Instance.Map<List<NgTemplate>, List<NgTemplateBuf>>(ngTemplates);
                return response;
            }
            catch (Exception e)
            {
                response.IsSuccess = false;
                response.ErrorMsg = $"GetNgTemplateByMaterialId异常,{e.Message}";
                return response;
            }
        }

        public ResponseData<NgTemplateItemBuf> GetNgTemplateItemsByTemplateId(string templateId)
        {
            var response = new ResponseData<NgTemplateItemBuf>();
            try
            {
                if (!Guid.TryParse(templateId, out Guid templateIdGuid))
                {
                    response.IsSuccess = false;
                    response.ErrorMsg = "templateId解析失败";
                    return response;
                }
                // Items are matched on TemplateId, so this takes a template's id rather than a
                // material's.
                var ngTemplateItems = DBContext.DB.Queryable<NgTemplateItem>().Where(i => i.TemplateId == templateIdGuid).ToList();
                response.IsSuccess = true;
                response.Datas = MapperManager.Instance.Map<List<NgTemplateItem>, List<NgTemplateItemBuf>>(ngTemplateItems);
                return response;
            }
            catch (Exception e)
            {
                response.IsSuccess = false;
                response.ErrorMsg = $"GetNgTemplateByMaterialId异常,{e.Message}";
                return response;
            }
        }

        public ResponseData<ConfigurationBuf> GetConfigurationByObjValue(string objValue, string childNode = "")
        {
            var response = new ResponseData<ConfigurationBuf>();
            try
            {
                // WhereIF adds the ChildNode test only when childNode is non-empty: with objValue
                // "X" and the default "", every row whose TargetOjbectValue is "X" is returned;
                // with childNode "A", only those rows that also have ChildNode "A" are returned.
                var configurations = DBContext.DB.Queryable<Configuration>().Where(i => i.TargetOjbectValue == objValue)
                     .WhereIF(!string.IsNullOrEmpty(childNode), i => i.ChildNode == childNode)
                     .ToList();
                response.IsSuccess = true;
                response.Datas = MapperManager.Instance.Map<List<Configuration>, List<ConfigurationBuf>>(configurations);
                return response;
            }
            catch (Exception e)
            {
                response.IsSuccess = false;
                response.ErrorMsg = $"GetConfigurationByObjValue异常,{e.Message}";
                return response;
            }
        }

        public ResponseData UpdateConfiguration(IEnumerable<ConfigurationBuf> configs)
        {
            var response = new ResponseData();
            try
            {
                // The buffers are mapped back to entities; Updateable then matches each row by its
                // primary key ParamId and writes the remaining columns.
                var data = MapperManager.Instance.Map<List<ConfigurationBuf>, List<Configuration>>(configs.ToList());
                var updateRows = DBContext.DB.Updateable(data.ToList()).ExecuteCommand();
                // Success requires one affected row per input item: three configs, one with a
                // ParamId not in the table, update two rows, so IsSuccess is false.
                var result = updateRows == configs.Count();
                response.IsSuccess = result;
                // ErrorMsg is filled on success too, with a fixed success text.
                response.ErrorMsg = result ? "更新成功" : "更新失败";
                return response;
            }
            catch (Exception e)
            {
                response.IsSuccess = false;
                response.ErrorMsg = $"GetConfigurationByObjValue异常,{e.Message}";
                return response;
            }
        }

        /// <summary>
        /// Deletes every row of the five tables and inserts the supplied lists, all in one
        /// transaction on DB, so a failure leaves the old data in place.
        /// </summary>
        internal ResponseData ImportLocalData(ImportDataInfos dataInfos)
        {
            var response = new ResponseData();
            var tranService = DBContext.DB;
            try
            {
                // All deletes run before any insert, so incoming rows whose keys equal existing
                // ones do not collide.
                tranService.BeginTran();
                tranService.Deleteable<MaterialType>().ExecuteCommand();
                tranService.Deleteable<MaterialParam>().ExecuteCommand();
                tranService.Deleteable<NgTemplate>().ExecuteCommand();
                tranService.Deleteable<NgTemplateItem>().ExecuteCommand();
                tranService.Deleteable<Configuration>().ExecuteCommand();
                // Each flag is true either when its list is empty, in which case no insert is
                // issued, or when the insert affected exactly Count rows; for example, 4 material
                // types inserting 4 rows gives true.
                var materialTypeResult = dataInfos.MaterialTypes.Count > 0 ? tranService.Insertable(dataInfos.MaterialTypes).ExecuteCommand() == dataInfos.MaterialTypes.Count : true;
                var materialParamResult = dataInfos.MaterialParams.Count > 0 ? tranService.Insertable(dataInfos.MaterialParams).ExecuteCommand() == dataInfos.MaterialParams.Count : true;
                var ngTemplateResult = dataInfos.NgTemplates.Count > 0 ? tranService.Insertable(dataInfos.NgTemplates).ExecuteCommand() == dataInfos.NgTemplates.Count : true;
                var ngTemplateItemResult = dataInfos.NgTemplateItems.Count > 0 ? tranService.Insertable(dataInfos.NgTemplateItems).ExecuteCommand() == dataInfos.NgTemplateItems.Count : true;
                var configurationResult = dataInfos.Configurations.Count > 0 ? tranService.Insertable(dataInfos.Configurations).ExecuteCommand() == dataInfos.Configurations.Count : true;
                // Any false flag also rolls back the deletes, and ErrorMsg lists all five flags so
                // the table that failed can be seen.
                if (materialTypeResult && materialParamResult && ngTemplateResult && ngTemplateItemResult && configurationResult)
                {
                    tranService.CommitTran();
                    response.IsSuccess = true;
                    return response;
                }
                else
                {
                    tranService.RollbackTran();
                    response.IsSuccess = false;
                    response.ErrorMsg = $"materialTypeResult:{materialTypeResult},materialParamResult:{materialParamResult},ngTemplateResult:{ngTemplateResult},ngTemplateItemResult:{ngTemplateItemResult},configurationResult:{configurationResult}";
                    return response;
                }
            }
            catch (Exception e)
            {
                // An exception from any delete or insert also rolls back, and only its message is
                // returned.
                tranService.RollbackTran();
                response.IsSuccess = false;
                response.ErrorMsg = e.Message;
                return response;
            }
        }
    }
}
