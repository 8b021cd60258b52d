/*
 * Carries the KkmServer address and login, plus an exception whose flag marks a command that may
 * already have run.
 */
using System.IO.Pipes;
namespace VelvoRix.Services.Kkt;

public sealed record KkmConnection(string Url, string User, string Password);
public sealed class KktException(string message, bool maybeDone = false) : ServiceException(message)
{
    public bool MaybeDone { get; } = maybeDone;

}
