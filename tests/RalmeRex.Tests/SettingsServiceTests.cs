using RalmeRex.Models;
using RalmeRex.Services;
using Xunit;

namespace RalmeRex.Tests;

// app.db and settings.json are shared with the tests that open archives and save connections: run alone.
[CollectionDefinition("Settings", DisableParallelization = true)]
public class SettingsCollection;

[Collection("Settings")]
public class SettingsServiceTests
{
    [Fact]
    public async Task A_saved_connection_comes_back_with_its_secret_in_a_new_service_and_deletes()
    {
        var tenant = Guid.NewGuid().ToString();
        var saved = new SettingsService();
        int id = await saved.SaveCredentialsAsync(new Credentials(0, "outlook.office365.com", "admin@contoso.example", tenant, "client-1", "s3cret"));
        Assert.True(id > 0);

        var reopened = new SettingsService();
        var (tenantId, clientId, secret) = await reopened.GetCredentialsByIdAsync(id);
        Assert.Equal((tenant, "client-1", "s3cret"), (tenantId, clientId, secret));
        Assert.Contains(await reopened.GetSavedCredentialsListAsync(), c => c.Id == id && c.ClientSecret == "s3cret");

        await reopened.DeleteCredentialsAsync(id);
        Assert.DoesNotContain(await new SettingsService().GetSavedCredentialsListAsync(), c => c.Id == id);
    }

    [Fact]
    public async Task The_last_opened_archive_is_remembered()
    {
        var path = Path.Combine(Path.GetTempPath(), "archive.olm");
        await new SettingsService().SaveLastOpenedFilePathAsync(path);
        Assert.Equal(path, await new SettingsService().GetLastOpenedFilePathAsync());
    }
}
