using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using VeldaLia.Core;

namespace VeldaLia.Services;

/// <summary>How far an update has got, for the progress bar and its caption.</summary>
public sealed record UpdateProgress(UpdateStage Stage, int Percent, string Message);

/// <summary>
/// Downloads the installer for this PC's architecture and checks it against the SHA-256 the
/// version endpoint published before anything may launch it.
/// </summary>
public sealed class UpdateService
{
    public const string DefaultDownloadBase = "https://vpn-vendor.example/vpn/download/windows";

    private static readonly HttpClient Http = CreateHttp();

    private readonly string _downloadBase;

    public UpdateService(string downloadBase = DefaultDownloadBase)
    {
        _downloadBase = downloadBase.TrimEnd('/');
    }

    /// <summary>"arm64" on ARM64 Windows, else "x64"; names the installer and its published hash.</summary>
    public static string CurrentArch =>
        RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";

    /// <summary>
    /// The verified installer, held open against writes until it is disposed, so the file that
    /// launches is the file that was checked.
    /// </summary>
    public sealed class VerifiedInstaller : IDisposable
    {
        private readonly FileStream _lock;

        internal VerifiedInstaller(string path, FileStream lockStream)
        {
            Path = path;
            _lock = lockStream;
        }

        public string Path { get; }

        public void Dispose() => _lock.Dispose();
    }

    public async Task<VerifiedInstaller> DownloadAndVerifyAsync(string version, string? sha256,
        string runningVersion, IProgress<UpdateProgress>? progress, CancellationToken ct = default)
    {
        // A missing hash means nothing can vouch for the download, so there is no in-app update.
        if (string.IsNullOrWhiteSpace(sha256))
            throw new InvalidOperationException("No checksum is published for this update.");
        if (Version.TryParse(version, out var target) && Version.TryParse(runningVersion, out var running)
            && target <= running)
            throw new InvalidOperationException($"Version {version} is not newer than {runningVersion}.");

        var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "VeldaLia-update");
        Directory.CreateDirectory(folder);
        var path = System.IO.Path.Combine(folder, $"VeldaLiaSetup-{version}-{CurrentArch}.exe");
        var url = $"{_downloadBase}/{Uri.EscapeDataString(version)}/VeldaLiaSetup-{CurrentArch}.exe";

        try
        {
            progress?.Report(new UpdateProgress(UpdateStage.Downloading, 0, "Downloading update…"));
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    if (total > 0)
                        progress?.Report(new UpdateProgress(UpdateStage.Downloading,
                            (int)(done * 100 / total.Value), "Downloading update…"));
                }
            }

            progress?.Report(new UpdateProgress(UpdateStage.Verifying, 100, "Verifying update…"));
            var held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(held, ct));
            if (!string.Equals(actual, sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                held.Dispose();
                throw new CryptographicException("The downloaded update does not match its published checksum.");
            }
            held.Position = 0;
            return new VerifiedInstaller(path, held);
        }
        catch (Exception ex)
        {
            progress?.Report(new UpdateProgress(UpdateStage.Failed, 0, ex.Message));
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>Starts the installer; silent runs it without its wizard.</summary>
    public static void LaunchInstaller(string path, bool silent)
    {
        Process.Start(new ProcessStartInfo(path)
        {
            UseShellExecute = true,
            Arguments = silent ? "/quiet /norestart" : ""
        });
    }

    private static HttpClient CreateHttp()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(ClientAgent.Value);
        return http;
    }
}
