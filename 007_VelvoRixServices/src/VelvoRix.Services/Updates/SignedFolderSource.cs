using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace VelvoRix.Services.Updates;

/// <summary>
/// Сетевая папка обновлений — такая же выкладка, как сайтовая, только вместо http(s)
/// файлы берутся с носителя (запирают и то, и другое одним ключом).
/// </summary>
public sealed class SignedFolderSource(string folder) : IUpdateSource
{
    private readonly SimpleFileSource _files = new(new DirectoryInfo(folder));

    public Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string appId, string channel,
        Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        string feed = Path.Combine(folder, UpdateSignature.FeedFile);
        if (!File.Exists(feed))
            throw new ServiceException($"В папке {folder} нет обновлений программы.");
        string sig = Path.Combine(folder, UpdateSignature.FeedFile + UpdateSignature.Suffix);
        return Task.FromResult(UpdateKeys.Checked(File.ReadAllBytes(feed),
            File.Exists(sig) ? File.ReadAllText(sig) : null));
    }

    public Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile,
        Action<int> progress, CancellationToken cancelToken = default) =>
        _files.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
}
