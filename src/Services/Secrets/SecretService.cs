/*
 * Keeps named values as JSON files, encrypted with Windows DPAPI for the current user, one .dat
 * file per name under the local application data folder. A single static lock makes reads and
 * writes run one at a time across every instance.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BluOSWindowsTools.Services.Secrets;

internal class SecretService : ISecretService
{
    private static readonly Lock _lockObj = new();

    private static string GetFilePath(string name) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "BluOSWindowsTools", $"{name}.dat");

    public void Set<T>(string name, T value)
    {
        lock (_lockObj)
        {
            // A null value serializes to the JSON text null, so Set(name, null) leaves a file that
            // Get turns back into null; SpotifyService.ClearTokens relies on this.
            var json = JsonSerializer.Serialize(value);
            var path = GetFilePath(name);
            var dir = Path.GetDirectoryName(path);

            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);

            File.WriteAllBytes(path, data);
        }
    }

    public T Get<T>(string name)
    {
        lock (_lockObj)
        {
            string path = GetFilePath(name);

            if (!File.Exists(path))
            {
                // A name that was never stored gives default(T), which is null for reference
                // types, instead of an error.
                return default;
            }

            byte[] content = File.ReadAllBytes(path);

            // Unprotect throws a CryptographicException when the bytes cannot be decrypted under
            // the current Windows user.
            byte[] data = ProtectedData.Unprotect(content, null, DataProtectionScope.CurrentUser);

            return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(data));
        }
    }
}
