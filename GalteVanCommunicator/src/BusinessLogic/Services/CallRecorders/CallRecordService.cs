using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Models.Calls;

namespace GalteVan.Communicator.BusinessLogic.Services.CallRecorders;

public class CallRecordService
{
    private readonly ILogger m_logger;

    public CallRecordService(ILogger<CallRecordService> logger)
    {
        m_logger = logger;
    }

    public CallRecorder CreateRecorder(CallInfo callInfo, string callTitle)
    {
        string fileName;

        // File names have minute resolution, for example "2024-05-01 14-30 - Title.wav". Characters
        // of the title that are invalid in file names are replaced with underscores.
        if (string.IsNullOrEmpty(callTitle))
            fileName = DateTime.Now.ToString("yyyy-MM-dd HH-mm") + ".wav";
        else
            fileName = DateTime.Now.ToString("yyyy-MM-dd HH-mm") + " - " + string.Join("_", callTitle.Split(Path.GetInvalidFileNameChars())) + ".wav";

        string recordsDirectory = Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, "Records");

        if (!Directory.Exists(recordsDirectory))
            Directory.CreateDirectory(recordsDirectory);

        string filePath = Path.Combine(recordsDirectory, fileName);

        return new CallRecorder( callInfo, filePath, m_logger);
    }

    public string[] GetRecords()
    {
        // Returns an empty list if no recorder has been created yet, because only
        // CreateRecorder creates the Records folder.
        string recordsDirectory = Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, "Records");

        if (!Directory.Exists(recordsDirectory))
            return Array.Empty<string>();

        return Directory.GetFiles(recordsDirectory, "*.wav");
    }
}
