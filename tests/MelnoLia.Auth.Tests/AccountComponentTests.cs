/*
 * Renders account components with bUnit inside a TestHost signed in as a named user, with a
 * FakeServer lambda answering each HTTP request. Each test drives a component through its buttons,
 * inputs and forms, then checks the rendered markup, the requests and bodies the server recorded,
 * or the credentials stored by the WebAuthn service that the host provides. The security-key test
 * also answers the component's JavaScript interop calls with results from TestAuthenticator, a
 * software key.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Bunit;
using MelnoLia.Auth.Components;
using MelnoLia.Auth.Models;
using MelnoLia.Auth.Services;
using Microsoft.Extensions.DependencyInjection;

namespace MelnoLia.Auth.Tests;

public class AccountComponentTests
{
    [Fact]
    public void EditProfile_SavesWithTheOptionalFieldsLeftEmpty_AndChecksThemWhenGiven()
    {
        // Every request gets a 404 here, yet the test expects the save to succeed, so nothing in
        // this test depends on a server answer.
        using var host = new TestHost(new FakeServer((_, _) => new HttpResponseMessage(HttpStatusCode.NotFound))).SignedInAs("alice");
        var cut = host.Render<UserProfileComponent>();

        // Only the display name is filled and the phone stays empty, so the first submit shows
        // that empty optional fields pass validation.
        cut.WaitForElement("input[placeholder^='Enter display name']").Change("Alice A.");
        cut.Find("form").Submit();
        cut.WaitForAssertion(() => Assert.Contains("Profile updated successfully!", cut.Markup));
        // The input still holds the saved value after the submit.
        Assert.Equal("Alice A.", cut.Find("input[placeholder^='Enter display name']").GetAttribute("value"));

        cut.Type("input[placeholder^='Enter phone']", "not a phone");
        cut.Find("form").Submit();
        // This is the default DataAnnotations phone message for a member named PhoneNumber, so the
        // test expects attribute-driven validation on that field.
        cut.WaitForAssertion(() => Assert.Contains("The PhoneNumber field is not a valid phone number.", cut.Markup));
    }

    [Fact]
    public void ChangePassword_FromTheProfileDialog_IsSentToTheServer()
    {
        // The server returns 200 only for change-password requests whose body carries the right
        // current password; every other request gets 400 with an error key.
        var server = new FakeServer((request, body) =>
            request.RequestUri!.AbsolutePath == "/api/auth/change-password" && body.Contains("\"currentPassword\":\"Old!Passw0rd\"")
                ? FakeServer.Json(HttpStatusCode.OK, "{}")
                : FakeServer.Json(HttpStatusCode.BadRequest, "{\"error\":\"Current password is incorrect\"}"));
        using var host = new TestHost(server).SignedInAs("alice");
        var cut = host.Render<UserProfileComponent>();

        // The three dialog inputs are found by the position of their div rows (current, new,
        // confirm), so reordering the dialog's fields breaks these selectors.
        void Submit(string current)
        {
            cut.WaitForElement("button.btn-warning").Click();
            cut.Type(".modal form > div:nth-of-type(1) input", current);
            cut.Type(".modal form > div:nth-of-type(2) input", "N3w!Passw0rd");
            cut.Type(".modal form > div:nth-of-type(3) input", "N3w!Passw0rd");
            cut.Find(".modal form").Submit();
        }

        Submit("wrong");
        // Only the component's own "Failed to change password" text is checked, not the server's
        // error string.
        cut.WaitForAssertion(() => Assert.Contains("Failed to change password", cut.Find(".modal .alert").TextContent));
        // The dialog is dismissed before the retry, and Submit opens it again through the warning
        // button.
        cut.Find(".modal .btn-secondary").Click();
        Submit("Old!Passw0rd");
        cut.WaitForAssertion(() => Assert.Contains("Password changed successfully!", cut.Find(".modal .alert").TextContent));

        var sent = server.Requests.Last();
        Assert.Equal("/api/auth/change-password", sent.Request.RequestUri!.AbsolutePath);
        // An exact match: camelCase names, current password first, and the confirmation field is
        // not sent.
        Assert.Equal("{\"currentPassword\":\"Old!Passw0rd\",\"newPassword\":\"N3w!Passw0rd\"}", sent.Body);
    }

    [Fact]
    public void ExportMyData_OffersTheSignedInUsersJsonForDownload()
    {
        using var host = new TestHost(new FakeServer((_, _) => new HttpResponseMessage(HttpStatusCode.NotFound))).SignedInAs("alice");
        var cut = host.Render<PrivacyControlsComponent>();

        cut.WaitForElement("button.btn-primary").Click();

        var link = cut.WaitForElement("a[download]");
        Assert.Equal("my-data.json", link.GetAttribute("download"));
        var href = link.GetAttribute("href")!;
        Assert.StartsWith("data:application/json;base64,", href);
        // Base64 has no commas, so the part after the single comma in the data URL is the whole
        // JSON payload. The export uses PascalCase names.
        using var export = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(href.Split(',')[1])));
        Assert.Equal("alice", export.RootElement.GetProperty("User").GetProperty("Username").GetString());
        Assert.Equal("Data Export Requested", export.RootElement.GetProperty("AuditLog")[0].GetProperty("Action").GetString());

        cut.Type("#analytics", true);
        cut.WaitForAssertion(() => Assert.Contains("Privacy settings updated successfully", cut.Markup));
        // Once a privacy setting changes, the earlier download link is expected to disappear.
        Assert.Empty(cut.FindAll("a[download]"));
    }

    [Fact]
    public void SecurityKeys_RegisterTestRenameAndRemove()
    {
        // A fresh name per run keeps credentials stored under other names out of the Assert.Single
        // below.
        var username = "keys-" + Guid.NewGuid().ToString("N")[..8];
        using var host = new TestHost(new FakeServer((_, _) => new HttpResponseMessage(HttpStatusCode.NotFound))).SignedInAs(username);
        // The handler matches any invocation, and the call stays pending until SetResult supplies
        // the browser's answer.
        var register = host.JSInterop.Setup<string>("webAuthnRegister", _ => true);
        var cut = host.Render<WebAuthnComponent>();
        var key = new TestAuthenticator();

        cut.WaitForElement("button.btn-success").Click();
        // The options the component passed to JavaScript are handed to the software key, which
        // builds the registration answer from them.
        register.SetResult(key.Register((WebAuthnCredentialCreateOptions)register.Invocations.Single().Arguments[0]!));
        cut.WaitForAssertion(() => Assert.Contains("Security key registered successfully!", cut.Markup));
        Assert.Contains("internal", cut.Find("tbody").TextContent);
        // The task is awaited synchronously with .Result. The stored public key must equal the
        // authenticator's COSE key byte for byte.
        var stored = Assert.Single(host.Services.GetRequiredService<IWebAuthnService>().GetUserCredentialsAsync(username).Result);
        Assert.Equal(key.CoseKey, stored.PublicKey);
        Assert.Equal("packed", stored.AttestationFormat);

        // A test sign-in passes with the registered key's signature only
        foreach (var (signer, message) in new[] { (new TestAuthenticator(), "Invalid signature"), (key, "Authentication successful!") })
        {
            // Each round registers its own handler, so Invocations.Last() reads the options of
            // this round's click. In the first round a different key signs for the registered
            // credential id, so verification must fail on the signature alone.
            var authenticate = host.JSInterop.Setup<string>("webAuthnAuthenticate", _ => true);
            cut.Find("button.btn-primary").Click();
            var requestOptions = (WebAuthnCredentialRequestOptions)authenticate.Invocations.Last().Arguments[0]!;
            // The allowed credential is the registered id in standard base64, not base64url.
            Assert.Equal(Convert.ToBase64String(key.CredentialId), Assert.Single(requestOptions.AllowCredentials).Id);
            authenticate.SetResult(key.Authenticate(requestOptions, signer));
            cut.WaitForAssertion(() => Assert.Contains(message, cut.Markup));
        }

        // Rename uses the row's outline-primary button, then the dialog's input and its primary
        // button.
        cut.Find("tbody .btn-outline-primary").Click();
        cut.Type(".modal input", "My Key");
        cut.Find(".modal .btn-primary").Click();
        cut.WaitForAssertion(() => Assert.Contains("My Key", cut.Find("tbody").TextContent));

        cut.Find("tbody .btn-outline-danger").Click();
        // Removal needs no confirmation step; the list drops straight to its empty message.
        cut.WaitForAssertion(() => Assert.Contains("No security keys registered.", cut.Markup));
    }
}
