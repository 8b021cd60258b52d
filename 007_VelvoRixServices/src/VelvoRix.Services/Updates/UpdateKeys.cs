using System.Text;
using Velopack;

namespace VelvoRix.Services.Updates;

/// <summary>
/// Видимая человеку выкладка Velopack (VERSIONING.md → «Сайт обновлений → подпись выкладки»):
/// список версий лежит обычным JSON рядом с пакетами, и программа сверяет подпись ключом,
/// который зашит в неё же — до того, как скачает хоть один пакет.
/// </summary>
public static class UpdateKeys
{
    /// <summary>
    /// Открытый ключ выкладки — рядом закрытому, что лежит только у заказчика: без него
    /// полностью проверенную копию сайта программа принять не может.
    /// </summary>
    public const string PublicKey = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPo1c2zqgaTyMLgjhG/qbOQ1yHuZp
        ePt/L1Vk4H+dza31qdQa6r7dYb2WeZihh79CNFJL0gFog8kfPgLpzz7RAg==
        -----END PUBLIC KEY-----
        """;

    /// <summary>Только для тестов: открытый ключ, которым сверяется подпись вместо зашитого.</summary>
    internal static string? Override { get; set; }

    /// <summary>Список версий — если подпись сошлась; иначе выкладка не наша, и ставить нечего.</summary>
    public static VelopackAssetFeed Checked(byte[] feed, string? signature)
    {
        if (!UpdateSignature.Verify(feed, signature, Override ?? PublicKey))
            throw new ServiceException(signature is null
                ? "У списка версий нет подписи — такую версию программа не ставит."
                : "Подпись обновления не сходится — эту версию программа не ставит (файлы могли подменить).");
        return VelopackAssetFeed.FromJson(Encoding.UTF8.GetString(feed));
    }
}
