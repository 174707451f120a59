using System;
using System.Security.Cryptography;
using System.Text;

namespace Zugzwang.Turso;

public static class TursoIdHelper
{
    /// <summary>
    /// Generate a deterministic UUID from a string key using SHA256.
    /// </summary>
    public static Guid GenerateDeterministicGuid(string key)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"zugzwang:{key}"));
        // Keeps the first 16 of 32 hash bytes, so equal keys always yield equal Guids.
        return new Guid(hash.AsSpan(0, 16));
    }

    /// <summary>
    /// Resolve a player ID: FIDE ID first, then FFE ID, then local UUID.
    /// </summary>
    public static string ResolvePlayerId(string? fideId, string? nationalId, Guid localId)
    {
        if (!string.IsNullOrEmpty(fideId))
            return GenerateDeterministicGuid(fideId).ToString();
        if (!string.IsNullOrEmpty(nationalId))
            return GenerateDeterministicGuid("FFE:" + nationalId).ToString();
        return localId.ToString();
    }
}
