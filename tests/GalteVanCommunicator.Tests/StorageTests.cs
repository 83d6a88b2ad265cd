using System.Security.Cryptography;
using System.Text;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.BusinessLogic.Storages;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalteVan.Communicator.Tests;

public sealed class StorageTests : IDisposable
{
    private static readonly byte[] Prefix = Encoding.ASCII.GetBytes("GalteVan 4 Communicator - Test  ");
    private readonly string m_dir = Directory.CreateTempSubdirectory("gv-storage").FullName;
    private readonly CryptoService m_crypto = new(null!, NullLogger<CryptoService>.Instance);
    private readonly Jobs m_jobs = new(NullLogger<Jobs>.Instance);

    public StorageTests() => m_crypto.Initialize();

    public void Dispose() => Directory.Delete(m_dir, true);

    private static byte[] Hash(string user) => SHA256.HashData(Encoding.Unicode.GetBytes("host " + user));

    private string EventsFile => Path.Combine(m_dir, "events.dat");

    private EncryptedArrayStorage Events(string user) =>
        new(EventsFile, Prefix, 2, "events", Hash(user), m_crypto, NullLogger.Instance);

    private EncryptedKeyValueStorage<long> Photos(string user) =>
        new(Path.Combine(m_dir, "users.dat"), Prefix, 1, "users", Hash(user), m_jobs, m_crypto, NullLogger.Instance);

    private async Task WriteEventsAsync()
    {
        var items = Enumerable.Range(1, 3).Select(i => new StorageEventItem
        {
            ModuleId = i, RecordId = 100 + i, Tid = 1000 + i, IsFavorite = i == 2, Title = "Title " + i,
            Url = "u/" + i, Status = "open", Icon = "Task", Color = "#fff", Date = new DateTime(2024, 5, i, 8, 0, 0, DateTimeKind.Utc),
        }).ToArray();
        Assert.True(await Events("ann").UpdateAsync(items, default));
    }

    [Fact]
    public async Task EventsWrittenByOneInstanceAreReadByAFreshOne()
    {
        await WriteEventsAsync();

        var read = await Events("ann").ReadAllAsync<StorageEventItem>(default);

        Assert.Equal(new long[] { 101, 102, 103 }, read.Select(i => i.RecordId));
        Assert.Equal("Title 2", read[1].Title);
        Assert.True(read[1].IsFavorite);
        Assert.Equal(new DateTime(2024, 5, 3, 8, 0, 0, DateTimeKind.Utc), read[2].Date.ToUniversalTime());
    }

    [Fact]
    public async Task EventsAreNotReadForAnotherUserOrFromATruncatedFile()
    {
        await WriteEventsAsync();
        Assert.Null(await Events("bob").ReadAllAsync<StorageEventItem>(default));

        using (var file = File.OpenWrite(EventsFile))
            file.SetLength(file.Length - 5);
        Assert.Null(await Events("ann").ReadAllAsync<StorageEventItem>(default));
    }

    [Fact]
    public async Task EventsSavedWhileTheSameStorageReadsThemStayReadable()
    {
        await WriteEventsAsync();
        var storage = Events("ann");
        var items = (await storage.ReadAllAsync<StorageEventItem>(default)).ToArray();

        var reads = Enumerable.Range(0, 50).Select(_ => Task.Run(async () => await storage.ReadAllAsync<StorageEventItem>(default))).ToArray();
        var updates = Enumerable.Range(0, 50).Select(_ => Task.Run(async () => await storage.UpdateAsync(items, default))).ToArray();

        Assert.All(await Task.WhenAll(updates), Assert.True);
        Assert.All(await Task.WhenAll(reads), read => Assert.Equal(3, read?.Count));
        Assert.Equal(3, (await Events("ann").ReadAllAsync<StorageEventItem>(default)).Count);
    }

    [Fact]
    public async Task PhotosSavedAcrossSeveralBlobsAreReadAfterReopening()
    {
        using (var storage = Photos("ann"))
        {
            Assert.True(await storage.CreateAsync(default));
            // One blob holds 127 entries, so 130 values chain a second blob; key 5 is saved twice.
            for (long key = 0; key < 130; key++)
                storage.Add(key, Encoding.UTF8.GetBytes("photo " + key));
            storage.Add(5, Encoding.UTF8.GetBytes("photo 5 changed"));
            for (int i = 0; i < 200 && await storage.GetAsync(5) is not { Length: 15 }; i++)
                await Task.Delay(20);
        }

        using var reopened = Photos("ann");
        Assert.True(await reopened.OpenAsync(default));
        Assert.Equal("photo 0", Encoding.UTF8.GetString(await reopened.GetAsync(0)));
        Assert.Equal("photo 129", Encoding.UTF8.GetString(await reopened.GetAsync(129)));
        Assert.Equal("photo 5 changed", Encoding.UTF8.GetString(await reopened.GetAsync(5)));
        Assert.Null(await reopened.GetAsync(130));
    }

    [Fact]
    public async Task PhotosAreNotOpenedForAnotherUserOrWithADamagedHeader()
    {
        using (var storage = Photos("ann"))
            Assert.True(await storage.CreateAsync(default));

        using (var other = Photos("bob"))
            Assert.False(await other.OpenAsync(default));

        var path = Path.Combine(m_dir, "users.dat");
        var bytes = await File.ReadAllBytesAsync(path);
        bytes[Prefix.Length] ^= 0xFF;
        await File.WriteAllBytesAsync(path, bytes);
        using var damaged = Photos("ann");
        Assert.False(await damaged.OpenAsync(default));
    }
}
