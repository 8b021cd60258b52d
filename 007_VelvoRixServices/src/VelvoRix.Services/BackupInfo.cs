using System.IO.Compression;

namespace VelvoRix.Services;

/// <summary>Что отображать в списке резервных копий.</summary>
public sealed record BackupInfo(
    string FullPath,
    string FileName,
    DateTime CreatedAt,
    BackupKind Kind,
    long SizeBytes)
{
    /// <summary>Подпись вида копии.</summary>
    public string KindCaption => BackupService.KindCaption(Kind);

    /// <summary>Размер человекочитаемо.</summary>
    public string SizeText => BackupService.SizeText(SizeBytes);
}

/// <summary>Итог создания резервной копии.</summary>
public sealed record BackupResult(string LocalPath, string? CloudPath, string? CloudError);
