// Stand-in for the Windows sound devices (AudioGraph/WASAPI): the device list on net10.0, in place
// of the WinRT DeviceInformation enumeration. The devices are WAV files in the folder named by the
// GALTEVAN_SOUND_DIR environment variable (by default "GalteVan/Sound" in the user's local
// application data): every *.wav in its "microphones" folder is a microphone, every *.wav in its
// "speakers" folder a speaker, the id being the file's full path. A folder with no file gets a
// default one: "microphone.wav" (one second of silence) and "speaker.wav" (an empty WAV; what is
// played to it goes to the "speaker" folder beside it).
using GalteVan.Communicator.Sound.Media;

namespace GalteVan.Communicator.Sound.Platforms;

internal class SoundDevicePlatformManager : IDisposable
{
    public const string SoundDirectoryVariable = "GALTEVAN_SOUND_DIR";

    private const string DefaultMicrophone = "microphone.wav";
    private const string DefaultSpeaker = "speaker.wav";

    public bool CanChangeDevices => true;

    /// <summary>
    /// Always returns an empty list, as on Windows.
    /// </summary>
    public Task<IReadOnlyList<MediaDeviceInfo>> GetCommunicationDevicesAsync()
    {
        return Task.FromResult<IReadOnlyList<MediaDeviceInfo>>(Array.Empty<MediaDeviceInfo>());
    }

    public Task<IReadOnlyList<MediaDeviceInfo>> GetMicrophonesAsync()
    {
        return Task.Run(() => GetDevices("microphones", DefaultMicrophone, SoundOptions.Default.SampleRate * SoundOptions.Default.SampleSize));
    }

    public Task<IReadOnlyList<MediaDeviceInfo>> GetSpeakersAsync()
    {
        return Task.Run(() => GetDevices("speakers", DefaultSpeaker, 0));
    }

    public void Dispose()
    {
    }

    public static string GetSoundDirectory()
    {
        var directory = Environment.GetEnvironmentVariable(SoundDirectoryVariable);
        return string.IsNullOrWhiteSpace(directory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteVan", "Sound")
            : directory;
    }

    /// <summary>
    /// Lists the WAV files of one folder; the default file is created, with the given length of
    /// silence, when the folder has none. The default file, else the first one, is the default
    /// device.
    /// </summary>
    private static IReadOnlyList<MediaDeviceInfo> GetDevices(string folderName, string defaultFileName, uint defaultLength)
    {
        var folder = Path.GetFullPath(Path.Combine(GetSoundDirectory(), folderName));
        Directory.CreateDirectory(folder);

        var files = Directory.GetFiles(folder, "*.wav").Order(StringComparer.Ordinal).ToList();
        if (files.Count == 0)
        {
            var defaultFile = Path.Combine(folder, defaultFileName);
            var options = SoundOptions.Default;
            WavFile.Write(defaultFile, options.SampleRate, (ushort)options.ChannelsCount, (ushort)options.BitsPerSample, new byte[defaultLength]);
            files.Add(defaultFile);
        }

        var defaultId = files.FirstOrDefault(f => Path.GetFileName(f) == defaultFileName) ?? files[0];
        return files
            .Select(f => new MediaDeviceInfo
            {
                Id = f,
                Name = Path.GetFileNameWithoutExtension(f),
                IsDefault = f == defaultId
            })
            .ToList();
    }
}
