/*
 * Runs LicenseService against a loopback port on which LicenseServerStub, a listener written in
 * the test, or nothing at all is answering. The constructor points DRANOTRA_LICENSE_URL at the
 * port and saves default settings. Each test therefore starts clean, then checks the resulting
 * status and whether the stored key and pass were kept, cleared or left untouched.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DRANOTRA.Core.Models;
using DRANOTRA.Core.Services;
using DRANOTRA.Stubs;

namespace DRANOTRA.Tests;

/// <summary>
/// LicenseService with the real client, against the licensing-server stand-in, a listener of the
/// test's own, or a port where nothing listens.
/// </summary>
public class LicenseServiceTests : IDisposable
{
    /// <summary>
    /// FreePort runs once per instance, so each test gets its own port.
    /// </summary>
    private readonly int _port = FreePort();
    private readonly SettingsService _settings = new();
    private HttpListener? _server;

    public LicenseServiceTests()
    {
        // Set before StartService builds any LicenseService.
        Environment.SetEnvironmentVariable("DRANOTRA_LICENSE_URL", $"http://127.0.0.1:{_port}/");
        _settings.Save(new SettingsModel());
    }

    /// <summary>
    /// Closes whichever listener the test started; _server stays null when none was.
    /// </summary>
    public void Dispose() => _server?.Close();

    private LicenseService StartService(bool withServer = true)
    {
        // With withServer false the test either starts its own listener on _port or leaves the
        // port unanswered.
        if (withServer)
            _server = LicenseServerStub.Start(_port);
        return new LicenseService(_settings, new LicenseValidationService(), new HardwareIdService());
    }

    private static int FreePort()
    {
        // Binding port 0 lets the operating system pick a free port, which is read back and then
        // released for the test to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task StartupWithoutKeyIsNotActivatedAndClearsStoredPass()
    {
        _settings.Save(new SettingsModel { LicensePass = "old.pass" });

        var status = await StartService().CheckOnStartupAsync();

        Assert.Equal(LicenseStatus.NotActivated, status.Status);
        Assert.False(status.CanUseApp);
        // With no key stored, startup clears the stored pass.
        Assert.Equal("", _settings.Load().LicensePass);
    }

    [Fact]
    public async Task StartupWithRefusedKeyIsExpired()
    {
        _settings.Save(new SettingsModel { LicenseKey = "KEY-1", LicensePass = "old.pass" });

        var status = await StartService().CheckOnStartupAsync();

        Assert.Equal(LicenseStatus.Expired, status.Status);
        // A refused key stays saved while its pass is cleared.
        Assert.Equal(("KEY-1", ""), (_settings.Load().LicenseKey, _settings.Load().LicensePass));
    }

    [Fact]
    public async Task ActivationIsRefusedWithServerMessageAndNothingSaved()
    {
        // A snapshot of the settings file proves a refused activation writes nothing.
        var before = File.ReadAllText(AppPaths.SettingsPath);

        // The key is padded with spaces, and the refusal still comes back as the server's answer,
        // not as offline.
        var result = await StartService().ActivateAsync(" KEY-1 ");

        Assert.False(result.IsValid);
        Assert.False(result.Offline);
        Assert.Equal(LicenseServerStub.RefusalMessage, result.Message);
        Assert.Equal(before, File.ReadAllText(AppPaths.SettingsPath));
    }

    [Fact]
    public async Task RefusalWithErrorStatusIsTheServersAnswer()
    {
        _server = new HttpListener();
        _server.Prefixes.Add($"http://127.0.0.1:{_port}/");
        _server.Start();
        // Answers exactly one request with status 403 and a JSON body. The service must still read
        // that body as the server's refusal, with message, device limit and device list, instead
        // of treating the error status as offline.
        _ = Task.Run(async () =>
        {
            var context = await _server.GetContextAsync();
            context.Response.StatusCode = 403;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(
                "{\"isValid\":false,\"message\":\"Limite de dispositivos\",\"deviceLimitReached\":true,\"activeDevices\":[{\"hardwareId\":\"AAAA-BBBB\",\"activatedAt\":\"2026-01-02\"}]}"));
            context.Response.Close();
        });
        var before = File.ReadAllText(AppPaths.SettingsPath);

        var result = await StartService(withServer: false).ActivateAsync("KEY-1");

        Assert.Equal((false, false, true), (result.IsValid, result.Offline, result.DeviceLimitReached));
        Assert.Equal("Limite de dispositivos", result.Message);
        Assert.Equal("AAAA-BBBB", Assert.Single(result.ActiveDevices).HardwareId);
        Assert.Equal(before, File.ReadAllText(AppPaths.SettingsPath));
    }

    [Fact]
    public async Task TrialCodeAndTrialStartAreRefused()
    {
        var service = StartService();

        var code = await service.RequestTrialCodeAsync("user@example.com");
        var start = await service.StartTrialAsync("user@example.com", "123456");

        Assert.False(code.Ok);
        Assert.Equal(LicenseServerStub.RefusalMessage, code.Message);
        Assert.False(start.Ok);
        // A refused deactivation comes back as false.
        Assert.False(await service.DeactivateDeviceAsync("KEY-1", service.GetHardwareId()));
        // A refused trial start must not switch the current status to Trial.
        Assert.NotEqual(LicenseStatus.Trial, service.Current.Status);
    }

    [Fact]
    public async Task WithoutServerCallsComeBackOffline()
    {
        // Nothing listens on the port, so the connection fails and each call reports Offline.
        var service = StartService(withServer: false);

        var activation = await service.ActivateAsync("KEY-1");
        Assert.False(activation.IsValid);
        Assert.True(activation.Offline);
        Assert.True((await service.RequestTrialCodeAsync("user@example.com")).Offline);
        // Without a stored key, being offline still gives NotActivated; once a key is stored,
        // startup asks for internet instead.
        Assert.Equal(LicenseStatus.NotActivated, (await service.CheckOnStartupAsync()).Status);

        _settings.Save(new SettingsModel { LicenseKey = "KEY-1" });
        Assert.Equal(LicenseStatus.NeedsInternet, (await service.CheckOnStartupAsync()).Status);
    }
}
