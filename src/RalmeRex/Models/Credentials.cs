/*
 * Holds one account's server, user name, tenant, client ID and secret, copied from the constructor
 * parameters into settable properties.
 */
namespace RalmeRex.Models
{
    public class Credentials(int id, string server, string username, string tenantId, string clientId, string clientSecret)
    {
        public int Id { get; set; } = id;
        public string Server { get; set; } = server;
        public string Username { get; set; } = username;
        public string TenantId { get; set; } = tenantId;
        public string ClientId { get; set; } = clientId;
        public string ClientSecret { get; set; } = clientSecret;
    }
}
