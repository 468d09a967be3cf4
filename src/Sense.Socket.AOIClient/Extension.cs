/*
 * Provides extension methods on PlatformSocketClient that turn data queries and changes into
 * remote calls. Each call builds a CallMethodParam naming a repository class, a method and
 * positional parameters, and sends it under a fresh GUID. It then polls the client's MapDatas for
 * the ResponsePacket stored under that GUID until a timeout. The GetResponse helpers convert that
 * packet into a ResponseData, unpacking protobuf Any payloads into typed lists. Getters with an
 * isOnline flag read from one shared static DBService instead of the socket when it is false.
 * ReloadLocalData chains the online getters to fetch configurations, materials, material params
 * and NG templates in parallel, maps them to local entity types and imports them into that
 * DBService.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Sense.Client.Proto;
using Sense.Socket.AOIClient.DataService;
using System.Collections.Concurrent;
using System.IO;
using Newtonsoft.Json;

namespace Sense.Socket.AOIClient
{
    /// <summary>
    /// A static class, so its methods can be called as extension methods on a client. Its only
    /// state is the static fields below, which every client and every thread shares.
    /// </summary>
    public static class PlatformSocketHandler
    {
        /// <summary>
        /// Pause in milliseconds between checks of MapDatas in GetResponsePacket. A smaller value
        /// notices a response sooner but wakes the waiting thread more often.
        /// </summary>
        public static int circulateTime = 100;
        /// <summary>
        /// Total wait in milliseconds before GetResponsePacket gives up and returns a failed
        /// packet. With 10000 here and 100 above, one call checks for its response roughly 100
        /// times. Both fields are read at each call, so changing them affects only later calls.
        /// </summary>
        public static int milliseconds = 10000;

        /// <summary>
        /// The single local store used by every offline branch and by the import at the end of
        /// ReloadLocalData. It is created once, when the class is first used.
        /// </summary>
        private static DBService _localDataService= new DBService();

        /// <summary>
        /// Pulls all platform data needed locally and imports it into _localDataService. Every
        /// fetch uses the online path, because isOnline keeps its default of true. If any remote
        /// call fails or throws, or if mapping throws, the method returns a failed response and
        /// imports nothing. Otherwise it returns whatever ImportLocalData returns.
        /// </summary>
        public static ResponseData ReloadLocalData(this PlatformSocketClient client)
        {
            ResponseData response = new ResponseData();

            // These are concurrent bags because the per-material tasks below add to them from
            // several threads at once. A bag keeps no order, so the lists handed to the mapper
            // come out in an unspecified order.
            ConcurrentBag<MaterialTypeBuf> materials = new ConcurrentBag<MaterialTypeBuf>();
            ConcurrentBag< MaterialParamBuf> materialParams= new ConcurrentBag<MaterialParamBuf>();
            ConcurrentBag< NgTemplateBuf> ngTemplates= new ConcurrentBag<NgTemplateBuf>();
            ConcurrentBag< NgTemplateItemBuf> ngTemplateItems= new ConcurrentBag<NgTemplateItemBuf>();
            ConcurrentBag<ConfigurationBuf> configurationParams = new ConcurrentBag<ConfigurationBuf>();
            ConcurrentBag<string> errorMessages= new ConcurrentBag<string>();
            
            try
            {
                // The shared algorithm parameters are fetched first under a fixed key. A failure
                // here is only recorded, and the material loop still runs, so every error is
                // reported together at the end.
                var  configurationResponse = client.GetConfigurationByObjValue("AlgorithmGeneralParam");

                if (configurationResponse.IsSuccess)
                {
                    foreach (var configuration in configurationResponse.Datas)
                    {
                        configurationParams.Add(configuration);
                    }
                }
                else
                {
                    errorMessages.Add("获取算法公共算法异常," + configurationResponse.ErrorMsg);
                }
                // This can call the remote GetOperator instead of GetAll when Operator.json
                // exists, as GetAllMaterial decides.
                var materialResponse = client.GetAllMaterial();

                List<Task> tasks=new List<Task>();

                if (materialResponse.IsSuccess)
                {
                    foreach (MaterialTypeBuf material in materialResponse.Datas)
                    {
                        materials.Add(material);
                        // Starts one task per material, and each task makes up to four round trips
                        // in sequence. Each foreach iteration has its own material variable, so
                        // every lambda sees its own material. The tasks share only the thread-safe
                        // bags and the client.
                        var task = Task.Run(() =>
                        {
                            ResponseData<MaterialParamBuf> paramResponseData = client.GetMaterialParamByMaterialId(material.MaterialId);

                            if (paramResponseData.IsSuccess)
                            {
                                foreach (MaterialParamBuf param in paramResponseData.Datas)
                                {
                                    materialParams.Add(param);
                                }
                            }
                            else
                            {
                                errorMessages.Add("料型" + material.MaterialId + "获取料型参数异常:," + paramResponseData.ErrorMsg);
                            }

                            // Per-material configurations are keyed by MaterialId and go into the
                            // same bag as the general ones. The imported Configurations list
                            // therefore mixes both kinds.
                            var configurationResponse = client.GetConfigurationByObjValue(material.MaterialId);

                            if (configurationResponse.IsSuccess)
                            {
                                foreach (var configuration in configurationResponse.Datas)
                                {
                                    configurationParams.Add(configuration);
                                }
                            }
                            else
                            {
                                errorMessages.Add("料型" + material.MaterialId + "获取算法参数异常:," + configurationResponse.ErrorMsg);
                            }
                            

                            var ngTemplateResponseData = client.GetNgTemplateByMaterialId(material.MaterialId);

                            // A successful reply with no templates adds nothing here and also
                            // records no error, as the else branch shows.
                            if (ngTemplateResponseData.IsSuccess&&ngTemplateResponseData.Datas.Count>0)
                            {
                                //暂时默认使用第1个模板
                                var ngTemplate = ngTemplateResponseData.Datas.First();
                                ngTemplates.Add(ngTemplate);
                                // Items are fetched only for the chosen template's TemplateId, so
                                // items of any other template for this material are not imported.
                                var ngTemplateItemResponseData = client.GetNgTemplateByTemplateId(ngTemplate.TemplateId);

                                if (ngTemplateItemResponseData.IsSuccess)
                                {
                                    foreach (var ngTemplateItem in ngTemplateItemResponseData.Datas)
                                    {
                                        ngTemplateItems.Add(ngTemplateItem);
                                    }
                                }
                                else
                                {
                                    errorMessages.Add("料型" + material.MaterialId + "获取对应模板项异常:," +
                                                      ngTemplateItemResponseData.ErrorMsg);
                                }   
                            }
                            else
                            {
                                // This records an error only when the call failed; a successful
                                // empty result passes silently.
                                if (!ngTemplateResponseData.IsSuccess)
                                {
                                    errorMessages.Add("料型" + material.MaterialId + "获取料型参数异常:," + ngTemplateResponseData.ErrorMsg);
                                }     
                            }
                        });
                        tasks.Add(task);
                    }

                    // Blocks until every material task has finished. GetResponsePacket reports a
                    // timeout as a failed response rather than throwing, so timeouts reach
                    // errorMessages. An exception thrown inside a task surfaces here as an
                    // AggregateException, is caught below and discards everything collected.
                    Task.WaitAll(tasks.ToArray());
                }
                else
                {
                    errorMessages.Add("GetAllMaterial异常:" + materialResponse.ErrorMsg);
                }
            }
            catch (Exception e)
            {
                // Any exception from the remote phase ends here, including an AggregateException
                // from WaitAll. Only the top-level exception's Message is kept.
                response.IsSuccess = false;
                response.ErrorMsg = "远程获取数据异常," + e.Message;
                return response;
            }
            // This is checked only after all tasks are done, so every failure is reported at once.
            // For example, two failed materials give the prefix followed by both messages joined
            // as "msgA ### msgB".
            if (errorMessages.Count > 0)
            {
                response.IsSuccess = false;
                response.ErrorMsg = "远程获取数据存在异常," + string.Join(" ### ", errorMessages);
                return response;
            }
            
            ImportDataInfos localData= new ImportDataInfos();
            try
            {
                // Converts each protobuf transfer type to its local entity list through the shared
                // mapper. If any mapping throws, the method returns before ImportLocalData, so the
                // local store is left as it was.
                localData.MaterialParams = MapperManager.Instance.Map<List<MaterialParamBuf>, List<MaterialParam>>(materialParams.ToList());
                localData.MaterialTypes = MapperManager.Instance.Map<List<MaterialTypeBuf>, List<MaterialType>>(materials.ToList());
                localData.NgTemplates= MapperManager.Instance.Map<List<NgTemplateBuf>, List<NgTemplate>>(ngTemplates.ToList());
                localData.NgTemplateItems= MapperManager.Instance.Map<List<NgTemplateItemBuf>, List<NgTemplateItem>>(ngTemplateItems.ToList());
                localData.Configurations = MapperManager.Instance.Map<List<ConfigurationBuf>, List<DataService.Configuration>>(configurationParams.ToList());
            }
            catch (Exception e)
            {
                response.IsSuccess = false;
                response.ErrorMsg = "转换数据存在异常," + e.Message;
                return response;
            }

            // The import result replaces the response built so far, so success now depends only on
            // ImportLocalData.
            response= _localDataService.ImportLocalData(localData);
            return response;
        }
        #region MaterialType

        //db可以连接平台数据库IsOnline=true，否则IsOnline=false
        public static ResponseData<MaterialTypeBuf> GetAllMaterial(this PlatformSocketClient client,bool isOnline=true)
        {
            // The online path asks the platform's MaterialTypeRepository. The offline path below
            // reads the local store filled by ReloadLocalData.
            if (isOnline)
            {
                // A fresh GUID serves as the correlation key. The reply is expected in
                // client.MapDatas under this same string, which GetResponsePacket polls for.
                string id = Guid.NewGuid().ToString();

                CallMethodParam request = new CallMethodParam()
                {
                    MethodName = "GetAll",
                    ClassName = nameof(MaterialTypeRepository),
                };

                // Only the presence of Operator.json is tested, not its contents. The path is
                // relative to the process's current working directory, so the result depends on
                // where the process was started.
                var operatorFile = Path.Combine(Directory.GetCurrentDirectory(), "Operator.json");

                if (File.Exists(operatorFile))
                {
                    request.MethodName = "GetOperator";
                }

                // The request is sent before polling starts, and the id given to Send must be the
                // same one passed to GetResponsePacket, or the wait always runs into the timeout.
                client.Send(PacketType.Request, request, id);

                var packet = GetResponsePacket(client, id);
                ResponseData<MaterialTypeBuf> response = GetResponse<MaterialTypeBuf>(packet);
                return response;
            }
            else
            {
                // Reads from the shared local store; the client is not used on this path.
                return _localDataService.GetAllMaterials();
            }
            }

        /// <summary>
        /// Online only. Sends the name as one String parameter to the repository's GetByName.
        /// </summary>
        public static ResponseData<MaterialTypeBuf> GetMaterialByName(this PlatformSocketClient client,string materialName)
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                MethodName = "GetByName",
                ClassName = nameof(MaterialTypeRepository),
            };
            // Params are positional, so the order of Add calls decides which remote argument each
            // value fills.
            request.Params.Add(new MethodParam()
            {
                Type = ParamType.String,
                IsRepeated = false,
                Value = materialName
            });

            client.Send(PacketType.Request, request, id);

            var packet = GetResponsePacket(client, id);
            ResponseData<MaterialTypeBuf> response = GetResponse<MaterialTypeBuf>(packet);
            return response;
        }
        #endregion

        #region MaterialParam
        /// <summary>
        /// The material id is sent with ParamType.Guid while its Value still travels as the string
        /// given. With isOnline false, the local store answers instead.
        /// </summary>
        public static ResponseData<MaterialParamBuf> GetMaterialParamByMaterialId(this PlatformSocketClient client, string materialId,bool isOnline =true)
        {
            if (isOnline)
            {
                string id = Guid.NewGuid().ToString();

                CallMethodParam request = new CallMethodParam()
                {
                    MethodName = "GetByMaterialId",
                    ClassName = nameof(MaterialParamRepository),
                };
                request.Params.Add(new MethodParam()
                {
                    Type = ParamType.Guid,
                    IsRepeated = false,
                    Value = materialId,
                });

                client.Send(PacketType.Request, request, id);

                var packet = GetResponsePacket(client, id);
                ResponseData<MaterialParamBuf> response = GetResponse<MaterialParamBuf>(packet);
                return response;
            }
            else
            {
                // Offline lookup in the store that ReloadLocalData filled.
                return _localDataService.GetMaterialParamByMaterialId(materialId);
            }
        }

        /// <summary>
        /// Online only. Sends one Guid-typed parameter holding the param id.
        /// </summary>
        public static ResponseData<MaterialParamBuf> GetMaterialParamByParamId(this PlatformSocketClient client, string paramId)
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                MethodName = "GetByParamId",
                ClassName = nameof(MaterialParamRepository),
            };
            request.Params.Add(new MethodParam()
            {
                Type = ParamType.Guid,
                IsRepeated = false,
                Value = paramId,
            });

            client.Send(PacketType.Request, request, id);

            var packet = GetResponsePacket(client, id);
            ResponseData<MaterialParamBuf> response = GetResponse<MaterialParamBuf>(packet);
            return response;
        }


        /// <summary>
        /// Sends two positional parameters: the material id tagged as Guid, then the parameter name
        /// as String. The remote method is the one named in MethodName below.
        /// </summary>
        public static ResponseData<MaterialParamBuf> GetMaterialParamByParamName(this PlatformSocketClient client, string materialId, string paramName)
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                MethodName = "GetByParamId",
                ClassName = nameof(MaterialParamRepository),
            };
            request.Params.Add(new MethodParam()
            {
                Type = ParamType.Guid,
                IsRepeated = false,
                Value = materialId,
            });
            request.Params.Add(new MethodParam()
            {
                Type = ParamType.String,
                IsRepeated = false,
                Value = paramName,
            });

            client.Send(PacketType.Request, request, id);

            var packet = GetResponsePacket(client, id);
            ResponseData<MaterialParamBuf> response = GetResponse<MaterialParamBuf>(packet);
            return response;
        }

        #endregion

        #region BinConvertItem

        /// <summary>
        /// Online only. Asks BinConvertItemRepository for the items of one material, passing the id
        /// as a Guid-typed parameter.
        /// </summary>
        public static ResponseData<BinConvertItemBuf> GetBinConvertItemByMaterialId(this PlatformSocketClient client, string materialId)
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                MethodName = "GetByMaterialId",
                ClassName = nameof(BinConvertItemRepository),
            };
            request.Params.Add(new MethodParam()
            {
                Type = ParamType.Guid,
                IsRepeated = false,
                Value = materialId,
            });

            client.Send(PacketType.Request, request, id);

            var packet = GetResponsePacket(client, id);
            ResponseData<BinConvertItemBuf> response = GetResponse<BinConvertItemBuf>(packet);
            return response;
        }

        #endregion

        #region BinFixItem

        /// <summary>
        /// Online only. Same request shape as the bin convert lookup, but aimed at
        /// BinFixItemRepository.
        /// </summary>
        public static ResponseData<BinFixItemBuf> GetBinFixItemByMaterialId(this PlatformSocketClient client, string materialId)
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                MethodName = "GetByMaterialId",
                ClassName = nameof(BinFixItemRepository),
            };
            request.Params.Add(new MethodParam()
            {
                Type = ParamType.Guid,
                IsRepeated = false,
                Value = materialId,
            });

            client.Send(PacketType.Request, request, id);

            var packet = GetResponsePacket(client, id);
            ResponseData<BinFixItemBuf> response = GetResponse<BinFixItemBuf>(packet);
            return response;
        }

        #endregion

        #region MarkPointItem

        /// <summary>
        /// Online only. Same request shape, aimed at MarkPointItemRepository.
        /// </summary>
        public static ResponseData<MarkPointItemBuf> GetMarkPointItemByMaterialId(this PlatformSocketClient client, string materialId)
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                MethodName = "GetByMaterialId",
                ClassName = nameof(MarkPointItemRepository),
            };
            request.Params.Add(new MethodParam()
            {
                Type = ParamType.Guid,
                IsRepeated = false,
                Value = materialId,
            });

            client.Send(PacketType.Request, request, id);

            var packet = GetResponsePacket(client, id);
            ResponseData<MarkPointItemBuf> response = GetResponse<MarkPointItemBuf>(packet);
            return response;
        }

        #endregion

        #region NgAIItem

        /// <summary>
        /// Online only. Sends the material id, tagged as Guid, and then the type string as a second
        /// positional parameter.
        /// </summary>
        public static ResponseData<NgAIItemBuf> GetNgAIItemByMaterialId(this PlatformSocketClient client, string materialId, string type)
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                MethodName = "GetByMaterialId",
                ClassName = nameof(NgAIItemRepository),
            };
            request.Params.Add(new MethodParam()
            {
                Type = ParamType.Guid,
                IsRepeated = false,
                Value = materialId,
            });
            request.Params.Add(new MethodParam()
            {
                Type = ParamType.String,
                IsRepeated = false,
                Value = type,
            });

            client.Send(PacketType.Request, request, id);

            var packet = GetResponsePacket(client, id);
            ResponseData<NgAIItemBuf> response = GetResponse<NgAIItemBuf>(packet);
            return response;
        }

        #endregion

        #region NgTemplate

        //db可以连接平台数据库IsOnline=true，否则IsOnline=false
        public static ResponseData<NgTemplateBuf> GetNgTemplateByMaterialId(this PlatformSocketClient client, string materialId,bool isOnline=true)
        {
            // Returns the templates of a material, either from the platform or from the local
            // store. ReloadLocalData uses the online path and imports only the first template.
            if (isOnline)
            {
                string id = Guid.NewGuid().ToString();

                CallMethodParam request = new CallMethodParam()
                {
                    MethodName = "GetByMaterialId",
                    ClassName = nameof(NgTemplateRepository),
                };
                request.Params.Add(new MethodParam()
                {
                    Type = ParamType.Guid,
                    IsRepeated = false,
                    Value = materialId,
                });

                client.Send(PacketType.Request, request, id);

                var packet = GetResponsePacket(client, id);
                ResponseData<NgTemplateBuf> response = GetResponse<NgTemplateBuf>(packet);
                return response;
            }
            else
            {
                // Offline lookup in the local store.
                return _localDataService.GetNgTemplateByMaterialId(materialId);
            }
                
        }

        #endregion

        #region NgTemplateItem

        /// <summary>
        /// Takes a template id and returns that template's items, not the template itself.
        /// ReloadLocalData calls it with the TemplateId of the first template.
        /// </summary>
        public static ResponseData<NgTemplateItemBuf> GetNgTemplateByTemplateId(this PlatformSocketClient client, string templateId,bool isOnline=true)
        {
            if (isOnline)
            {
                string id = Guid.NewGuid().ToString();

                CallMethodParam request = new CallMethodParam()
                {
                    MethodName = "GetByTemplateId",
                    ClassName = nameof(NgTemplateItemRepository),
                };
                request.Params.Add(new MethodParam()
                {
                    Type = ParamType.Guid,
                    IsRepeated = false,
                    Value = templateId,
                });

                client.Send(PacketType.Request, request, id);

                var packet = GetResponsePacket(client, id);
                ResponseData<NgTemplateItemBuf> response = GetResponse<NgTemplateItemBuf>(packet);
                return response;
            }
            else
            {
            // Offline lookup of the items stored for this template id.
            return _localDataService.GetNgTemplateItemsByTemplateId(templateId);
        }
        }
        
        #endregion

        #region Configuration

        /// <summary>
        /// Looks up configurations by target object value and child node. childNode defaults to an
        /// empty string, which is still sent as the second parameter, so the remote method always
        /// receives two values.
        /// </summary>
        public static ResponseData<ConfigurationBuf> GetConfigurationByObjValue(this PlatformSocketClient client,
                                                                                string objValue,
                                                                                string childNode = "",
                                                                                bool isOnline = true)
        {
            if (isOnline)
            {
                string id = Guid.NewGuid().ToString();

                CallMethodParam request = new CallMethodParam()
                {
                    MethodName = "GetBytargetOjbectValue",
                    ClassName = nameof(ConfigurationRepository),
                };
                request.Params.Add(new MethodParam()
                {
                    Type = ParamType.String,
                    IsRepeated = false,
                    Value = objValue,
                });
                request.Params.Add(new MethodParam()
                {
                    Type = ParamType.String,
                    IsRepeated = false,
                    Value = childNode,
                });

                client.Send(PacketType.Request, request, id);

                var packet = GetResponsePacket(client, id);
                ResponseData<ConfigurationBuf> response = GetResponse<ConfigurationBuf>(packet);
                return response;
            }
            else
            {
                // The offline path passes both keys to the local store unchanged.
                return _localDataService.GetConfigurationByObjValue(objValue, childNode);
            }
        }
        #endregion

        #region BlobConfiguration

        /// <summary>
        /// Online only. The subgroup name defaults to an empty string and is always sent as the
        /// second String parameter.
        /// </summary>
        public static ResponseData<BlobConfigurationBuf> GetBlobConfigByGroupName(this PlatformSocketClient client,string groupName,string subgroupName = "")
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                MethodName = "GetByGroupName",
                ClassName = nameof(BlobConfigurationRepository),
            };
            request.Params.Add(new MethodParam()
            {
                Type = ParamType.String,
                IsRepeated = false,
                Value = groupName,
            });
            request.Params.Add(new MethodParam()
            {
                Type = ParamType.String,
                IsRepeated = false,
                Value = subgroupName,
            });

            client.Send(PacketType.Request, request, id);

            var packet = GetResponsePacket(client, id);
            ResponseData<BlobConfigurationBuf> response = GetResponse<BlobConfigurationBuf>(packet);
            return response;
        }

        /// <summary>
        /// Sends three String parameters in the order groupName, name, subgroupName, matching this
        /// method's own parameter order.
        /// </summary>
        public static ResponseData<BlobConfigurationBuf> GetBlobConfigByName(this PlatformSocketClient client,string groupName, string name, string subgroupName = "")
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                MethodName = "GetByName",
                ClassName = nameof(BlobConfigurationRepository),
            };
            request.Params.Add(new MethodParam()
            {
                Type = ParamType.String,
                IsRepeated = false,
                Value = groupName,
            });
            request.Params.Add(new MethodParam()
            {
                Type = ParamType.String,
                IsRepeated = false,
                Value = name,
            });
            request.Params.Add(new MethodParam()
            {
                Type = ParamType.String,
                IsRepeated = false,
                Value = subgroupName,
            });

            client.Send(PacketType.Request, request, id);

            var packet = GetResponsePacket(client, id);
            ResponseData<BlobConfigurationBuf> response = GetResponse<BlobConfigurationBuf>(packet);
            return response;
        }

        /// <summary>
        /// Online only. Looks up blob configurations by a single tag string.
        /// </summary>
        public static ResponseData<BlobConfigurationBuf> GetBlobConfigByTag(this PlatformSocketClient client, string tag)
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                MethodName = "GetByTag",
                ClassName = nameof(BlobConfigurationRepository),
            };
            request.Params.Add(new MethodParam()
            {
                Type = ParamType.String,
                IsRepeated = false,
                Value = tag,
            });

            client.Send(PacketType.Request, request, id);

            var packet = GetResponsePacket(client, id);
            ResponseData<BlobConfigurationBuf> response = GetResponse<BlobConfigurationBuf>(packet);
            return response;
        }

        /// <summary>
        /// Uses PacketType.Modify instead of Request, like every method below that changes data.
        /// The untyped GetResponse keeps only the success flag and error text; no payload is
        /// returned.
        /// </summary>
        public static ResponseData CopyBlobConfig(this PlatformSocketClient client, string sourceGroupName, string targetGroupName)
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                MethodName = "Copy",
                ClassName = nameof(BlobConfigurationRepository),
            };
            request.Params.Add(new MethodParam()
            {
                Type = ParamType.String,
                IsRepeated = false,
                Value = sourceGroupName,
            });
            request.Params.Add(new MethodParam()
            {
                Type = ParamType.String,
                IsRepeated = false,
                Value = targetGroupName,
            });

            client.Send(PacketType.Modify, request, id);

            var packet = GetResponsePacket(client, id);
            ResponseData response = GetResponse(packet);
            return response;
        }

        /// <summary>
        /// Builds one BlobConfigurationBuf with a newly generated Id. It is sent as protobuf bytes
        /// inside a Custom parameter whose CustomTypeName names the message type.
        /// ByteString.CopyFrom copies the caller's array, so later changes to content do not alter
        /// what is sent.
        /// </summary>
        public static ResponseData AddOrUpdateBlobConfig(this PlatformSocketClient client,
                                                         string name,
                                                         string type,
                                                         string groupName,
                                                         string tag,
                                                         byte[] content,
                                                         string subgroupName = "")
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                MethodName = "AddOrUpdateBlobConfiguration",
                ClassName = nameof(BlobConfigurationRepository),
            };

            MethodParam param = new MethodParam()
            {
                Type = ParamType.Custom,
                CustomTypeName = nameof(BlobConfigurationBuf)
            };

            BlobConfigurationBuf item = new BlobConfigurationBuf()
            {
                Id = Guid.NewGuid().ToString(),
                GroupName = groupName,
                Tag = tag,
                Name = name,
                Type = type,
                Content = ByteString.CopyFrom(content),
                SubgroupName = subgroupName
            };

            // The parameter is attached before its value is filled in. This works because the
            // request holds a reference to the same MethodParam object. The value must be added
            // before Send below, however.
            request.Params.Add(param);

            param.CustomTypeValue.Add(item.ToByteString());

            client.Send(PacketType.Modify, request, id);

            var packet = GetResponsePacket(client, id);
            ResponseData response = GetResponse(packet);
            return response;
        }

        /// <summary>
        /// Same as AddOrUpdateBlobConfig, but calls InsertBlobConfiguration and leaves SubgroupName
        /// unset on the message.
        /// </summary>
        public static ResponseData AddBlobConfig(this PlatformSocketClient client,
                                                 string name,
                                                 string type,
                                                 string groupName,
                                                 string tag,
                                                 byte[] content)
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                MethodName = "InsertBlobConfiguration",
                ClassName = nameof(BlobConfigurationRepository),
            };

            MethodParam param = new MethodParam()
            {
                Type = ParamType.Custom,
                CustomTypeName = nameof(BlobConfigurationBuf)
            };

            BlobConfigurationBuf item = new BlobConfigurationBuf()
            {
                Id = Guid.NewGuid().ToString(),
                GroupName = groupName,
                Tag = tag,
                Name = name,
                Type = type,
                Content = ByteString.CopyFrom(content),
            };

            request.Params.Add(param);

            param.CustomTypeValue.Add(item.ToByteString());

            client.Send(PacketType.Modify, request, id);

            var packet = GetResponsePacket(client, id);
            ResponseData response = GetResponse(packet);
            return response;
        }

        /// <summary>
        /// Batch insert. Each config is serialized into its own CustomTypeValue entry of one
        /// repeated parameter. Ids are sent as the caller supplied them, none are generated, and an
        /// empty sequence sends the parameter with no entries.
        /// </summary>
        public static ResponseData AddBlobConfig(this PlatformSocketClient client, IEnumerable<BlobConfigurationBuf> configs)
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                ClassName = nameof(BlobConfigurationRepository),
                MethodName = "BatchInsertBlobConfiguration"
            };

            MethodParam param = new MethodParam()
            {
                Type = ParamType.Custom,
                CustomTypeName = nameof(BlobConfigurationBuf),
                IsRepeated = true
            };

            foreach (BlobConfigurationBuf config in configs)
            {
                param.CustomTypeValue.Add(config.ToByteString());
            }

            request.Params.Add(param);

            client.Send(PacketType.Modify, request, id);

            var packet = GetResponsePacket(client, id);
            ResponseData response = GetResponse(packet);
            return response;
        }

        /// <summary>
        /// Sends the caller's message exactly as given, Id included, as a single Custom parameter.
        /// </summary>
        public static ResponseData UpdateBlobConfig(this PlatformSocketClient client, BlobConfigurationBuf config)
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                ClassName = nameof(BlobConfigurationRepository),
                MethodName = "UpdateBlobConfiguration"
            };

            MethodParam param = new MethodParam()
            {
                Type = ParamType.Custom,
                CustomTypeName = nameof(BlobConfigurationBuf)
            };

            param.CustomTypeValue.Add(config.ToByteString());

            request.Params.Add(param);

            client.Send(PacketType.Modify, request, id);

            var packet = GetResponsePacket(client, id);
            ResponseData response = GetResponse(packet);
            return response;
        }

        /// <summary>
        /// Batch update. The sequence is enumerated once, and each config becomes one
        /// CustomTypeValue entry of a single parameter.
        /// </summary>
        public static ResponseData UpdateBlobConfig(this PlatformSocketClient client, IEnumerable<BlobConfigurationBuf> configs)
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                ClassName = nameof(BlobConfigurationRepository),
                MethodName = "BatchUpdateBlobConfiguration"
            };

            MethodParam param = new MethodParam()
            {
                Type = ParamType.Custom,
                CustomTypeName = nameof(BlobConfigurationBuf)
            };

            foreach (BlobConfigurationBuf config in configs)
            {
                param.CustomTypeValue.Add(config.ToByteString());
            }

            request.Params.Add(param);

            client.Send(PacketType.Modify, request, id);

            var packet = GetResponsePacket(client, id);
            ResponseData response = GetResponse(packet);
            return response;
        }

        /// <summary>
        /// Only GroupName, Name and Content are set on the sent message. Id, Tag, Type and
        /// SubgroupName are left unset.
        /// </summary>
        public static ResponseData UpdateBlobConfigByName(this PlatformSocketClient client, string groupName, string name, byte[] content)
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                ClassName = nameof(BlobConfigurationRepository),
                MethodName = "UpdateByName"
            };

            MethodParam param = new MethodParam()
            {
                Type = ParamType.Custom,
                CustomTypeName = nameof(BlobConfigurationBuf)
            };

            BlobConfigurationBuf item = new BlobConfigurationBuf()
            {
                GroupName = groupName,
                Name = name,
                Content = ByteString.CopyFrom(content),
            };

            request.Params.Add(param);

            param.CustomTypeValue.Add(item.ToByteString());

            client.Send(PacketType.Modify, request, id);

            var packet = GetResponsePacket(client, id);
            ResponseData response = GetResponse(packet);
            return response;
        }

        /// <summary>
        /// Sends groupName, then name, as two String parameters to DeleteByName.
        /// </summary>
        public static ResponseData DeleteBlobConfigByName(this PlatformSocketClient client,string groupName, string name)
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                ClassName = nameof(BlobConfigurationRepository),
                MethodName = "DeleteByName"
            };

            request.Params.Add(new MethodParam()
            {
                Type = ParamType.String,
                IsRepeated = false,
                Value = groupName,
            });
            request.Params.Add(new MethodParam()
            {
                Type = ParamType.String,
                IsRepeated = false,
                Value = name,
            });

            client.Send(PacketType.Modify, request, id);

            var packet = GetResponsePacket(client, id);
            ResponseData response = GetResponse(packet);
            return response;
        }

        /// <summary>
        /// Send and GetResponsePacket both receive configId as the correlation key, so the reply is
        /// matched in MapDatas under the config's id rather than under a generated GUID.
        /// </summary>
        public static ResponseData DeleteBlobConfigById(this PlatformSocketClient client, string configId)
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                ClassName = nameof(BlobConfigurationRepository),
                MethodName = "DeleteById"
            };

            request.Params.Add(new MethodParam()
            {
                Type = ParamType.String,
                Value = configId,
            });

            client.Send(PacketType.Modify, request, configId);

            var packet = GetResponsePacket(client, configId);
            ResponseData response = GetResponse(packet);
            return response;
        }

        /// <summary>
        /// All ids travel in one String parameter as a JSON array. For example, the ids "a" and "b"
        /// become the text ["a","b"], and IsRepeated is set to true.
        /// </summary>
        public static ResponseData DeleteBlobConfigById(this PlatformSocketClient client, IEnumerable<string> configIds)
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                ClassName = nameof(BlobConfigurationRepository),
                MethodName = "BatchDeleteById"
            };

            request.Params.Add(new MethodParam()
            {
                Type = ParamType.String,
                IsRepeated = true,
                Value = JsonConvert.SerializeObject(configIds),
            });

            client.Send(PacketType.Modify, request, id);

            var packet = GetResponsePacket(client, id);
            ResponseData response = GetResponse(packet);
            return response;
        }

        #endregion

        #region AlgorithmGeneralParam

        /// <summary>
        /// Sends configurations as one repeated Custom parameter to BatchUpdateConfiguration. With
        /// isOnline false, the same sequence is handed to the local store instead.
        /// </summary>
        public static ResponseData UpdateConfiguration(this PlatformSocketClient client, IEnumerable<ConfigurationBuf> configs, bool isOnline = true)
        {
            if (isOnline)
            {
                string id = Guid.NewGuid().ToString();

                CallMethodParam request = new CallMethodParam()
                {
                    MethodName = "BatchUpdateConfiguration",
                    ClassName = nameof(ConfigurationRepository),
                };
                MethodParam param = new MethodParam()
                {
                    Type = ParamType.Custom,
                    CustomTypeName = nameof(ConfigurationBuf),
                    IsRepeated = true
                };

                foreach (ConfigurationBuf config in configs)
                {
                    param.CustomTypeValue.Add(config.ToByteString());
                }

                request.Params.Add(param);

                client.Send(PacketType.Modify, request, id);

                var packet = GetResponsePacket(client, id);
                ResponseData response = GetResponse(packet);
                return response;
            }
            else
            {
                return _localDataService.UpdateConfiguration(configs);
            }
        }

        #endregion

        #region Completed
        /// <summary>
        /// Reports a finished upload, sending the AOI id as the text of an Int-typed parameter. It
        /// still blocks until a reply or the timeout, but discards the packet, so the caller cannot
        /// tell success, failure or timeout apart.
        /// </summary>
        public static void AOIUploadCompleted(this PlatformSocketClient client, int aoiId)
        {
            string id = Guid.NewGuid().ToString();

            CallMethodParam request = new CallMethodParam()
            {
                MethodName = "AOIUpload",
                ClassName = nameof(Completed)
            };

            request.Params.Add(new MethodParam()
            {
                Type = ParamType.Int,
                IsRepeated = false,
                Value = aoiId.ToString(),
            });

            client.Send(PacketType.Modify, request, id);

            GetResponsePacket(client, id);
        }
        #endregion

        /// <summary>
        /// Copies IsSuccess and, on success, unpacks each Any in the packet as T. TryUnpack
        /// succeeds only when the Any's type URL matches T's message descriptor, so entries of any
        /// other type are skipped without error. A successful response can therefore hold fewer
        /// items than the packet carried. On failure, Datas stays as constructed and only ErrorMsg
        /// is filled.
        /// </summary>
        private static ResponseData<T> GetResponse<T>(ResponsePacket packet) where T : IMessage, new()
        {
            ResponseData<T> response = new ResponseData<T>();

            if (packet.IsSuccess)
            {
                response.IsSuccess = packet.IsSuccess;

                foreach (Any data in packet.ResponseDatas)
                {
                    if (data.TryUnpack<T>(out T config))
                        response.Datas.Add(config);
                }
            }
            else
            {
                response.IsSuccess = packet.IsSuccess;
                response.ErrorMsg = packet.ErrorInfo;
            }

            return response;
        }

        /// <summary>
        /// Copies the success flag and the error text whatever the outcome, and ignores any
        /// ResponseDatas the packet holds.
        /// </summary>
        private static ResponseData GetResponse(ResponsePacket packet)
        {
            ResponseData response = new ResponseData();

            response.IsSuccess = packet.IsSuccess;
            response.ErrorMsg = packet.ErrorInfo;

            return response;
        }

        /// <summary>
        /// Blocks the calling thread until the reply stored under id appears in client.MapDatas or
        /// until milliseconds elapse. TryRemove takes the packet out of the map, so each reply is
        /// consumed once. If a reply arrives after the timeout, nothing in this class removes it.
        /// ReloadLocalData runs one of these loops per material task at the same time.
        /// </summary>
        private static ResponsePacket GetResponsePacket(PlatformSocketClient client, string id)
        {
            ResponsePacket packet = null;
            // The timer starts once, before the loop, so the limit covers the whole wait and not
            // each pass.
            Task task = Task.Delay(milliseconds);

            while (true)
            {
                // The timeout is tested before TryRemove. If the timer expires during the final
                // sleep, a packet that has just arrived is not taken, and the call reports a
                // timeout.
                if (task.IsCompleted)
                {
                    packet = new ResponsePacket()
                    {
                        IsSuccess = false,
                        ErrorInfo = "任务超时"
                    };
                    break;
                }

                // On a miss, TryRemove sets packet to null and the loop goes on. On a hit, the
                // packet received is the one returned.
                if (client.MapDatas.TryRemove(id, out packet))
                    break;

                // A plain sleep instead of an await, so the thread is held for the whole wait, up
                // to the value of milliseconds.
                Thread.Sleep(circulateTime);
            }

            return packet;
        }
    }
}
