using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VeldaLia.Services;

/// <summary>
/// The email and password the Windows Hello sign-in replays, in a file protected for the current
/// Windows user, so no other account on this PC can read it.
/// </summary>
public sealed class BiometricCredentialStore
{
    private sealed record Saved(string Email, string Password);

    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VeldaLia.BiometricCredentials");

    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VeldaLia", "hello.dat");

    public bool HasCredentials => File.Exists(_path);

    /// <summary>Null when nothing is saved or the file can't be unprotected.</summary>
    public string? Email => Read()?.Email;

    public string? Password => Read()?.Password;

    public void Save(string email, string password)
    {
        var clear = JsonSerializer.SerializeToUtf8Bytes(new Saved(email, password));
        try
        {
            var sealedData = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllBytes(_path, sealedData);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }

    private Saved? Read()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var clear = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            try { return JsonSerializer.Deserialize<Saved>(clear); }
            finally { CryptographicOperations.ZeroMemory(clear); }
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            Logger.Warn("Saved Windows Hello credentials could not be read: " + ex.Message);
            return null;
        }
    }
}
