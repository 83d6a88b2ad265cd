/*
 * Describes how System.Text.Json reads and writes the history result models (HistoryResult and
 * HistoryModules) and how it builds LoginLocalization, as part of a partial context that is also
 * its own type-info resolver. Each public property caches in a backing field what
 * Options.GetTypeInfo resolves for its type. Each Create_ method builds that object metadata
 * unless the options supply a converter at run time. The metadata links a property list, used to
 * read and write members by name, with a parameter table that orders the values passed to an
 * object-initializer creator and a writer that emits JSON directly. HistoryResult's writer nests
 * HistoryModules' writer, which in turn calls the chat-item list writer.
 */
#nullable disable

namespace GalteVan.Communicator.BusinessLogic.Converters.Json
{
    internal partial class AppJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Lists 17 init-only members of the history item data type, positions 0 to 16, for
        /// building it during deserialization. Each Position is the index in the args array that
        /// the matching creator casts back to the member type. The entries must stay in the same
        /// order as that creator's casts, or values land in the wrong members or the unboxing casts
        /// fail.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HistoryItemDataCtorParamInit()
        {
            // Each entry sets IsMemberInitializer to true, so these are object-initializer
            // assignments and not real constructor parameters. The type therefore needs no
            // constructor that takes these values.
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    // The string entries allow null (IsNullable true), so a JSON null or a missing
                    // value can fill the slot without error.
                    Name = "Url",
                    ParameterType = typeof(string),
                    Position = 0,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Title",
                    ParameterType = typeof(string),
                    Position = 1,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Mark",
                    ParameterType = typeof(string),
                    Position = 2,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    // The bool entries cannot be null, so their slots must hold a boxed bool when
                    // the creator unboxes them.
                    Name = "IsAssign",
                    ParameterType = typeof(bool),
                    Position = 3,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "IsAssignPersonal",
                    ParameterType = typeof(bool),
                    Position = 4,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "IsResponsible",
                    ParameterType = typeof(bool),
                    Position = 5,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "IsAuthor",
                    ParameterType = typeof(bool),
                    Position = 6,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "IsFavorite",
                    ParameterType = typeof(bool),
                    Position = 7,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "IsTimeLimit",
                    ParameterType = typeof(bool),
                    Position = 8,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "IsPriority",
                    ParameterType = typeof(bool),
                    Position = 9,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    // Category is a nullable enum, so unlike the plain bool slots, its slot may be
                    // null.
                    Name = "Category",
                    ParameterType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.EmailCategory?),
                    Position = 10,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Status",
                    ParameterType = typeof(string),
                    Position = 11,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    // CommentsCount is the only int slot. Like the bools, it cannot be null.
                    Name = "CommentsCount",
                    ParameterType = typeof(int),
                    Position = 12,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "CommunicatorTabs",
                    ParameterType = typeof(bool),
                    Position = 13,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "StatusMessage",
                    ParameterType = typeof(string),
                    Position = 14,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "IsPhotoChanged",
                    ParameterType = typeof(bool),
                    Position = 15,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "CommunicatorSettings",
                    ParameterType = typeof(bool),
                    Position = 16,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
            };
        }

        /// <summary>
        /// Returns the cached metadata for HistoryModules. The first read asks Options.GetTypeInfo
        /// and stores the result in _HistoryModules. Later reads reuse that field, so the options
        /// are consulted only while the field is still null.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryModules> HistoryModules
        {
            get => _HistoryModules ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryModules>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryModules));
        }

        /// <summary>
        /// Builds the HistoryModules metadata for the given options. When the options carry a
        /// converter for the type, that converter's type info is returned instead. Otherwise an
        /// object description is assembled from the property list, the parameter table and the
        /// direct writer below.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryModules> Create_HistoryModules(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The object metadata is built only when this check fails. A converter found at run
            // time takes precedence over all the member wiring in this branch.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryModules>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryModules>? jsonTypeInfo))
            {
                // ObjectCreator is null, so deserialization must go through the parameterized
                // creator. That creator receives the collected member values in args, indexed by
                // the Positions from HistoryModulesCtorParamInit, and assigns them in an object
                // initializer.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryModules> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryModules
                    {
                        // args[0] holds the chat-item list, or null when none was read. The cast
                        // allows null because the parameter is nullable.
                        ChatModuleItems = (global::System.Collections.Generic.IReadOnlyList<global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem>?)args[0],
                    },
                    PropertyMetadataInitializer = _ => HistoryModulesPropInit(options),
                    ConstructorParameterMetadataInitializer = HistoryModulesCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryModules).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = HistoryModulesSerializeHandler,
                };

                // Combines the options with the object description. The resulting info handles
                // both reading, through the creator and properties, and writing, through
                // SerializeHandler.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryModules>(options, objectInfo);
                // A null NumberHandling sets no override for this type, so number handling falls
                // back to what the options specify.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the source of the info. This runs on both branches, including
            // the converter path.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the one-element property list for HistoryModules. The options are passed in so
        /// that CreatePropertyInfo can resolve converters and naming against them.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HistoryModulesPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem>>
            {
                // Reading uses the static Getter. The Setter always throws because the member is
                // init-only. Any value read from JSON must therefore reach the object through the
                // creator's args, never through this setter.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryModules),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryModules)obj).ChatModuleItems,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ChatModuleItems",
                JsonPropertyName = "19",
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryModules).GetProperty("ChatModuleItems", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem>), global::System.Type.EmptyTypes, modifiers: null),
            };

            // The index here and the array size of 1 must match. An unfilled slot would leave a
            // null entry in the returned list.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            return properties;
        }

        /// <summary>
        /// Writes HistoryModules straight to the writer without going through the property list. A
        /// null model becomes a JSON null. Otherwise the output is an object whose only member
        /// takes its name from EncodedPropName_3139 and whose value is the chat-item list.
        /// </summary>
        private void HistoryModulesSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryModules? value)
        {
            if (value == null)
            {
                // Returning right after the null keeps the writer balanced. No start-object has
                // been written that would need a matching end.
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName(EncodedPropName_3139);
            // The list writer receives the list even when it is null, so it decides how a null
            // list is written.
            IReadOnlyListChatModuleItemSerializeHandler(writer, value.ChatModuleItems);

            // Closes the object opened above. Every non-null path writes one start and one end.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Supplies the single args slot for HistoryModules. Position 0 matches the args[0] cast in
        /// the creator, and IsNullable true lets the slot stay null when no list was read.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HistoryModulesCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "ChatModuleItems",
                    ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem>),
                    Position = 0,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
            };
        }

        /// <summary>
        /// Returns the cached metadata for HistoryResult. It follows the same lazy pattern as
        /// HistoryModules, storing the first Options.GetTypeInfo result in _HistoryResult.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult> HistoryResult
        {
            get => _HistoryResult ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult));
        }

        /// <summary>
        /// Builds the HistoryResult metadata, giving a runtime converter from the options
        /// precedence over the object description.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult> Create_HistoryResult(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult>? jsonTypeInfo))
            {
                // The creator reads three args slots. Slots 0 and 2 are reference types that may
                // be null. Slot 1 is unboxed to long, so it must hold a boxed long.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult
                    {
                        // For example, if reading yields a list of two items, next_tid 42 and a
                        // modules object, args becomes [list, 42L, modules], and the initializer
                        // assigns them to History, NextTid and Modules in that order.
                        History = (global::System.Collections.Generic.IReadOnlyList<global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryItem>?)args[0],
                        NextTid = (long)args[1],
                        Modules = (global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryModules?)args[2],
                    },
                    PropertyMetadataInitializer = _ => HistoryResultPropInit(options),
                    ConstructorParameterMetadataInitializer = HistoryResultCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = HistoryResultSerializeHandler,
                };

                // Turns the description into the info used for both directions, exactly as for
                // HistoryModules.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult>(options, objectInfo);
                // Leaves number handling to the options, which also applies to NextTid when it is
                // read through metadata.
                jsonTypeInfo.NumberHandling = null;
            }

            // Records this context as the resolver that produced the info, on both branches.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the three-entry property list, one entry each for History, NextTid and Modules,
        /// in the same order as the constructor positions.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HistoryResultPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            // History has a null JsonPropertyName, so its JSON name is derived from the property
            // name "History" under the options' naming rules.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryItem>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult)obj).History,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "History",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult).GetProperty("History", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryItem>), global::System.Type.EmptyTypes, modifiers: null),
            };

            // Fills slot 0. The array was sized to exactly 3 entries.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // NextTid is a non-nullable long whose JSON name is fixed as "next_tid" and is not
            // derived from the property name.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult)obj).NextTid,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NextTid",
                JsonPropertyName = "next_tid",
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult).GetProperty("NextTid", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(long), global::System.Type.EmptyTypes, modifiers: null),
            };

            // Fills slot 1. Like the others, this entry's Setter throws, so values arrive only
            // through the creator.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // Modules has a null JsonPropertyName, like History, so its name comes from "Modules".
            // Its value is described by the HistoryModules metadata above.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryModules>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult)obj).Modules,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Modules",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult).GetProperty("Modules", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryModules), global::System.Type.EmptyTypes, modifiers: null),
            };

            // Fills the last slot. Adding a property would require growing the array above and
            // adding a matching parameter entry.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        /// <summary>
        /// Writes HistoryResult directly in a fixed order: History, then next_tid, then Modules.
        /// For a result with two items, NextTid 42 and null Modules, it writes the PropName_History
        /// name and the list, the PropName_next_tid name with the number 42, and then the
        /// PropName_Modules name followed by null.
        /// </summary>
        private void HistoryResultSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult? value)
        {
            // A null result is written as JSON null and no object is opened.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName(PropName_History);
            IReadOnlyListHistoryItemSerializeHandler(writer, value.History);

            // WriteNumber writes the name and the long value in one call, so no separate
            // property-name step is needed for this member.
            writer.WriteNumber(PropName_next_tid, value.NextTid);

            writer.WritePropertyName(PropName_Modules);
            // The nested writer handles a null Modules by writing a JSON null value after the name
            // already written. The property name is therefore always present.
            HistoryModulesSerializeHandler(writer, value.Modules);

            // Closes the object opened for the result, after all three members.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Supplies the three args slots for HistoryResult. Their Positions must agree with the
        /// args casts in the creator and with the order of the property list.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HistoryResultCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "History",
                    ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryItem>),
                    Position = 0,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    // NextTid cannot be null, which matches the unboxing cast (long)args[1] in the
                    // creator.
                    Name = "NextTid",
                    ParameterType = typeof(long),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    // Modules allows null, so a missing or null modules object produces a
                    // HistoryResult with a null Modules.
                    Name = "Modules",
                    ParameterType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryModules),
                    Position = 2,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
            };
        }

        /// <summary>
        /// Returns the cached metadata for LoginLocalization, stored in _LoginLocalization after
        /// the first Options.GetTypeInfo call.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.LoginLocalization> LoginLocalization
        {
            get => _LoginLocalization ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.LoginLocalization>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.LoginLocalization));
        }

        /// <summary>
        /// Builds the LoginLocalization metadata. A runtime converter from the options takes
        /// precedence. Otherwise the type is created from three string slots, with properties and
        /// direct writing wired through LoginLocalizationPropInit, LoginLocalizationCtorParamInit
        /// and LoginLocalizationSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.LoginLocalization> Create_LoginLocalization(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.LoginLocalization>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.LoginLocalization>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.LoginLocalization> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::GalteVan.Communicator.BusinessLogic.Models.LoginLocalization
                    {
                        // The three slots are cast as nullable strings, so each member ends up
                        // null when its slot is null.
                        Otp = (string?)args[0],
                        RequiredTwoFactorActivate = (string?)args[1],
                        RequiredTwoFactorActivateDescription = (string?)args[2],
                    },
                    PropertyMetadataInitializer = _ => LoginLocalizationPropInit(options),
                    ConstructorParameterMetadataInitializer = LoginLocalizationCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.LoginLocalization).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = LoginLocalizationSerializeHandler,
                };

                // Produces the info from the options and the description, as for the history
                // types.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GalteVan.Communicator.BusinessLogic.Models.LoginLocalization>(options, objectInfo);
                // No number handling override is set, so the options' setting applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // Sets this context as the originating resolver before returning, on either branch.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
