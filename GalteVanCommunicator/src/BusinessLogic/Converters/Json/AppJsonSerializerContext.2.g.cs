#pragma warning disable

namespace GalteVan.Communicator.BusinessLogic.Converters.Json
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections;
    using global::System.Collections.Concurrent;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Globalization;
    using global::System.IO;
    using global::System.Numerics;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Security.Cryptography;
    using global::System.Text;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Nodes;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Provides a model with statically-generated contract serialization support.
    /// </summary>
    internal partial class AppJsonSerializerContext : JsonSerializerContext
    {
        private static JsonPropertyInfo[] NotificationServerSettingsPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[11];

            var info0 = new JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.TasksNotificationServerSettings>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings)obj).Tasks,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Tasks",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings).GetProperty("Tasks", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.TasksNotificationServerSettings), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.TasksNotificationServerSettings>(options, info0);
            var info1 = new JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.ProjectsNotificationServerSettings>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings)obj).Projects,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Projects",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings).GetProperty("Projects", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.ProjectsNotificationServerSettings), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.ProjectsNotificationServerSettings>(options, info1);
            var info2 = new JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.DocumentsNotificationServerSettings>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings)obj).Documents,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Documents",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings).GetProperty("Documents", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.DocumentsNotificationServerSettings), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.DocumentsNotificationServerSettings>(options, info2);
            var info3 = new JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.EmailsNotificationServerSettings>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings)obj).Email,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Email",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings).GetProperty("Email", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.EmailsNotificationServerSettings), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.EmailsNotificationServerSettings>(options, info3);
            var info4 = new JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.BoardNotificationServerSettings>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings)obj).Board,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Board",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings).GetProperty("Board", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.BoardNotificationServerSettings), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.BoardNotificationServerSettings>(options, info4);
            var info5 = new JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.ClientsNotificationServerSettings>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings)obj).Clients,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Clients",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings).GetProperty("Clients", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.ClientsNotificationServerSettings), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.ClientsNotificationServerSettings>(options, info5);
            var info6 = new JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.ContactsNotificationServerSettings>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings)obj).Contacts,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Contacts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings).GetProperty("Contacts", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.ContactsNotificationServerSettings), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.ContactsNotificationServerSettings>(options, info6);
            var info7 = new JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.CalendarNotificationServerSettings>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings)obj).Calendar,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Calendar",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings).GetProperty("Calendar", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.CalendarNotificationServerSettings), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.CalendarNotificationServerSettings>(options, info7);
            var info8 = new JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.ChatNotificationServerSettings>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings)obj).Chat,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Chat",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings).GetProperty("Chat", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.ChatNotificationServerSettings), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.ChatNotificationServerSettings>(options, info8);
            var info9 = new JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.ServiceDeskNotificationServerSettings>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings)obj).ServiceDesk,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ServiceDesk",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings).GetProperty("ServiceDesk", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.ServiceDeskNotificationServerSettings), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.ServiceDeskNotificationServerSettings>(options, info9);
            var info10 = new JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.TelephonyNotificationServerSettings>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings)obj).Telephony,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Telephony",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings).GetProperty("Telephony", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.TelephonyNotificationServerSettings), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[10] = JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.TelephonyNotificationServerSettings>(options, info10);
            return properties;
        }
    }
}
