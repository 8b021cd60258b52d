namespace VelvoRix.Services.Cloud;

/// <summary>Собственное приложение Яндекса для доступа к Диску.</summary>
public sealed record YandexApp(string ClientId, string ClientSecret)
{
    /// <summary>Заданы и идентификатор, и секрет приложения.</summary>
    public bool IsSet => ClientId.Length > 0 && ClientSecret.Length > 0;
}

/// <summary>Результат шага «получить код» — то, что показываем пользователю до входа.</summary>
public sealed record YandexLoginCode(string DeviceCode, string UserCode, string Url, TimeSpan Interval, DateTime ExpiresAt);

public sealed record YandexTokens(string AccessToken, string? RefreshToken, DateTime ExpiresAt);
