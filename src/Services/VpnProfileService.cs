using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DormeTec.Models;

namespace DormeTec.Services;

public sealed class VpnProfileService
{
    /// <summary>
    /// Extra entropy mixed into the Windows data protection. Keys protected with one value cannot
    /// be unprotected with another.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ObvaVexRP.VpnProfile.v1");
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Stored under the current user's local application data folder.
    /// </summary>
    private readonly string profileDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvaVexRP", "Vpn");
    public string ProfilePath => Path.Combine(profileDirectory, "profile.json");

    public async Task<VpnProfile?> LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing profile file gives null rather than an error.
        if (!File.Exists(ProfilePath)) return null;
        try
        {
            await using var stream = File.OpenRead(ProfilePath);
            // A file containing only the JSON literal null also yields null.
            return await JsonSerializer.DeserializeAsync<VpnProfile>(stream, SerializerOptions, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        { throw new InvalidDataException("Локальный VPN-профиль повреждён.", exception); }
    }

    public async Task SaveAsync(VpnProfile profile, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(profileDirectory);
        // Writes to a temporary file and then renames it over the profile. If the write fails
        // partway, the old profile stays intact.
        var temporaryPath = ProfilePath + ".tmp";
        await using (var stream = File.Create(temporaryPath))
            await JsonSerializer.SerializeAsync(stream, profile, SerializerOptions, cancellationToken);
        File.Move(temporaryPath, ProfilePath, true);
    }

    public void BackupExistingProfile()
    {
        if (!File.Exists(ProfilePath)) return;
        // Names the backup by the first 12 hex characters of the file's SHA-256. Identical content
        // maps to the same name, so repeated calls make no duplicate copy.
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(ProfilePath))).Substring(0, 12);
        var target = ProfilePath + ".before-server-" + hash + ".json";
        if (!File.Exists(target)) File.Copy(ProfilePath, target, false);
    }

    public static string ProtectPrivateKey(string privateKey)
    {
        // Whitespace is trimmed before protection, so unprotecting returns the trimmed key.
        var plain = Encoding.UTF8.GetBytes(privateKey.Trim());
        // CurrentUser scope means only the same Windows user account can unprotect the result. The
        // plaintext byte copy is zeroed afterwards, though the input string itself is untouched.
        try { return Convert.ToBase64String(ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser)); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public static string UnprotectPrivateKey(string protectedPrivateKey)
    {
        // Throws if the text is not Base64 or was protected for another user or entropy.
        var plain = ProtectedData.Unprotect(Convert.FromBase64String(protectedPrivateKey), Entropy, DataProtectionScope.CurrentUser);
        try { return Encoding.UTF8.GetString(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}
