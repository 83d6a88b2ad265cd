#pragma warning disable 1591
namespace GalteVan.Communicator.BusinessLogic.Converters.Json
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::GalteVan.Communicator.BusinessLogic.Models;
    using global::GalteVan.Communicator.BusinessLogic.Models.CallsJournal;
    using global::GalteVan.Communicator.BusinessLogic.Models.Chats;
    using global::GalteVan.Communicator.BusinessLogic.Models.History;
    using global::GalteVan.Communicator.BusinessLogic.Models.Notifications;
    using global::GalteVan.Communicator.BusinessLogic.Models.Settings;

    internal partial class AppJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        /// <summary>
        /// Shared instance built with the options from CreateGaltevanProtocolOptions, for traffic
        /// with the server. Static initialization creates it once per process, so reuse it rather
        /// than constructing a new context per call.
        /// </summary>
        public static global::GalteVan.Communicator.BusinessLogic.Converters.Json.AppJsonSerializerContext GalteVan { get; } = new AppJsonSerializerContext(CreateGaltevanProtocolOptions());

        /// <summary>
        /// Second instance over the same registered types, differing only in the options from
        /// CreateFormattedOptions, for formatted output.
        /// </summary>
        public static global::GalteVan.Communicator.BusinessLogic.Converters.Json.AppJsonSerializerContext Formatted { get; } = new AppJsonSerializerContext(CreateFormattedOptions());
    }
}
#pragma warning restore 1591
