#pragma warning disable CS0618 // Suppress warnings about [Obsolete] member usage in generated code.

namespace GalteVan.Communicator.BusinessLogic.Converters.Json
{
    /// <summary>
    /// Provides a <see cref="global::System.Text.Json.Serialization.JsonSerializerContext"/> instance.
    /// </summary>
    internal partial class AppJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ChatListItemCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(long),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "Topic",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "GroupId",
                ParameterType = typeof(long),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "AuthorId",
                ParameterType = typeof(long),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "AuthorName",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "Status",
                ParameterType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStatus),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "DateCreatedAt",
                ParameterType = typeof(global::System.DateTime),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "AssignedIds",
                ParameterType = typeof(long[]),
                Position = 7,
                IsNullable = true,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "TransferFiles",
                ParameterType = typeof(bool),
                Position = 8,
                IsNullable = false,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "Joined",
                ParameterType = typeof(bool),
                Position = 9,
                IsNullable = false,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "ClientId",
                ParameterType = typeof(long),
                Position = 10,
                IsNullable = false,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "ClientName",
                ParameterType = typeof(string),
                Position = 11,
                IsNullable = true,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "ClientUrl",
                ParameterType = typeof(string),
                Position = 12,
                IsNullable = true,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "Referrer",
                ParameterType = typeof(string),
                Position = 13,
                IsNullable = true,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "ContactName",
                ParameterType = typeof(string),
                Position = 14,
                IsNullable = true,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "ContactUrl",
                ParameterType = typeof(string),
                Position = 15,
                IsNullable = true,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "Company",
                ParameterType = typeof(string),
                Position = 16,
                IsNullable = true,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "Phone",
                ParameterType = typeof(string),
                Position = 17,
                IsNullable = true,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "Email",
                ParameterType = typeof(string),
                Position = 18,
                IsNullable = true,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "Account",
                ParameterType = typeof(string),
                Position = 19,
                IsNullable = true,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "IpAddress",
                ParameterType = typeof(string),
                Position = 20,
                IsNullable = true,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "IpAddressGeoInfo",
                ParameterType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.GeoInfo),
                Position = 21,
                IsNullable = true,
                IsMemberInitializer = true,
            },

            new()
            {
                Name = "LastMessage",
                ParameterType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage),
                Position = 22,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatListItem[]> ChatListItemArray
        {
            get => _ChatListItemArray ?? (_ChatListItemArray = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatListItem[]>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatListItem[])));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatListItem[]> Create_ChatListItemArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatListItem[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatListItem[]> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatListItem[]> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = ChatListItemArraySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatListItem>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ChatListItemArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatListItem[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                global::System.Text.Json.JsonSerializer.Serialize(writer, value[i], ChatListItem);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage> ChatMessage
        {
            get => _ChatMessage ?? (_ChatMessage = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage> Create_ChatMessage(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage), new ChatMessageFromArrayConverter(), options, true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage[]> ChatMessageArray
        {
            get => _ChatMessageArray ?? (_ChatMessageArray = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage[]>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage[])));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage[]> Create_ChatMessageArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage[]> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage[]> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = ChatMessageArraySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ChatMessageArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                global::System.Text.Json.JsonSerializer.Serialize(writer, value[i], ChatMessage);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment> ChatMessageAttachment
        {
            get => _ChatMessageAttachment ?? (_ChatMessageAttachment = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment> Create_ChatMessageAttachment(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (object[] args) => new global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment
                    {
                        Id = (long)args[0],
                        Name = (string)args[1],
                        Mime = (string)args[2],
                        Size = (int)args[3],
                        Preview = (global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachmentPreview?)args[4],
                        Type = (int)args[5],
                    },
                    PropertyMetadataInitializer = _ => ChatMessageAttachmentPropInit(options),
                    ConstructorParameterMetadataInitializer = ChatMessageAttachmentCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = ChatMessageAttachmentSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ChatMessageAttachmentPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment).GetProperty("Id", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment).GetProperty("Name", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment)obj).Mime,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Mime",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment).GetProperty("Mime", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment)obj).Size,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Size",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment).GetProperty("Size", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachmentPreview>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment)obj).Preview,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Preview",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment).GetProperty("Preview", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachmentPreview), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachmentPreview>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment)obj).Type,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Type",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment).GetProperty("Type", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info5);

            return properties;
        }
    }
}
