using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace VeldaLia.Services;

/// <summary>
/// Passkeys through the Windows WebAuthn API (webauthn.dll). The server's options JSON (a
/// PublicKeyCredentialRequestOptions or CreationOptions, bare or under "publicKey") goes in; the
/// credential's JSON as a browser would send it comes out, byte fields in base64url.
/// </summary>
public static class PasskeyService
{
    private const string Dll = "webauthn.dll";
    private const string PublicKeyType = "public-key";
    private const string HashSha256 = "SHA-256";
    private const int NTE_USER_CANCELLED = unchecked((int)0x80090036);
    private const int HRESULT_ERROR_CANCELLED = unchecked((int)0x800704C7);

    // ── webauthn.h ──

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RpEntityInformation
    {
        /// <summary>
        /// Field order and widths mirror the native structures. Reordering or resizing a field
        /// shifts every later offset Windows reads.
        /// </summary>
        public int dwVersion;
        public string pwszId;
        public string? pwszName;
        public string? pwszIcon;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct UserEntityInformation
    {
        public int dwVersion;
        public int cbId;
        public IntPtr pbId;
        public string? pwszName;
        public string? pwszIcon;
        public string? pwszDisplayName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CoseCredentialParameter
    {
        public int dwVersion;
        public string pwszCredentialType;
        public int lAlg;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CoseCredentialParameters
    {
        public int cCredentialParameters;
        public IntPtr pCredentialParameters;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ClientData
    {
        public int dwVersion;
        public int cbClientDataJSON;
        public IntPtr pbClientDataJSON;
        public string pwszHashAlgId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Credential
    {
        public int dwVersion;
        public int cbId;
        public IntPtr pbId;
        /// <summary>
        /// This field is a raw pointer, not a string, so StructureToPtr allocates nothing here.
        /// Every element can point at the one string block from memory.String, and no Owns call is
        /// needed.
        /// </summary>
        public IntPtr pwszCredentialType;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Credentials
    {
        public int cCredentials;
        public IntPtr pCredentials;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Extensions
    {
        public int cExtensions;
        public IntPtr pExtensions;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MakeCredentialOptions
    {
        public int dwVersion;
        public int dwTimeoutMilliseconds;
        public Credentials CredentialList;
        public Extensions Extensions;
        public int dwAuthenticatorAttachment;
        /// <summary>
        /// This is a Win32 BOOL, where 0 means false and 1 means true.
        /// </summary>
        public int bRequireResidentKey;
        public int dwUserVerificationRequirement;
        public int dwAttestationConveyancePreference;
        public int dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct GetAssertionOptions
    {
        public int dwVersion;
        public int dwTimeoutMilliseconds;
        public Credentials CredentialList;
        public Extensions Extensions;
        public int dwAuthenticatorAttachment;
        public int dwUserVerificationRequirement;
        public int dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CredentialAttestation
    {
        public int dwVersion;
        public IntPtr pwszFormatType;
        public int cbAuthenticatorData;
        public IntPtr pbAuthenticatorData;
        public int cbAttestation;
        public IntPtr pbAttestation;
        public int dwAttestationDecodeType;
        public IntPtr pvAttestationDecode;
        public int cbAttestationObject;
        public IntPtr pbAttestationObject;
        public int cbCredentialId;
        public IntPtr pbCredentialId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Assertion
    {
        public int dwVersion;
        public int cbAuthenticatorData;
        public IntPtr pbAuthenticatorData;
        public int cbSignature;
        public IntPtr pbSignature;
        public Credential Credential;
        public int cbUserId;
        public IntPtr pbUserId;
    }

    [DllImport(Dll)]
    private static extern int WebAuthNGetApiVersionNumber();

    [DllImport(Dll)]
    private static extern int WebAuthNIsUserVerifyingPlatformAuthenticatorAvailable(out int available);

    [DllImport(Dll, CharSet = CharSet.Unicode)]
    private static extern int WebAuthNAuthenticatorMakeCredential(IntPtr hWnd, ref RpEntityInformation rp,
        ref UserEntityInformation user, ref CoseCredentialParameters pubKeyCredParams, ref ClientData clientData,
        ref MakeCredentialOptions options, out IntPtr attestation);

    [DllImport(Dll, CharSet = CharSet.Unicode)]
    private static extern int WebAuthNAuthenticatorGetAssertion(IntPtr hWnd, string rpId, ref ClientData clientData,
        ref GetAssertionOptions options, out IntPtr assertion);

    [DllImport(Dll)]
    private static extern void WebAuthNFreeCredentialAttestation(IntPtr attestation);

    [DllImport(Dll)]
    private static extern void WebAuthNFreeAssertion(IntPtr assertion);

    [DllImport(Dll)]
    private static extern IntPtr WebAuthNGetErrorName(int hr);

    /// <summary>True when Windows has the WebAuthn API and a platform authenticator (Windows Hello).</summary>
    public static bool IsAvailable
    {
        get
        {
            try
            {
                // The version check runs first, and the && short-circuits, so the availability
                // call is never reached on an API older than version 1.
                return WebAuthNGetApiVersionNumber() >= 1
                       && WebAuthNIsUserVerifyingPlatformAuthenticatorAvailable(out var available) == 0
                       && available != 0;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                return false;
            }
        }
    }

    /// <summary>Signs the server's challenge with a passkey; the assertion as JSON.</summary>
    public static Task<string> GetAssertionAsync(string optionsJson, IntPtr hwnd) =>
        Task.Run(() => GetAssertion(optionsJson, hwnd));

    /// <summary>Creates a passkey for the options' user; the attestation as JSON.</summary>
    public static Task<string> MakeCredentialAsync(string optionsJson, IntPtr hwnd) =>
        Task.Run(() => MakeCredential(optionsJson, hwnd));

    private static string GetAssertion(string optionsJson, IntPtr hwnd)
    {
        var options = PublicKeyOptions(optionsJson);
        var rpId = options["rpId"]?.GetValue<string>()
                   ?? throw new PasskeyException("The sign-in options name no relying party.");
        // The blocks stay alive until the method returns, which is after the native call that
        // reads them.
        using var memory = new UnmanagedBlocks();
        var clientDataJson = ClientDataJson("webauthn.get", options, rpId);
        var clientData = ClientDataFor(clientDataJson, memory);
        var allowed = CredentialsFor(options["allowCredentials"] as JsonArray, memory);
        var getOptions = new GetAssertionOptions
        {
            dwVersion = 1,
            dwTimeoutMilliseconds = TimeoutOf(options),
            CredentialList = allowed,
            dwUserVerificationRequirement = UserVerification(options["userVerification"]?.GetValue<string>()),
        };

        // Check throws before the try block, so the free in the finally block runs only after a
        // successful call.
        Check(WebAuthNAuthenticatorGetAssertion(hwnd, rpId, ref clientData, ref getOptions, out var result));
        try
        {
            // Every byte must be copied out of the native result before the finally block frees
            // it. The JSON is therefore built inside the try block.
            var assertion = Marshal.PtrToStructure<Assertion>(result);
            var id = Bytes(assertion.Credential.pbId, assertion.Credential.cbId);
            var response = new JsonObject
            {
                ["clientDataJSON"] = Base64Url(clientDataJson),
                ["authenticatorData"] = Base64Url(Bytes(assertion.pbAuthenticatorData, assertion.cbAuthenticatorData)),
                ["signature"] = Base64Url(Bytes(assertion.pbSignature, assertion.cbSignature)),
            };
            // userHandle is left out entirely, not sent empty, when the authenticator returns no
            // user id.
            if (assertion.cbUserId > 0)
                response["userHandle"] = Base64Url(Bytes(assertion.pbUserId, assertion.cbUserId));
            return new JsonObject
            {
                ["id"] = Base64Url(id),
                ["rawId"] = Base64Url(id),
                ["type"] = PublicKeyType,
                ["response"] = response,
            }.ToJsonString();
        }
        finally
        {
            WebAuthNFreeAssertion(result);
        }
    }

    private static string MakeCredential(string optionsJson, IntPtr hwnd)
    {
        var options = PublicKeyOptions(optionsJson);
        var rpNode = options["rp"] ?? throw new PasskeyException("The passkey options name no relying party.");
        var userNode = options["user"] ?? throw new PasskeyException("The passkey options name no user.");
        var rpId = rpNode["id"]?.GetValue<string>()
                   ?? throw new PasskeyException("The passkey options name no relying party.");
        using var memory = new UnmanagedBlocks();

        // The display name falls back to the rpId when the server gives none.
        var rp = new RpEntityInformation { dwVersion = 1, pwszId = rpId, pwszName = rpNode["name"]?.GetValue<string>() ?? rpId };
        // A missing user id becomes an empty array, which is sent with cbId 0.
        var userId = FromBase64Url(userNode["id"]?.GetValue<string>() ?? "");
        var user = new UserEntityInformation
        {
            dwVersion = 1,
            cbId = userId.Length,
            pbId = memory.Copy(userId),
            pwszName = userNode["name"]?.GetValue<string>(),
            pwszDisplayName = userNode["displayName"]?.GetValue<string>(),
        };

        // Entries of any other type are skipped. Each "public-key" entry must carry an integer
        // alg.
        var algorithms = (options["pubKeyCredParams"] as JsonArray ?? new JsonArray())
            .Where(p => p?["type"]?.GetValue<string>() == PublicKeyType)
            .Select(p => p!["alg"]!.GetValue<int>())
            .ToList();
        var parameterSize = Marshal.SizeOf<CoseCredentialParameter>();
        // Math.Max keeps the allocation at least one element when no algorithm is offered. The
        // count passed to Windows stays 0 in that case.
        var parameterArray = memory.Alloc(parameterSize * Math.Max(algorithms.Count, 1));
        for (var i = 0; i < algorithms.Count; i++)
        {
            // fDeleteOld is false because the block is freshly allocated. Passing true would try
            // to free whatever garbage the new memory holds.
            Marshal.StructureToPtr(new CoseCredentialParameter { dwVersion = 1, pwszCredentialType = PublicKeyType, lAlg = algorithms[i] },
                parameterArray + i * parameterSize, false);
            // StructureToPtr allocated a separate unmanaged string for pwszCredentialType in this
            // element. Registering the element lets Dispose free that string.
            memory.Owns<CoseCredentialParameter>(parameterArray + i * parameterSize);
        }
        var parameters = new CoseCredentialParameters { cCredentialParameters = algorithms.Count, pCredentialParameters = parameterArray };

        var clientDataJson = ClientDataJson("webauthn.create", options, rpId);
        var clientData = ClientDataFor(clientDataJson, memory);
        var selection = options["authenticatorSelection"];
        var makeOptions = new MakeCredentialOptions
        {
            dwVersion = 1,
            dwTimeoutMilliseconds = TimeoutOf(options),
            CredentialList = CredentialsFor(options["excludeCredentials"] as JsonArray, memory),
            dwAuthenticatorAttachment = selection?["authenticatorAttachment"]?.GetValue<string>() switch
            {
                "platform" => 1,
                "cross-platform" => 2,
                _ => 0,
            },
            bRequireResidentKey = selection?["requireResidentKey"]?.GetValue<bool>() == true
                                  || selection?["residentKey"]?.GetValue<string>() == "required" ? 1 : 0,
            dwUserVerificationRequirement = UserVerification(selection?["userVerification"]?.GetValue<string>()),
            dwAttestationConveyancePreference = options["attestation"]?.GetValue<string>() switch
            {
                "none" => 1,
                "indirect" => 2,
                "direct" => 3,
                _ => 0,
            },
        };

        Check(WebAuthNAuthenticatorMakeCredential(hwnd, ref rp, ref user, ref parameters, ref clientData,
            ref makeOptions, out var result));
        try
        {
            var attestation = Marshal.PtrToStructure<CredentialAttestation>(result);
            var id = Bytes(attestation.pbCredentialId, attestation.cbCredentialId);
            return new JsonObject
            {
                ["id"] = Base64Url(id),
                ["rawId"] = Base64Url(id),
                ["type"] = PublicKeyType,
                ["response"] = new JsonObject
                {
                    ["clientDataJSON"] = Base64Url(clientDataJson),
                    ["attestationObject"] = Base64Url(Bytes(attestation.pbAttestationObject, attestation.cbAttestationObject)),
                },
            }.ToJsonString();
        }
        finally
        {
            WebAuthNFreeCredentialAttestation(result);
        }
    }

    /// <summary>The options object, whether the server sent it bare or under "publicKey".</summary>
    private static JsonNode PublicKeyOptions(string optionsJson)
    {
        var root = JsonNode.Parse(optionsJson) ?? throw new PasskeyException("The server sent no passkey options.");
        // A "publicKey" member takes precedence over the root object.
        return root["publicKey"] ?? root;
    }

    /// <summary>The client data the authenticator signs over, as a browser would build it.</summary>
    private static byte[] ClientDataJson(string type, JsonNode options, string rpId)
    {
        var challenge = options["challenge"]?.GetValue<string>()
                        ?? throw new PasskeyException("The passkey options carry no challenge.");
        var clientData = new JsonObject
        {
            ["type"] = type,
            ["challenge"] = Base64Url(FromBase64Url(challenge)),
            ["origin"] = "https://" + rpId,
            ["crossOrigin"] = false,
        };
        return Encoding.UTF8.GetBytes(clientData.ToJsonString());
    }

    private static ClientData ClientDataFor(byte[] json, UnmanagedBlocks memory) => new()
    {
        dwVersion = 1,
        cbClientDataJSON = json.Length,
        pbClientDataJSON = memory.Copy(json),
        pwszHashAlgId = HashSha256,
    };

    private static Credentials CredentialsFor(JsonArray? list, UnmanagedBlocks memory)
    {
        var ids = (list ?? new JsonArray())
            .Select(c => c?["id"]?.GetValue<string>())
            .Where(id => !string.IsNullOrEmpty(id))
            .Select(id => FromBase64Url(id!))
            .ToList();
        // The default value has a count of 0 and a null array pointer, which the native options
        // take as "no list".
        if (ids.Count == 0) return default;
        var size = Marshal.SizeOf<Credential>();
        var array = memory.Alloc(size * ids.Count);
        var type = memory.String(PublicKeyType);
        for (var i = 0; i < ids.Count; i++)
        {
            // No Owns registration is needed, because Credential holds no marshalled fields.
            Marshal.StructureToPtr(new Credential
            {
                dwVersion = 1,
                cbId = ids[i].Length,
                pbId = memory.Copy(ids[i]),
                pwszCredentialType = type,
            }, array + i * size, false);
        }
        return new Credentials { cCredentials = ids.Count, pCredentials = array };
    }

    /// <summary>
    /// An absent, zero or negative timeout becomes 60 seconds.
    /// </summary>
    private static int TimeoutOf(JsonNode options) =>
        options["timeout"]?.GetValue<int>() is int ms and > 0 ? ms : 60_000;

    /// <summary>
    /// A null or unrecognised requirement maps to 0.
    /// </summary>
    private static int UserVerification(string? requirement) => requirement switch
    {
        "required" => 1,
        "preferred" => 2,
        "discouraged" => 3,
        _ => 0,
    };

    private static void Check(int hr)
    {
        if (hr == 0) return;
        // Both cancel codes raise the cancelled flag, so callers can tell a dismissed prompt from
        // a failure.
        if (hr is NTE_USER_CANCELLED or HRESULT_ERROR_CANCELLED)
            throw new PasskeyException("The passkey prompt was cancelled.", cancelled: true);
        // When Windows returns no name for the code, the fallback is the HRESULT as eight hex
        // digits.
        var name = Marshal.PtrToStringUni(WebAuthNGetErrorName(hr)) ?? $"0x{hr:X8}";
        throw new PasskeyException($"Windows could not use the passkey ({name}).");
    }

    private static byte[] Bytes(IntPtr data, int length)
    {
        var bytes = new byte[length];
        if (length > 0) Marshal.Copy(data, bytes, 0, length);
        return bytes;
    }

    /// <summary>
    /// Output carries no padding. For example, 16 bytes encode to 24 characters, and trimming "=="
    /// leaves 22.
    /// </summary>
    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        // The text is padded to a multiple of four before decoding. For example, 22 characters get
        // two '=' to reach 24, and 24 characters get none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>Unmanaged blocks the call's structures point into, freed together after it.</summary>
    private sealed class UnmanagedBlocks : IDisposable
    {
        private readonly List<IntPtr> _blocks = new();
        private readonly List<(IntPtr, Type)> _structures = new();

        public IntPtr Alloc(int size)
        {
            var block = Marshal.AllocHGlobal(size);
            _blocks.Add(block);
            return block;
        }

        public IntPtr Copy(byte[] data)
        {
            // A zero-length array still gets a 1-byte block, so the pointer is never to a
            // zero-size allocation. The matching cb field carries the true length of 0.
            var block = Alloc(Math.Max(data.Length, 1));
            Marshal.Copy(data, 0, block, data.Length);
            return block;
        }

        public IntPtr String(string text)
        {
            var block = Marshal.StringToHGlobalUni(text);
            _blocks.Add(block);
            return block;
        }

        /// <summary>A structure marshalled into a block holds strings of its own to free first.</summary>
        public void Owns<T>(IntPtr structure) => _structures.Add((structure, typeof(T)));

        public void Dispose()
        {
            // Each parameter structure is destroyed before any block is freed. DestroyStructure
            // reads the string pointer from inside its block and frees that string, so running it
            // after FreeHGlobal would read freed memory.
            foreach (var (structure, type) in _structures) Marshal.DestroyStructure(structure, type);
            foreach (var block in _blocks) Marshal.FreeHGlobal(block);
        }
    }
}
