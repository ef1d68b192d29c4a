using System.Security.Cryptography;

namespace ExplorerNative;

/// <summary>
/// Files only this Windows account can read: the bytes go through DPAPI, and a write lands whole
/// or not at all.
/// </summary>
internal static class ProtectedFile
{
    public static byte[] ReadAllBytes(string path) =>
        ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);

    public static void WriteAllBytes(string path, byte[] bytes)
    {
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
        File.Move(temp, path, overwrite: true);
    }
}
