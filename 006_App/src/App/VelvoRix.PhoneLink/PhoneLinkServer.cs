/*
 * Registers the Phone-Link options and five services as singletons in the dependency-injection
 * container, so every consumer resolved from it shares one instance of each.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using VelvoRix.Data;
using VelvoRix.Phone.Contracts;
using VelvoRix.Services.Sip;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using QRCoder;

namespace VelvoRix.PhoneLink;

/// <summary>
/// Registers the Phone-Link services.
/// </summary>
public static class PhoneLinkServiceCollectionExtensions
{
    /// <summary>
    /// Registers the Phone-Link services as singletons; without <paramref name="options"/> they are
    /// read from the environment.
    /// </summary>
    public static IServiceCollection AddPhoneLink(this IServiceCollection services, PhoneLinkOptions? options = null)
    {
        // Caller-supplied options are used as given; otherwise the environment is read here, once,
        // when AddPhoneLink runs, not each time the options are resolved.
        services.AddSingleton(options ?? PhoneLinkOptions.FromEnvironment());
        // Type-only singleton registrations are built by the container on first resolve, and their
        // constructor dependencies are resolved from it.
        services.AddSingleton<PhoneDeviceService>();
        services.AddSingleton<PhoneDataService>();
        services.AddSingleton<PairingSecrets>();
        services.AddSingleton<PhoneCertificateStore>();
        services.AddSingleton<PhoneLinkServer>();
        // Returns the same collection so registrations can be chained.
        return services;
    }
}
