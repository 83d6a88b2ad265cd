/*
 * Creates one Windows AudioGraph per session on first demand and shares it between every player
 * and recorder the session creates. CreatePlayer and CreateRecorder both call InitAudioGraph,
 * which returns at once when the graph already exists. Each then hands the graph and the
 * StartGraph callback to the new object, so the graph is started through whichever object asks
 * first. A failure at any step is logged and becomes a null result rather than an exception.
 * Dispose releases the shared graph, and with it the graph of every object built on it.
 */
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Sound.Abstractions;
using GalteVan.Communicator.Sound.Media;
using Windows.Devices.Enumeration;
using Windows.Media.Audio;
using Windows.Media.MediaProperties;
using Windows.Media.Render;

namespace GalteVan.Communicator.Sound;

internal class SoundSession : ISoundSession
{
    /// <summary>
    /// Stays null until InitAudioGraph creates a graph successfully; after that, every later call
    /// reuses this instance.
    /// </summary>
    private AudioGraph? m_graph;

    private SoundOptions m_options;
    private readonly SelectedDevices m_selectedDevices;
    
    private readonly ILoggerFactory? m_loggerFactory;
    private readonly ILogger? m_logger;
    private bool m_isGraphStarted = false;

    public SoundSession(ILoggerFactory? loggerFactory, SoundOptions options, SelectedDevices selectedDevices)
    {
        m_loggerFactory = loggerFactory;
        m_options = options;
        m_selectedDevices = selectedDevices;
        m_logger = m_loggerFactory?.CreateLogger<SoundSession>();
    }
    
    public async Task<ISoundPlayer?> CreatePlayer()
    {
        try
        {
            CreateFilter(m_options);

            bool initResult = await InitAudioGraph().ConfigureAwait(false);
            if (!initResult)
            {
                return null;
            }

            // m_graph is non-null here, because InitAudioGraph returns true only after assigning
            // it or finding it already set.
            return new SoundPlayer(m_options, m_graph!, m_loggerFactory?.CreateLogger<SoundPlayer>(), StartGraph);
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Error creating player in sound session");
            return null;
        }
    }

    public async Task<ISoundRecorder?> CreateRecorder()
    {
        try
        {
            CreateFilter(m_options);

            bool initResult = await InitAudioGraph().ConfigureAwait(false);
            if (!initResult)
            {
                return null;
            }

            return new SoundRecorder(
                m_options, 
                m_graph!, 
                m_selectedDevices.MicrophoneId, 
                m_loggerFactory?.CreateLogger<SoundRecorder>(), 
                StartGraph);
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Error creating recorder in sound session");
            return null;
        }
    }

    public bool SetCommunicationDevice(string deviceId)
    {
        return false;
    }

    /// <summary>
    /// Resolves the speaker id to a DeviceInformation, then tries to build the graph with the
    /// category chosen from the options and, if that fails, once more with
    /// AudioRenderCategory.Other. Returns false when the device lookup throws or yields null, or
    /// when both attempts fail.
    /// </summary>
    private async Task<bool> InitAudioGraph()
    {
        if (m_graph != null)
        {
            return true;
        }

        DeviceInformation? outputDevice = null;
        
        try
        {
            outputDevice = await DeviceInformation.CreateFromIdAsync(m_selectedDevices.SpeakerId).AsTask().ConfigureAwait(false);
            if (outputDevice == null)
            {
                m_logger?.LogError("Output device not found by id " + m_selectedDevices.SpeakerId);
                return false;
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Output device not found by id " + m_selectedDevices.SpeakerId);
            return false;
        }
        
        // Deep noise suppression selects the Communications category; otherwise Speech is used.
        AudioRenderCategory category = m_options.UseDeepNoiseSuppression
            ? AudioRenderCategory.Communications
            : AudioRenderCategory.Speech;

        CreateAudioGraphResult result = await CreateGraphAsync(outputDevice, category).ConfigureAwait(false)!;
        
        // CreateGraphAsync gives null on an exception and a non-success result on a failed
        // creation, so both count as failure and lead to the fallback attempt.
        if (result == null || result.Status != AudioGraphCreationStatus.Success)
        {
            CreateAudioGraphResult resultAlt = await CreateGraphAsync(outputDevice, AudioRenderCategory.Other)
                .ConfigureAwait(false)!;
            if (resultAlt == null || resultAlt.Status != AudioGraphCreationStatus.Success)
            {
                return false;
            }
            else
            {
                result = resultAlt;
            }
        }

        // The error handler is attached before the graph is published in m_graph.
        result.Graph.UnrecoverableErrorOccurred += GraphError;
        m_graph = result.Graph;
        return true;
    }

    /// <summary>
    /// Builds settings for PCM at the configured sample rate, channel count and bits per sample,
    /// with the lowest-latency quantum, bound to the given device. A failed status is logged, but
    /// the result is still returned for the caller to inspect; only an exception yields null.
    /// </summary>
    private async Task<CreateAudioGraphResult?> CreateGraphAsync(
        DeviceInformation outputDevice, 
        AudioRenderCategory category)
    {
        try
        {
            AudioGraphSettings graphSettings = new(category);

            if (outputDevice != null)
            {
                graphSettings.PrimaryRenderDevice = outputDevice;
            }
            
            graphSettings.EncodingProperties = AudioEncodingProperties
                .CreatePcm(m_options.SampleRate, m_options.ChannelsCount, m_options.BitsPerSample);
                
            graphSettings.QuantumSizeSelectionMode = QuantumSizeSelectionMode.LowestLatency;

            var result = await AudioGraph.CreateAsync(graphSettings)
                .AsTask().ConfigureAwait(false);
            
            if (result.Status != AudioGraphCreationStatus.Success)
            {
                m_logger?.LogError(
                    result.ExtendedError,
                    $"Failed to initialize audio graph for output device with id {m_selectedDevices.SpeakerId} for category {category}, Status={result.Status}");
            }
            
            return result;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(
                ex,
                $"Failed to create AudioGraph for device '{outputDevice?.Id}' with category '{category}'");
        }
        
        return null;
    }

    private void StartGraph()
    {
        // m_graph is non-null here, because this callback is handed out only after InitAudioGraph
        // succeeds.
        if (!m_isGraphStarted)
        {
            m_graph!.Start();
        }
    }

    /// <summary>
    /// Only logs the error; the graph stays assigned to m_graph.
    /// </summary>
    private void GraphError(AudioGraph sender, AudioGraphUnrecoverableErrorOccurredEventArgs args)
    {
        m_logger?.LogError("AudioGraph has error: {}", args.Error);
    }

    private void CreateFilter(SoundOptions options)
    {
        _ = options.UseAec;
    }

    public void Dispose()
    {
        try
        {
            // Failures while disposing are logged and not rethrown, so Dispose does not throw.
            m_graph?.Dispose();
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to dispose in sound session");
        }
    }
}
