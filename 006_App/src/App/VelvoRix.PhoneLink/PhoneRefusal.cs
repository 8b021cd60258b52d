using VelvoRix.Services;

namespace VelvoRix.PhoneLink;

/// <summary>Отказ ПК — понятный текст и код. Текст и есть сообщение телефону как есть.</summary>
public sealed class PhoneRefusal(string code, string message) : ServiceException(message)
{
    public string Code { get; } = code;
}
