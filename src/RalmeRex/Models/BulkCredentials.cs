/*
 * Holds a tenant id, client id and client secret as settable strings, all three set through the
 * single constructor.
 */
namespace RalmeRex.Models;

public class BulkCredentials
{
    public string TenantId { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public BulkCredentials(string tenantId, string clientId, string clientSecret)
    {
        TenantId = tenantId;
        ClientId = clientId;
        ClientSecret = clientSecret;
    }
}
