using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using QualeRen.Api.Stub;
using QualeRen.Windows.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QualeRen.Windows.Tests;

/// <summary>
/// Starts the stand-in API server on a free loopback port before any test runs and points the app
/// at it (QUALEREN_ORIGIN, and QUALEREN_CONTENT for course content); app data goes to a fresh folder (XDG_DATA_HOME).
/// </summary>
internal static class StubServer
{
    public static StubStore Store { get; } = new();

    [ModuleInitializer]
    internal static void Start()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("qualeren-tests").FullName);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var origin = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        StubApi.Create(["--urls", origin, "--Logging:LogLevel:Default=Warning"], Store).StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("QUALEREN_ORIGIN", origin);
        Environment.SetEnvironmentVariable("QUALEREN_CONTENT", origin + "/downloads/content/");
    }

    public static string? Code(string email, string purpose)
    {
        lock (Store) return Store.LastCode(email, purpose);
    }

    /// <summary>
    /// A new account signed up through the app, as the program joins its services.
    /// </summary>
    public static async Task<(AppServices Services, string Email)> SignUpAsync(string name, string password = "correct horse")
    {
        var services = await AppServices.CreateAsync();
        var email = $"{name}-{Guid.NewGuid():N}@example.org".ToLowerInvariant();
        var handle = name + Guid.NewGuid().ToString("N")[..6];
        await services.Auth.SendRegistrationCodeAsync(email, name, handle);
        await services.Auth.RegisterAsync(email, password, name, handle, Code(email, "register")!, null, null, true, false);
        return (services, email);
    }
}
