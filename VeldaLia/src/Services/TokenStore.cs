using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace VeldaLia.Services;

/// <summary>
/// The signed-in session's tokens and what outlives a session on this PC: the installation id, this
/// PC's WireGuard key, the account email and the active connection's id and feature flags. All of
/// it is kept in one file protected for the current Windows user, so the next launch finds it.
/// </summary>
/// <remarks>
/// SessionGeneration names the current session. It moves on when a sign-in saves new tokens and
/// when the tokens are cleared, never on a refresh, so work that captured it can tell whether the
/// session it started under is still the current one.
/// </remarks>
public sealed class TokenStore
{
    public readonly record struct Session(long Generation, string? AccessToken, string? RefreshToken);

    private sealed class State
    {
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public string? Email { get; set; }
        public string? InstallationId { get; set; }
        public string? WireGuardPrivateKey { get; set; }
        public string? ActiveConnectionId { get; set; }
        public bool? ActiveDnsBlocking { get; set; }
        public bool? ActiveObfuscation { get; set; }
        public bool? ActiveTrafficPadding { get; set; }
    }

    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VeldaLia.TokenStore");

    private readonly object _lock = new();
    private readonly string _path;
    private readonly State _state;
    private long _generation;

    public TokenStore()
    {
        _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VeldaLia", "session.dat");
        _state = Load(_path);
    }

    public long SessionGeneration
    {
        get { lock (_lock) return _generation; }
    }

    public bool HasTokens
    {
        get { lock (_lock) return _state.AccessToken is not null || _state.RefreshToken is not null; }
    }

    /// <summary>The generation and both tokens, read together.</summary>
    public Session CaptureSession()
    {
        lock (_lock) return new Session(_generation, _state.AccessToken, _state.RefreshToken);
    }

    /// <summary>
    /// Saves tokens for the session <paramref name="generation"/> names; false once another session
    /// has replaced it. A refresh passes <paramref name="preserveRefreshTokenIfAbsent"/> and stays
    /// in the same session; any other save is a sign-in and starts a new one.
    /// </summary>
    public bool TrySave(long generation, string accessToken, string? refreshToken,
        bool preserveRefreshTokenIfAbsent = false)
    {
        lock (_lock)
        {
            if (generation != _generation) return false;
            _state.AccessToken = accessToken;
            if (!preserveRefreshTokenIfAbsent || !string.IsNullOrEmpty(refreshToken))
                _state.RefreshToken = refreshToken;
            if (!preserveRefreshTokenIfAbsent) _generation++;
            Persist();
            return true;
        }
    }

    /// <summary>
    /// Clears the session <paramref name="generation"/> names, if it is still the current one, and
    /// then runs <paramref name="onCleared"/> outside the lock.
    /// </summary>
    public bool TryClear(long generation, Action? onCleared = null)
    {
        lock (_lock)
        {
            if (generation != _generation) return false;
            ClearSession();
        }
        onCleared?.Invoke();
        return true;
    }

    /// <summary>Signs out whatever session is current.</summary>
    public void Clear()
    {
        lock (_lock) ClearSession();
    }

    private void ClearSession()
    {
        _state.AccessToken = null;
        _state.RefreshToken = null;
        _state.Email = null;
        _generation++;
        Persist();
    }

    /// <summary>Records the account's email, unless the session that read it has ended.</summary>
    public void AdoptAccountEmail(long generation, string? email)
    {
        lock (_lock)
        {
            if (generation != _generation || string.IsNullOrWhiteSpace(email)) return;
            _state.Email = email;
            Persist();
        }
    }

    public void SaveAccountEmail(string email)
    {
        lock (_lock)
        {
            _state.Email = email;
            Persist();
        }
    }

    public string? SignedInEmail()
    {
        lock (_lock) return _state.Email;
    }

    /// <summary>This installation's id, made once and kept across sign-outs.</summary>
    public string GetInstallationId()
    {
        lock (_lock)
        {
            if (_state.InstallationId is null)
            {
                _state.InstallationId = Guid.NewGuid().ToString();
                Persist();
            }
            return _state.InstallationId;
        }
    }

    /// <summary>This PC's WireGuard private key (base64), made once and kept across sign-outs.</summary>
    public string ActivePrivateKey
    {
        get
        {
            lock (_lock)
            {
                if (_state.WireGuardPrivateKey is null)
                {
                    var key = new X25519PrivateKeyParameters(new SecureRandom());
                    _state.WireGuardPrivateKey = Convert.ToBase64String(key.GetEncoded());
                    Persist();
                }
                return _state.WireGuardPrivateKey;
            }
        }
    }

    /// <summary>The public half of <see cref="ActivePrivateKey"/>, as the server knows this PC.</summary>
    public string ActivePublicKey
    {
        get
        {
            var key = new X25519PrivateKeyParameters(Convert.FromBase64String(ActivePrivateKey));
            return Convert.ToBase64String(key.GeneratePublicKey().GetEncoded());
        }
    }

    /// <summary>The connection the service's tunnel belongs to, so a relaunch can adopt it.</summary>
    public string? ActiveConnectionId
    {
        get { lock (_lock) return _state.ActiveConnectionId; }
    }

    public void SaveActiveConnectionId(string? connectionId)
    {
        lock (_lock)
        {
            _state.ActiveConnectionId = connectionId;
            Persist();
        }
    }

    public bool? ActiveDnsBlocking
    {
        get { lock (_lock) return _state.ActiveDnsBlocking; }
        set { lock (_lock) { _state.ActiveDnsBlocking = value; Persist(); } }
    }

    public bool? ActiveObfuscation
    {
        get { lock (_lock) return _state.ActiveObfuscation; }
        set { lock (_lock) { _state.ActiveObfuscation = value; Persist(); } }
    }

    public bool? ActiveTrafficPadding
    {
        get { lock (_lock) return _state.ActiveTrafficPadding; }
        set { lock (_lock) { _state.ActiveTrafficPadding = value; Persist(); } }
    }

    /// <summary>
    /// A missing or unreadable file starts empty; a file protected for another user reads as
    /// unreadable.
    /// </summary>
    private static State Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new State();
            var clear = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<State>(clear) ?? new State();
        }
        catch (Exception ex)
        {
            Logger.Warn("Saved session could not be read: " + ex.Message);
            return new State();
        }
    }

    /// <summary>Called under the lock. A failed write keeps the state for this run only.</summary>
    private void Persist()
    {
        try
        {
            var sealedState = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(_state), Entropy,
                DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllBytes(_path, sealedState);
        }
        catch (Exception ex)
        {
            Logger.Warn("Session could not be saved: " + ex.Message);
        }
    }
}
