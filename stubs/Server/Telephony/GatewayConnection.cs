// Stand-in server: one client's telephony gateway connection, the long chunked POST that carries packets both ways.
using System.Buffers;
using GalteVan.Communicator.MediaNetwork.Telephony;
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core.Features;

namespace GalteVan.Server.Telephony;

/// <summary>
/// One client's connection to the gateway. The client sends the POST head with a chunked body and waits for the
/// answer's head before anything else; then both sides send packets (B type, H body length, body). The client reads
/// a chunk at a time and a packet must not span chunks, so each packet is one write and flush: Kestrel makes each
/// flushed write one chunk.
/// </summary>
internal sealed class GatewayConnection(HttpContext context, GatewayMessages messages, ILogger logger)
{
    private readonly SemaphoreSlim m_sending = new(1, 1);

    /// <summary>The user the client authorised as; null until then.</summary>
    public SeedUser? User { get; set; }

    /// <summary>Answers the request head at once: 200 with a chunked octet stream that stays open.</summary>
    public async Task StartAsync()
    {
        // The POST lasts as long as the client stays connected, with a ping every few seconds when idle.
        context.Features.Get<IHttpMinRequestBodyDataRateFeature>()!.MinDataRate = null;
        context.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = null;
        context.Response.ContentType = "application/octet-stream";
        await context.Response.StartAsync().ConfigureAwait(false);
        await context.Response.Body.FlushAsync().ConfigureAwait(false);
    }

    /// <summary>The client's next packet; null when the client has ended the request.</summary>
    public async Task<(TelephonyMessageType Type, byte[] Body)?> ReadAsync(CancellationToken cancellationToken)
    {
        var head = new byte[3];
        try
        {
            await context.Request.Body.ReadExactlyAsync(head, cancellationToken).ConfigureAwait(false);
            var body = new byte[BitConverter.ToUInt16(head, 1)];
            await context.Request.Body.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
            return ((TelephonyMessageType)head[0], body);
        }
        catch (EndOfStreamException)
        {
            return null;
        }
    }

    /// <summary>Sends the message as one packet in its own chunk.</summary>
    public async Task SendAsync(INetMessage message)
    {
        var packet = ArrayPool<byte>.Shared.Rent(GatewayMessages.MaxPacketLength);
        try
        {
            var length = messages.WritePacket(message, packet.AsSpan(0, GatewayMessages.MaxPacketLength));
            if (length == 0)
            {
                logger.LogError("User #{UserId}: failed to serialize '{Message}'", User?.Id, message.GetType().Name);
                return;
            }

            await m_sending.WaitAsync().ConfigureAwait(false);
            try
            {
                await context.Response.Body.WriteAsync(packet.AsMemory(0, length)).ConfigureAwait(false);
                await context.Response.Body.FlushAsync().ConfigureAwait(false);
            }
            finally
            {
                m_sending.Release();
            }
        }
        catch (Exception e)
        {
            logger.LogWarning("User #{UserId}: failed to send '{Message}': {Error}", User?.Id, message.GetType().Name, e.Message);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(packet);
        }
    }
}
