/*
 * Holds one serializer per network message type and hands it out by type. The constructor builds
 * the whole table once from an ILoggerFactory, giving each serializer its own typed logger.
 * Serializers for messages that embed participant records each get a separate
 * NetParticipantInfoSerializer. Get<T> looks up typeof(T) and casts the stored object back to
 * INetMessageSerializer<T>. This class never changes the table after construction.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers;

public class NetMessagesSerializerFactory
{
    /// <summary>
    /// Values are stored as object because each serializer implements a differently closed
    /// INetMessageSerializer&lt;T&gt; and the dictionary needs one value type. Each key must be the
    /// T its serializer handles, or the cast in Get&lt;T&gt; throws InvalidCastException.
    /// </summary>
    private Dictionary<Type, object> m_typeToSerializerMap;
    
    public NetMessagesSerializerFactory(ILoggerFactory loggerFactory)
    {
        // A collection initializer calls Add for each entry, so listing the same message type
        // twice throws ArgumentException when the factory is constructed. loggerFactory is used
        // for every entry and must not be null.
        m_typeToSerializerMap = new Dictionary<Type, object>
        {
            { typeof(NetSessionAuthorize), new NetSessionAuthorizeSerializer(loggerFactory.CreateLogger<NetSessionAuthorizeSerializer>()) },
            { typeof(NetSessionAuthorizeResponse), new NetSessionAuthorizeResponseSerializer(loggerFactory.CreateLogger<NetSessionAuthorizeResponseSerializer>()) },
            { typeof(NetSessionAuthorizeServerResponse), new NetSessionAuthorizeServerResponseSerializer(loggerFactory.CreateLogger<NetSessionAuthorizeServerResponseSerializer>()) },
            { typeof(NetSessionPing), new NetSessionPingSerializer(loggerFactory.CreateLogger<NetSessionPingSerializer>()) },
            // Telephony
            { typeof(NetInvite), new NetInviteSerializer(loggerFactory.CreateLogger<NetInviteSerializer>()) },
            { typeof(NetInviteResponse), new NetInviteResponseSerializer(loggerFactory.CreateLogger<NetInviteResponseSerializer>(), new NetParticipantInfoSerializer(loggerFactory.CreateLogger<NetParticipantInfoSerializer>())) },
            { typeof(NetFinish), new NetFinishSerializer(loggerFactory.CreateLogger<NetFinishSerializer>()) },
            { typeof(NetReject), new NetRejectSerializer(loggerFactory.CreateLogger<NetRejectSerializer>()) },
            { typeof(NetParticipantAdd), new NetParticipantAddSerializer(loggerFactory.CreateLogger<NetParticipantAddSerializer>()) },
            { typeof(NetParticipantAddResponse), new NetParticipantAddResponseSerializer(loggerFactory.CreateLogger<NetParticipantAddResponseSerializer>()) },
            { typeof(NetParticipantUpdate), new NetParticipantUpdateSerializer(loggerFactory.CreateLogger<NetParticipantUpdateSerializer>(), new NetParticipantInfoSerializer(loggerFactory.CreateLogger<NetParticipantInfoSerializer>())) },
            { typeof(NetParticipantUpdateState), new NetParticipantUpdateStateSerializer(loggerFactory.CreateLogger<NetParticipantUpdateStateSerializer>()) },
            { typeof(NetParticipantAccept), new NetParticipantAcceptSerializer(loggerFactory.CreateLogger<NetParticipantAcceptSerializer>()) },
            { typeof(NetConnectionType), new NetConnectionTypeSerializer(loggerFactory.CreateLogger<NetConnectionTypeSerializer>()) },
            { typeof(NetVoiceData), new NetVoiceDataSerializer(loggerFactory.CreateLogger<NetVoiceDataSerializer>()) },
            { typeof(NetAudioSwitch), new NetAudioSwitchSerializer(loggerFactory.CreateLogger<NetAudioSwitchSerializer>()) },
            { typeof(NetParticipantInvite), new NetParticipantInviteSerializer(loggerFactory.CreateLogger<NetParticipantInviteSerializer>(), new NetParticipantInfoSerializer(loggerFactory.CreateLogger<NetParticipantInfoSerializer>())) },
            { typeof(NetParticipantInviteResponse), new NetParticipantInviteResponseSerializer(loggerFactory.CreateLogger<NetParticipantInviteResponseSerializer>()) },
            { typeof(NetAccept), new NetAcceptSerializer(loggerFactory.CreateLogger<NetAcceptSerializer>()) },
            { typeof(NetAcceptResponse), new NetAcceptResponseSerializer(loggerFactory.CreateLogger<NetAcceptResponseSerializer>()) },
            { typeof(NetUsersStatusUpdate), new NetUsersStatusUpdateSerializer(loggerFactory.CreateLogger<NetUsersStatusUpdateSerializer>()) },
            { typeof(NetCancel), new NetCancelSerializer(loggerFactory.CreateLogger<NetCancelSerializer>()) },
            { typeof(NetTransfer), new NetTransferSerializer(loggerFactory.CreateLogger<NetTransferSerializer>()) },
            { typeof(NetTransferResponse), new NetTransferResponseSerializer(loggerFactory.CreateLogger<NetTransferResponseSerializer>()) },
            { typeof(NetJoin), new NetJoinSerializer(loggerFactory.CreateLogger<NetJoinSerializer>()) },
            { typeof(NetParticipantDtmf), new NetParticipantDtmfSerializer(loggerFactory.CreateLogger<NetParticipantDtmfSerializer>()) },
            { typeof(NetHistoryUpdate), new NetHistoryUpdateSerializer(loggerFactory.CreateLogger<NetHistoryUpdateSerializer>()) }
        };
    }

    /// <summary>
    /// Returns null for a type with no entry; for example, NetParticipantInfo is reachable only
    /// through the serializers that embed it. Callers must check the result for null before using
    /// it.
    /// </summary>
    public INetMessageSerializer<T> Get<T>() where T : INetMessage, new()
    {
        // The lookup is by exact type, so a subclass of a registered message type does not find
        // its base type's serializer.
        if (m_typeToSerializerMap.TryGetValue(typeof(T), out object serializer))
            return (INetMessageSerializer<T>) serializer;
        return null;
    }
}
