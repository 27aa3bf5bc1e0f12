/*
 * Carries the user name, tenant, application id, client secret and scopes; the scopes default to
 * the single Outlook Office 365 default scope.
 */
namespace RalmeRex.Helpers
{
    public class AccessParameters
    {
        public string UserName { get; set; }
        public string TenantId { get; set; }
        public string AppId { get; set; }
        public string ClientSecret { get; set; }
        public string[] Scopes { get; set; } = new[] { "https://outlook.office365.com/.default" };
    }
}
