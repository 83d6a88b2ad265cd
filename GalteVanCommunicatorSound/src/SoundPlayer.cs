/*
 * Plays sound through a Windows AudioGraph. Initialization creates one device output node, and
 * each input gets its own frame input node wired into that output. Inputs are created stopped, so
 * nothing plays until StartInternal runs the session callback and then plays every input.
 * StopInternal stops them all. Both methods visit every input and report the last non-Ok result.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Sound.Abstractions;
using GalteVan.Communicator.Sound.Buffers;
using GalteVan.Communicator.Sound.Media;
using Windows.Media.Audio;
using Windows.Media.MediaProperties;

namespace GalteVan.Communicator.Sound
{
    internal class SoundPlayer : BaseSoundPlayer<GalteVan.Communicator.Sound.Platforms.Windows.SoundAudioInput>
    {
        private AudioGraph m_graph;
        private AudioDeviceOutputNode m_deviceOutputNode;
        /// <summary>
        /// Optional callback run at the start of StartInternal, before any input plays; a null
        /// value is skipped.
        /// </summary>
        private Action m_startSession;

        public SoundPlayer(SoundOptions options, AudioGraph graph, Microsoft.Extensions.Logging.ILogger logger, Action startSession) : base(options, logger)
        {
            this.m_graph = graph;
            this.m_startSession = startSession;
        }

        protected override async Task<SoundInitResult> InitInternalAsync()
        {
            // ConfigureAwait(false) lets the rest of the method resume on any thread rather than
            // the caller's context.
            var result = await m_graph.CreateDeviceOutputNodeAsync().AsTask().ConfigureAwait(false);
            if (result.Status != AudioDeviceNodeCreationStatus.Success)
            {
                m_logger?.LogError(result.ExtendedError, $"Failed to initialize audio output node for device with id {m_deviceOutputNode?.Device?.Id}, Status={result.Status}");
                return SoundInitResult.Failed;
            }

            // Stored only on success. CreateInput connects new inputs to this node, so it depends
            // on a successful init first.
            m_deviceOutputNode = result.DeviceOutputNode;
            return SoundInitResult.Ok;
        }

        protected override GalteVan.Communicator.Sound.Platforms.Windows.SoundAudioInput CreateInput(IMediaBuffer packetBuffer)
        {
            try
            {
                var encodingProperties = m_graph.EncodingProperties;

                // Uses the graph's own encoding properties so the input node's format matches the
                // graph's.
                var inputNode = m_graph.CreateFrameInputNode(encodingProperties);
                inputNode.AddOutgoingConnection(m_deviceOutputNode);
                // Stopped right away so the input stays silent until StartInternal calls Play on
                // it.
                inputNode.Stop();

                return new GalteVan.Communicator.Sound.Platforms.Windows.SoundAudioInput(Options, packetBuffer, inputNode, m_logger);
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Error creating input in sound player");
                // Errors are logged and reported as null rather than thrown, so callers must
                // handle a missing input.
                return null;
            }
        }

        protected override ActionResult StartInternal()
        {
            try
            {
                m_startSession?.Invoke();

                var result = ActionResult.Ok;

                // Every input is tried even after a failure. For example, results Ok, Failed, Ok
                // give Failed; if two different failures occur, the later one is returned.
                foreach (var input in GetAllInputs())
                {
                    ActionResult localResult = input.Item2.Play();
                    if (localResult != ActionResult.Ok)
                    {
                        result = localResult;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Error internal starting in sound player");
                return ActionResult.Failed;
            }
        }

        protected override ActionResult StopInternal()
        {
            try
            {
                var result = ActionResult.Ok;

                foreach (var input in GetAllInputs())
                {
                    ActionResult localResult = input.Item2.Stop();
                    if (localResult != ActionResult.Ok)
                    {
                        result = localResult;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Error internal stopping in sound player");
                return ActionResult.Failed;
            }
        }

        protected override void DisposeInternal(bool disposing)
        {
            // Stop is only called on explicit disposal. The references below are cleared in both
            // paths.
            if (disposing)
            {
                Stop();
            }

            m_graph = null;
            m_deviceOutputNode = null;
        }
    }
}
