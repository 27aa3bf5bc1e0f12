/*
 * Carries one migration job's inputs: target server and credentials, mailbox address, prefix,
 * source file path, which item kinds to migrate, and where to log.
 */
namespace RalmeRex.Models
{
    public class MigrationInfo
    {
        public required string Server { get; set; }
        public int CredentialId { get; set; }
        public string? TenantId { get; set; }
        public string? ClientId { get; set; }
        public required string Prefix { get; set; }
        /// <summary>
        /// Alias for PstFilePath. Assigning null stores an empty string.
        /// </summary>
        public string OstFilePath
        {
            get { return PstFilePath; }
            set { PstFilePath = value ?? ""; }
        }
        public string PstFilePath { get; set; } = "";
        public required string UserEmail { get; set; }
        public required bool Mails { get; set; }
        public required bool Contacts { get; set; }
        public required bool Calendar { get; set; }
        public required bool Tasks { get; set; }
        public required bool Notes { get; set; }
        public required string LogFilePath { get; set; }
    }
}
