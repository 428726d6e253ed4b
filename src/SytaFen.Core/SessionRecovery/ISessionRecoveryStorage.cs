namespace SytaFen.Core.SessionRecovery
{
    /// <summary>
    /// Unprotect must accept exactly what Protect returned.
    /// </summary>
    public interface ISessionRecoveryDataProtector
    {
        byte[] Protect(byte[] plaintext);
        byte[] Unprotect(byte[] protectedData);
    }

    /// <summary>
    /// File operations the repository uses, so that tests can stand in for the disk.
    /// </summary>
    public interface ISessionRecoveryFileSystem
    {
        bool FileExists(string path);
        byte[] ReadAllBytes(string path);
        void CreateDirectory(string path);
        void DeleteFile(string path);
        void WriteAllBytesAndFlush(string path, byte[] bytes);
        /// <summary>
        /// Swaps sourcePath into destinationPath and keeps the old destination at backupPath.
        /// </summary>
        void ReplaceFile(string sourcePath, string destinationPath, string backupPath);
        void MoveFile(string sourcePath, string destinationPath);
    }
}
