#pragma warning disable CS0618
namespace GalteVan.Communicator.BusinessLogic.Converters.Json
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Provides a context instance suitable for JSON serialization or deserialization.
    /// </summary>
    internal partial class AppJsonSerializerContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        #nullable disable annotations
        private static JsonPropertyInfo[] UserShortPropInit(JsonSerializerOptions options)
        {
            var info = new JsonPropertyInfo[11];

            var id = new JsonPropertyInfoValues<long>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.UserShort)obj).Id,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort).GetProperty("Id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(long), System.Array.Empty<global::System.Type>(), null)
            };
            info[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, id);

            var type = new JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.UserType>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.UserShort)obj).Type,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Type",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort).GetProperty("Type", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserType), System.Array.Empty<global::System.Type>(), null)
            };
            info[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.UserType>(options, type);

            var name = new JsonPropertyInfoValues<string?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.UserShort)obj).Name,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort).GetProperty("Name", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<global::System.Type>(), null)
            };
            info[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, name);

            var status = new JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.UserShort)obj).Status,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort).GetProperty("Status", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<global::System.Type>(), null)
            };
            info[3] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, status);

            var position = new JsonPropertyInfoValues<string?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.UserShort)obj).Position,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Position",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort).GetProperty("Position", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<global::System.Type>(), null)
            };
            info[4] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, position);

            var departmentId = new JsonPropertyInfoValues<long>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.UserShort)obj).DepartmentId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DepartmentId",
                JsonPropertyName = "department",
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort).GetProperty("DepartmentId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(long), System.Array.Empty<global::System.Type>(), null)
            };
            info[5] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, departmentId);

            var sex = new JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.UserShort)obj).Sex,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sex",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort).GetProperty("Sex", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<global::System.Type>(), null)
            };
            info[6] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, sex);

            var usePhoto = new JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.UserShort)obj).UsePhoto,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UsePhoto",
                JsonPropertyName = "use_photo",
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort).GetProperty("UsePhoto", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<global::System.Type>(), null)
            };
            info[7] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, usePhoto);

            var email = new JsonPropertyInfoValues<string?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.UserShort)obj).Email,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Email",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort).GetProperty("Email", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<global::System.Type>(), null)
            };
            info[8] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, email);

            var photoId = new JsonPropertyInfoValues<long>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.UserShort)obj).PhotoId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PhotoId",
                JsonPropertyName = "photo_id",
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort).GetProperty("PhotoId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(long), System.Array.Empty<global::System.Type>(), null)
            };
            info[9] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, photoId);

            var photo = new JsonPropertyInfoValues<string?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.UserShort)obj).Photo,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Photo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort).GetProperty("Photo", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<global::System.Type>(), null)
            };
            info[10] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, photo);

            return info;
        }

        private void UserShortSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GalteVan.Communicator.BusinessLogic.Models.UserShort? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteNumber(PropName_Id, value.Id);
            writer.WritePropertyName(PropName_Type);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Type, UserType);
            writer.WriteString(PropName_Name, value.Name);
            writer.WriteBoolean(PropName_Status, value.Status);
            writer.WriteString(PropName_Position, value.Position);
            writer.WriteNumber(PropName_department, value.DepartmentId);
            writer.WriteBoolean(PropName_Sex, value.Sex);
            writer.WriteBoolean(PropName_use_photo, value.UsePhoto);
            writer.WriteString(PropName_Email, value.Email);
            writer.WriteNumber(PropName_photo_id, value.PhotoId);
            writer.WriteString(PropName_Photo, value.Photo);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] UserShortCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Id",
                ParameterType = typeof(long),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Type",
                ParameterType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserType),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Status",
                ParameterType = typeof(bool),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Position",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "DepartmentId",
                ParameterType = typeof(long),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Sex",
                ParameterType = typeof(bool),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "UsePhoto",
                ParameterType = typeof(bool),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Email",
                ParameterType = typeof(string),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "PhotoId",
                ParameterType = typeof(long),
                Position = 9,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Photo",
                ParameterType = typeof(string),
                Position = 10,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };
        #nullable enable annotations

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.UserShort[]> UserShortArray => _UserShortArray ?? (_UserShortArray = (JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.UserShort[]>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort[])));
        private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.UserShort[]> Create_UserShortArray(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.UserShort[]>(options, out JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.UserShort[]>? jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.UserShort[]> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = UserShortArraySerializeHandler
                };

                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::GalteVan.Communicator.BusinessLogic.Models.UserShort>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void UserShortArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GalteVan.Communicator.BusinessLogic.Models.UserShort?[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                UserShortSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.UserType> UserType => _UserType ?? (_UserType = (JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.UserType>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserType)));
        private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.UserType> Create_UserType(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.UserType>(options, out JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.UserType>? jsonTypeInfo))
            {
                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::GalteVan.Communicator.BusinessLogic.Models.UserType>(options, System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::GalteVan.Communicator.BusinessLogic.Models.UserType>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.WorkState> WorkState => _WorkState ?? (_WorkState = (JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.WorkState>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.WorkState)));
    }
}
#pragma warning restore CS0618
