// Stand-in for the CredentialManagement package, which is not served here: it replaces the Windows
// credential store with a file a target under the user's profile, and the credentials dialog with a console prompt.
using System;
using System.IO;
using System.Net;
using System.Security;

namespace CredentialManagement
{
    public enum CredentialType { Generic }

    public enum PersistanceType { LocalComputer }

    public enum DialogResult { OK, Cancel }

    public class Credential
    {
        public string Target { get; set; }
        public CredentialType Type { get; set; }
        public PersistanceType PersistanceType { get; set; }
        public string Username { get; set; }
        public SecureString SecurePassword { get; set; }

        private string FilePath
        {
            get
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CredentialManagement");
                return Path.Combine(folder, Target);
            }
        }

        /// <summary>
        /// Type and PersistanceType are ignored here, while the library passes them to the Windows
        /// credential store; this file holds the user name on its first line and the password as
        /// plain text on its second.
        /// </summary>
        public bool Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, new[] { Username, new NetworkCredential("", SecurePassword).Password });
            return true;
        }

        public bool Load()
        {
            if (!File.Exists(FilePath))
            {
                return false;
            }
            string[] lines = File.ReadAllLines(FilePath);
            Username = lines[0];
            SecurePassword = new NetworkCredential("", lines[1]).SecurePassword;
            return true;
        }
    }

    public class VistaPrompt : IDisposable
    {
        public string Domain { get; set; }
        public bool GenericCredentials { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public bool ShowSaveCheckBox { get; set; }
        public bool SaveChecked { get; set; }
        public string Username { get; set; }
        public SecureString SecurePassword { get; set; }

        public DialogResult ShowDialog()
        {
            Console.WriteLine(Title);
            Console.WriteLine(Message);
            Console.Write("User name: ");
            Username = Console.ReadLine();
            if (string.IsNullOrEmpty(Username))
            {
                return DialogResult.Cancel;
            }
            Console.Write("Password: ");
            SecurePassword = new NetworkCredential("", Console.ReadLine() ?? "").SecurePassword;
            if (ShowSaveCheckBox)
            {
                Console.Write("Save (y/n): ");
                SaveChecked = (Console.ReadLine() ?? "").Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase);
            }
            return DialogResult.OK;
        }

        public void Dispose() { }
    }
}
