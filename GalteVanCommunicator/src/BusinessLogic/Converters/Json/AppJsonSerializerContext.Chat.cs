/*
 * Describes to System.Text.Json how each member of a Chat is read from and written to JSON. It
 * does this through the static ChatPropInit, which builds one JsonPropertyInfo per Chat member
 * against the options it is given. Each entry pairs a static getter with a setter that throws for
 * init-only members, plus a JSON name, which is null when the CLR name should be used. DateTime
 * Date and ChatParticipant[] Assigned are the only members with a converter of their own. Typing
 * is registered but always ignored. The array's index order, 0 to 27, is the order in which the
 * library receives the members.
 */
namespace GalteVan.Communicator.BusinessLogic.Converters.Json
{
   using System;
   using System.Buffers;
   using System.Diagnostics.CodeAnalysis;
   using System.Text.Json;
   using System.Text.Json.Serialization;
   using System.Text.Json.Serialization.Converters;
   using System.Text.Json.Serialization.Metadata;
   using global::GalteVan.Communicator.BusinessLogic.Models.CallsJournal;
   using global::GalteVan.Communicator.BusinessLogic.Models.Chats;
   using global::GalteVan.Communicator.BusinessLogic.Models.History;
   using global::GalteVan.Communicator.BusinessLogic.Models.Notifications;
   using global::GalteVan.Communicator.BusinessLogic.Models.Settings;

   /// <summary>
   /// JsonSerializerContext.
   /// </summary>
   partial class AppJsonSerializerContext : JsonSerializerContext, IJsonTypeInfoResolver
   {
      /// <summary>
      /// Builds the Chat metadata array for one options instance. Nothing is cached here, so each
      /// call allocates all 28 entries again, along with fresh TicksStringDateTimeConverter and
      /// ChatParticipantArrayConverter instances. Every entry is created with the options passed
      /// in, so naming policy, number handling and default ignore rules are taken from that same
      /// instance.
      /// </summary>
      private static JsonPropertyInfo[] ChatPropInit(JsonSerializerOptions options)
      {
         // The length 28 matches indices 0 to 27, and each is assigned exactly once below. Adding
         // a member without growing the array throws IndexOutOfRangeException at its assignment.
         // Growing the array without filling the new slot leaves a null entry in what is returned.
         var properties = new JsonPropertyInfo[28];
         // Id is a long whose JsonPropertyName is null, so its JSON name comes from "Id" passed
         // through options.PropertyNamingPolicy. A camelCase policy gives "id", and no policy
         // leaves "Id". The Setter here and in every later block except Typing throws
         // InvalidOperationException. Deserialization that reaches one of these setters therefore
         // fails rather than assigning the value. NumberHandling null defers to the options, so by
         // default Id 42 is written as the number 42, and a JSON string "42" is accepted only if
         // the options allow reading numbers from strings.
         var info0 = new JsonPropertyInfoValues<long>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).Id,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Id",
            JsonPropertyName = null!,
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("Id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(long), System.Array.Empty<System.Type>(), null)
         };
         // The type argument of CreatePropertyInfo must be the same as the one on info0. Slot 0
         // puts Id first in the property list.
         properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info0);
         // Status is a ChatStatus with a null Converter, so the enum goes through whatever
         // converter the options resolve for ChatStatus. If no enum converter is registered in the
         // options, the library writes the underlying number: a member whose value is 2 is written
         // as 2, not as its name. Its JSON name follows the naming policy, as for Id.
         var info1 = new JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStatus>
         {
            // These flags repeat in every block: a public, non-virtual instance property with no
            // JsonInclude and no extension-data role. Public visibility alone is what puts it in
            // the contract. HasJsonInclude would only be needed for a non-public member.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).Status,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Status",
            JsonPropertyName = null!,
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("Status", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStatus), System.Array.Empty<System.Type>(), null)
         };
         // Slot 1, directly after Id.
         properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStatus>(options, info1);
         // GroupId carries the explicit name "group_id". The naming policy is not applied to an
         // explicitly set name, so the JSON stays "group_id" even under a camelCase policy. For
         // example, GroupId 15 is written as "group_id": 15.
         var info2 = new JsonPropertyInfoValues<long>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).GroupId,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "GroupId",
            JsonPropertyName = "group_id",
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("GroupId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(long), System.Array.Empty<System.Type>(), null)
         };
         // Slot 2. Because group_id and group_name sit in consecutive slots, they are listed
         // together in the metadata.
         properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info2);
         // GroupName, written as "group_name". The static Getter captures nothing and casts its
         // argument straight to Chat without a check, so an object of any other type throws
         // InvalidCastException. IgnoreCondition null defers to options.DefaultIgnoreCondition.
         // Under WhenWritingNull a null GroupName is left out of the output; otherwise it is
         // written as "group_name": null.
         var info3 = new JsonPropertyInfoValues<string>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).GroupName,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "GroupName",
            JsonPropertyName = "group_name",
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("GroupName", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null)
         };
         // Slot 3. The string type argument must match the string Getter of info3, or the call
         // does not compile.
         properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
         // UserId, a long written as "user_id". For example, UserId 7 produces "user_id": 7. It
         // shares the user_ prefix with UserName in slot 7, but the two are separate entries with
         // no link between them here.
         var info4 = new JsonPropertyInfoValues<long>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).UserId,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "UserId",
            JsonPropertyName = "user_id",
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("UserId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(long), System.Array.Empty<System.Type>(), null)
         };
         // Slot 4.
         properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info4);
         // AuthorId is written as "author_id", while its companion AuthorName in slot 6 is written
         // as plain "name" rather than "author_name". Renaming either JSON name changes what other
         // parties see in the payload.
         var info5 = new JsonPropertyInfoValues<long>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).AuthorId,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "AuthorId",
            JsonPropertyName = "author_id",
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("AuthorId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(long), System.Array.Empty<System.Type>(), null)
         };
         // Slot 5.
         properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info5);
         // AuthorName uses the JSON name "name". Because every JSON name on Chat must be unique,
         // giving any other entry "name", whether explicitly or through the naming policy, makes
         // the library reject the Chat contract with InvalidOperationException. That includes a
         // policy that turned a member called Name into "name".
         var info6 = new JsonPropertyInfoValues<string>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).AuthorName,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "AuthorName",
            JsonPropertyName = "name",
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("AuthorName", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null)
         };
         // Slot 6 holds the "name" member.
         properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info6);
         // UserName, written as "user_name". A null value follows the default ignore condition in
         // the options, as described for GroupName.
         var info7 = new JsonPropertyInfoValues<string>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).UserName,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "UserName",
            JsonPropertyName = "user_name",
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("UserName", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null)
         };
         // Slot 7.
         properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info7);
         // TransferFiles is a bool written as "transfer_files" with the literal true or false.
         // NumberHandling has no effect on booleans, so a JSON string "true" is not read as true
         // by the default bool handling.
         var info8 = new JsonPropertyInfoValues<bool>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).TransferFiles,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "TransferFiles",
            JsonPropertyName = "transfer_files",
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("TransferFiles", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<System.Type>(), null)
         };
         // Slot 8.
         properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info8);
         // Topic has no explicit name, so it follows the options' naming policy: "Topic" with no
         // policy, "topic" under camelCase. Whether matching on read is case-insensitive is
         // decided by options.PropertyNameCaseInsensitive, not by this entry.
         var info9 = new JsonPropertyInfoValues<string>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).Topic,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Topic",
            JsonPropertyName = null!,
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("Topic", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null)
         };
         // Slot 9.
         properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info9);
         // Email is a plain string with its name taken from the policy. No format is checked here:
         // whatever text the getter returns is written, escaped according to the options' encoder.
         var info10 = new JsonPropertyInfoValues<string>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).Email,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Email",
            JsonPropertyName = null!,
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("Email", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null)
         };
         // Slot 10.
         properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info10);
         // DateString is written as "date", and it is separate from the DateTime Date in slot 12,
         // which is written as "date64". Both are emitted for every Chat, and nothing here keeps
         // the two values consistent with each other.
         var info11 = new JsonPropertyInfoValues<string>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).DateString,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "DateString",
            JsonPropertyName = "date",
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("DateString", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null)
         };
         // Slot 11 holds the string "date" member, and slot 12 follows with the DateTime form.
         properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info11);
         // Date is the DateTime member. A new TicksStringDateTimeConverter is passed to
         // ExpandConverter together with the DateTime type and the options. The result is cast
         // through object to JsonConverter<DateTime>. If what comes back is not a
         // JsonConverter<DateTime>, that cast throws InvalidCastException while this array is
         // being built, so the whole Chat contract fails, not just this member.
         var info12 = new JsonPropertyInfoValues<global::System.DateTime>
         {
            // Unlike the blocks with a null Converter, this entry's converter applies to this one
            // property only. The options' usual DateTime converter is bypassed for "date64" but is
            // untouched for other uses of DateTime.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = (JsonConverter<global::System.DateTime>)(object)ExpandConverter(typeof(global::System.DateTime), new TicksStringDateTimeConverter(), options, isElementType: true),
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).Date,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Date",
            JsonPropertyName = "date64",
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("Date", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTime), System.Array.Empty<System.Type>(), null)
         };
         // Slot 12. The type argument is DateTime, matching both info12 and the cast converter
         // above it.
         properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info12);
         // Company is a string with no explicit name, so its JSON name comes from the policy. A
         // null value follows the default ignore condition in the options.
         var info13 = new JsonPropertyInfoValues<string>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).Company,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Company",
            JsonPropertyName = null!,
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("Company", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null)
         };
         // Slot 13.
         properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info13);
         // Phone is held as a string, so its digits and symbols are written verbatim as a JSON
         // string and never as a number. Its name comes from the policy.
         var info14 = new JsonPropertyInfoValues<string>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).Phone,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Phone",
            JsonPropertyName = null!,
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("Phone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null)
         };
         // Slot 14.
         properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info14);
         // ClientId is a long written as "client_id". It opens the client_ group that runs through
         // slots 15 to 17.
         var info15 = new JsonPropertyInfoValues<long>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).ClientId,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ClientId",
            JsonPropertyName = "client_id",
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("ClientId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(long), System.Array.Empty<System.Type>(), null)
         };
         // Slot 15.
         properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info15);
         // ClientName, written as "client_name".
         var info16 = new JsonPropertyInfoValues<string>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).ClientName,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ClientName",
            JsonPropertyName = "client_name",
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("ClientName", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null)
         };
         // Slot 16.
         properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info16);
         // ClientUrl is a string, not a Uri, so no URL parsing or validation happens here.
         // Characters such as "/" or "&" are written subject only to the escaping rules of the
         // options' encoder. Its JSON name is "client_url".
         var info17 = new JsonPropertyInfoValues<string>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).ClientUrl,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ClientUrl",
            JsonPropertyName = "client_url",
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("ClientUrl", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null)
         };
         // Slot 17, the last member of the client_ group.
         properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info17);
         // ContactName, written as "contact_name". With ContactUrl in slot 19 it forms a contact_
         // pair, laid out the same way as the client_ group.
         var info18 = new JsonPropertyInfoValues<string>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).ContactName,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ContactName",
            JsonPropertyName = "contact_name",
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("ContactName", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null)
         };
         // Slot 18.
         properties[18] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info18);
         // ContactUrl, written as "contact_url". Like ClientUrl, it is a plain string with no URL
         // checks.
         var info19 = new JsonPropertyInfoValues<string>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).ContactUrl,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ContactUrl",
            JsonPropertyName = "contact_url",
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("ContactUrl", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null)
         };
         // Slot 19.
         properties[19] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info19);
         // Joined is a bool with no explicit name, so it is written as "Joined" or "joined"
         // depending on the naming policy, next to snake_case names that never change.
         var info20 = new JsonPropertyInfoValues<bool>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).Joined,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Joined",
            JsonPropertyName = null!,
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("Joined", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<System.Type>(), null)
         };
         // Slot 20.
         properties[20] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info20);
         // Account is a string whose name comes from the policy.
         var info21 = new JsonPropertyInfoValues<string>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).Account,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Account",
            JsonPropertyName = null!,
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("Account", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null)
         };
         // Slot 21.
         properties[21] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info21);
         // IpAddress is written under the shortened name "ip_addr". It is a string, so no address
         // parsing takes place.
         var info22 = new JsonPropertyInfoValues<string>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).IpAddress,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "IpAddress",
            JsonPropertyName = "ip_addr",
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("IpAddress", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null)
         };
         // Slot 22.
         properties[22] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info22);
         // Assigned is an array of ChatParticipant written as "assigned". A new
         // ChatParticipantArrayConverter is expanded against the options and cast through object
         // to the array-typed converter. A mismatched result throws InvalidCastException while the
         // array is being built, as with Date.
         var info23 = new JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatParticipant[]>
         {
            // The custom converter is attached for the whole ChatParticipant[] type, so it governs
            // the array as a unit. The options' default array handling for this member is not
            // used.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = (JsonConverter<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatParticipant[]>)(object)ExpandConverter(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatParticipant[]), new ChatParticipantArrayConverter(), options, isElementType: true),
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).Assigned,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Assigned",
            JsonPropertyName = "assigned",
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("Assigned", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatParticipant[]), System.Array.Empty<System.Type>(), null)
         };
         // Slot 23. The array type argument has to match both info23 and the cast converter.
         properties[23] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatParticipant[]>(options, info23);
         // Count is an int whose name comes from the policy. Nothing in this entry ties it to the
         // lengths of Assigned or Messages: the getter reads a separate value, so the written
         // number can differ from either array's length.
         var info24 = new JsonPropertyInfoValues<int>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).Count,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Count",
            JsonPropertyName = null!,
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("Count", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<System.Type>(), null)
         };
         // Slot 24.
         properties[24] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info24);
         // LastTid is a long written as "last_tid". Its NumberHandling is null, like every entry
         // here, so it is written as a JSON number unless the options say otherwise.
         var info25 = new JsonPropertyInfoValues<long>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).LastTid,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "LastTid",
            JsonPropertyName = "last_tid",
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("LastTid", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(long), System.Array.Empty<System.Type>(), null)
         };
         // Slot 25.
         properties[25] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info25);
         var info26 = new JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage[]>
         {
            // Messages has no explicit name, so it appears as "Messages" or "messages" depending
            // on the policy. Each ChatMessage element is handled by whatever the options resolve
            // for ChatMessage, since no converter is set here. A null array follows the options'
            // default ignore condition.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat)obj).Messages,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported " +
                                                                               "in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Messages",
            JsonPropertyName = null!,
            AttributeProviderFactory = static () => (System.Reflection.ICustomAttributeProvider)typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat).GetProperty("Messages", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage[]), System.Array.Empty<System.Type>(), null)
         };
         // Slot 26, the last member that is actually serialized.
         properties[26] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage[]>(options, info26);
         // Typing is registered with JsonIgnoreCondition.Always, null getter and setter, type
         // object and a factory that returns null. It is never written, and a "Typing" member in
         // incoming JSON is skipped, so the null accessors are never called. The entry keeps the
         // name known to the contract even though no data flows through it.
         var info27 = new JsonPropertyInfoValues<object>
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat),
            Converter = null!,
            Getter = null!,
            Setter = null!,
            IgnoreCondition = JsonIgnoreCondition.Always,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Typing",
            JsonPropertyName = null!,
            AttributeProviderFactory = static () => null
         };
         // Slot 27 fills the last index. Dropping the Typing entry would mean shrinking the array
         // to 27, or slot 27 would stay null.
         properties[27] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<object>(options, info27);
         // Returns the filled array, whose entries are in slot order from Id to Typing.
         return properties;
      }
   }
}
