/*
 * Supplies the Windows side of session recovery: a fixed snapshot path under local application
 * data, file operations passed straight to System.IO, and DPAPI encryption tied to the current
 * Windows user. The file-system and protector types hold no state, so each call stands alone.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using SytaFen.Core.SessionRecovery;

namespace SytaFen.SsmsExtension.SessionRecovery
{
    /// <summary>The encrypted snapshot lives under the user's local application data.</summary>
    internal static class SessionRecoveryStoragePath
    {
        /// <summary>
        /// Only builds the path; nothing here creates the SytaFen\SessionRecovery folder, so that
        /// folder must exist before session.dat can be written.
        /// </summary>
        internal static string GetPrimaryPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SytaFen",
                "SessionRecovery",
                "session.dat");
        }
    }

    internal sealed class WindowsSessionRecoveryFileSystem : ISessionRecoveryFileSystem
    {
        public bool FileExists(string path) => File.Exists(path);

        public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public void DeleteFile(string path) => File.Delete(path);

        public void WriteAllBytesAndFlush(string path, byte[] bytes)
        {
            // FileMode.Create truncates any existing file, and FileShare.None blocks other opens
            // until the stream is disposed.
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) forces the bytes through the operating-system cache to disk before
                // the stream closes.
                stream.Flush(true);
            }
        }

        /// <summary>
        /// File.Replace keeps the previous destination under backupPath and throws if the
        /// destination file does not exist yet.
        /// </summary>
        public void ReplaceFile(string sourcePath, string destinationPath, string backupPath)
            => File.Replace(sourcePath, destinationPath, backupPath);

        public void MoveFile(string sourcePath, string destinationPath) => File.Move(sourcePath, destinationPath);
    }

    /// <summary>DPAPI protection bound to the current Windows user.</summary>
    internal sealed class WindowsDpapiSessionRecoveryProtector : ISessionRecoveryDataProtector
    {
        /// <summary>
        /// No entropy is passed, so only the same Windows user can Unprotect the bytes.
        /// </summary>
        public byte[] Protect(byte[] plaintext)
            => ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);

        public byte[] Unprotect(byte[] protectedData)
            => ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
    }
}
