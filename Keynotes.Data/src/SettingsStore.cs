/*
 * Persists the user's settings as indented camelCase JSON under the application-data folder and
 * keeps the auth token on disk only in encrypted form. Save writes an explicit copy of the model
 * in which the plain token is replaced by EncryptedAuthToken. Load reads the file back and fills
 * AuthToken by decrypting that field. The AES key is derived from the machine name and user name,
 * so the token can be recovered only under that same machine name and user name.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using Keynotes.Core.Interfaces;
using Keynotes.Core.Models;

namespace Keynotes.Data;

public sealed class SettingsStore : ISettingsProvider
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    // Fixed salt for DPAPI-alternative key derivation (machine-level AES).
    // This is NOT a password — it is a domain-separation constant.
    private static readonly byte[] KeyDerivationSalt = "SALT_PLACEHOLDER"u8.ToArray();

    /// <summary>
    /// Always ApplicationData\Keynotes\settings.json. The folder is created on Save, not in the
    /// constructor.
    /// </summary>
    private readonly string _filePath;

    public SettingsStore()
    {
        var dir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        _filePath = Path.Combine(dir, "Keynotes", "settings.json");
    }

    public SettingsModel Load()
    {
        // A missing file yields default settings, and so does a file whose JSON is the literal
        // null.
        if (!File.Exists(_filePath))
            return new SettingsModel();

        var json = File.ReadAllText(_filePath);
        var settings = JsonSerializer.Deserialize<SettingsModel>(json, JsonOptions) ?? new SettingsModel();

        // Decrypt auth token if stored encrypted
        if (!string.IsNullOrWhiteSpace(settings.EncryptedAuthToken))
        {
            // Set to null when decryption throws a CryptographicException, so a token saved under
            // another machine or account shows up as no token rather than an error.
            settings.AuthToken = DecryptString(settings.EncryptedAuthToken);
        }

        return settings;
    }

    public void Save(SettingsModel settings)
    {
        var directory = Path.GetDirectoryName(_filePath)!;
        Directory.CreateDirectory(directory);

        // Build a copy for serialization — never persist the plain-text token
        var copy = new SettingsModel
        {
            OfficeStandardPath = settings.OfficeStandardPath,
            AIAssistEnabled = settings.AIAssistEnabled,
            OpenAIModel = settings.OpenAIModel,
            MaxTokensPerRequest = settings.MaxTokensPerRequest,
            ProxyUrl = settings.ProxyUrl,
            LicenseKey = settings.LicenseKey,
            AuthTokenExpiresAt = settings.AuthTokenExpiresAt,
            DefaultKeynoteFileName = settings.DefaultKeynoteFileName,
            AutoBackupBeforeEdit = settings.AutoBackupBeforeEdit,
            SearchDebounceMs = settings.SearchDebounceMs,
            TrialStartDate = settings.TrialStartDate,
            CloudProjectId = settings.CloudProjectId,
            CloudCacheFilePath = settings.CloudCacheFilePath,
        };

        // Encrypt auth token before persisting
        if (!string.IsNullOrWhiteSpace(settings.AuthToken))
        {
            // Only the properties listed in the copy above reach disk, so a new SettingsModel
            // property must be added there or Save drops it. A blank token leaves
            // EncryptedAuthToken unset, which removes any token stored before.
            copy.EncryptedAuthToken = EncryptString(settings.AuthToken);
        }

        var json = JsonSerializer.Serialize(copy, JsonOptions);
        File.WriteAllText(_filePath, json);
    }

    // ========================================================================
    // Token Encryption (AES-256 + machine-level key derived from machine identity)
    // ========================================================================

    private static byte[] DeriveKey()
    {
        // PBKDF2 with SHA-256 and 100,000 iterations turns this identity string into 32 bytes, an
        // AES-256 key. The key is recomputed on every encrypt and decrypt.
        var machineId = System.Environment.MachineName + "|" + System.Environment.UserName + "|KeynotesAddIn";
        using var derive = new Rfc2898DeriveBytes(
            Encoding.UTF8.GetBytes(machineId), KeyDerivationSalt, 100_000, HashAlgorithmName.SHA256);
        return derive.GetBytes(32); // 256-bit key
    }

    private static string EncryptString(string plainText)
    {
        using var aes = Aes.Create();
        aes.Key = DeriveKey();
        // A fresh random IV on each call means saving the same token twice gives different
        // ciphertext. The IV is stored in front of the ciphertext so decryption can read it back.
        aes.GenerateIV();

        using var encryptor = aes.CreateEncryptor();
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        var cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

        // IV + ciphertext → Base64
        var ivPlusCipher = new byte[aes.IV.Length + cipherBytes.Length];
        aes.IV.CopyTo(ivPlusCipher, 0);
        cipherBytes.CopyTo(ivPlusCipher, aes.IV.Length);
        return Convert.ToBase64String(ivPlusCipher);
    }

    private static string? DecryptString(string encryptedBase64)
    {
        try
        {
            var ivPlusCipher = Convert.FromBase64String(encryptedBase64);
            // Aes.Create defaults to CBC with PKCS7 padding, so real ciphertext is at least one
            // 16-byte block after the 16-byte IV. Shorter input returns null.
            if (ivPlusCipher.Length < 17) return null; // minimum: 16-byte IV + 1 byte cipher

            using var aes = Aes.Create();
            aes.Key = DeriveKey();

            var iv = new byte[16];
            Array.Copy(ivPlusCipher, 0, iv, 0, 16);
            aes.IV = iv;

            using var decryptor = aes.CreateDecryptor();
            var cipherBytes = decryptor.TransformFinalBlock(ivPlusCipher, 16, ivPlusCipher.Length - 16);
            return Encoding.UTF8.GetString(cipherBytes);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
