/*
 * Keeps at most one login session in a file under the user's local application data folder. The
 * session is stored as JSON encrypted with Windows DPAPI for the current Windows user, which is
 * why the class is Windows-only. Load treats a missing, undecryptable, malformed or expired file
 * as no session and deletes whatever file is there.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zugzwang.Infrastructure.Auth;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class LocalSessionStore
{
    private static readonly string SessionPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Zugzwang", "auth-session.dat");

    public void Save(SessionData session)
    {
        // Creates the Zugzwang folder on first save; this does nothing if it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(SessionPath)!);

        var json = JsonSerializer.Serialize(session);
        var encrypted = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(json),
            null,
            DataProtectionScope.CurrentUser);

        // Overwrites any previous session, so only the latest login is kept.
        File.WriteAllBytes(SessionPath, encrypted);
    }

    public SessionData? Load()
    {
        if (!File.Exists(SessionPath))
            return null;

        try
        {
            var encrypted = File.ReadAllBytes(SessionPath);
            var decrypted = ProtectedData.Unprotect(
                encrypted,
                null,
                DataProtectionScope.CurrentUser);

            var session = JsonSerializer.Deserialize<SessionData>(Encoding.UTF8.GetString(decrypted));

            // Vérifier l'expiration
            if (session is null || session.ExpiresUtc < DateTime.UtcNow)
            {
                Delete();
                return null;
            }

            return session;
        }
        catch
        {
            // Any failure, such as a file encrypted by another Windows user or corrupt JSON,
            // deletes the file so later loads do not fail again.
            Delete();
            return null;
        }
    }

    public void Delete()
    {
        if (File.Exists(SessionPath))
            File.Delete(SessionPath);
    }
}

public class SessionData
{
    public string UserId { get; set; } = "";
    public string UserName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Role { get; set; } = "";
    public DateTime ExpiresUtc { get; set; }
}
