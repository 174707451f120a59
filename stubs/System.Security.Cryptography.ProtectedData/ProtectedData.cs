// Stand-in de System.Security.Cryptography.ProtectedData (DPAPI de Windows) : AUCUNE protection.
// Protect et Unprotect rendent une copie des octets tels quels ; il ne sert qu'à faire tourner
// LocalSessionStore hors de Windows (sous Windows, le vrai paquet chiffre la session).
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        => (byte[])userData.Clone();

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        => (byte[])encryptedData.Clone();
}
