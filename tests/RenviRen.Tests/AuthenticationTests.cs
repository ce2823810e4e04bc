using System.Net;
using System.Net.Sockets;
using System.Text;
using Common.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using TortaRia.Authentication;
using Xunit;

namespace RenviRen.Tests;

/// <summary>
/// The rules of the sign-in calls that the sign-in jobs rest on: the presession cookie, the
/// two-factor answer, the Apple handshake and redirect, the sign-up message.
/// </summary>
public class AuthenticationTests
{
    private const string UrlBase = "http://127.0.0.1:9/api/";

    private sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler, IHttpClientFactory
    {
        public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();

        /// <summary>
        /// Passing false for disposeHandler keeps this handler, and its Requests list, usable after
        /// the client disposes an HttpClient.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, false);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read while the request is in flight and kept as a string, "" when there
            // is no content; the entry is added before answer runs, so a request whose answer
            // throws is still recorded.
            Requests.Add((request, request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
            return answer(request);
        }
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    private static AuthenticationClient Client(IHttpClientFactory factory, string urlBase = UrlBase) =>
        new(factory, new ApiConfigurationModel { UrlBase = urlBase }, NullLogger<AuthenticationClient>.Instance);

    [Fact]
    public async Task SignInCarriesOnlyItsOwnPresessionCookieAndReadsTheTokenInAnyCase()
    {
        // Counts GET requests: each GET hands out the next numbered presession cookie, and a
        // sign-in POST fails with 401 after the first presession and succeeds after the second.
        var presessions = 0;
        var server = new Server(r =>
        {
            if (r.Method == HttpMethod.Get)
            {
                var reply = new HttpResponseMessage(HttpStatusCode.OK);
                reply.Headers.Add("Set-Cookie", $"presession={++presessions}; Path=/; HttpOnly");
                return reply;
            }
            return presessions == 1
                ? Json(HttpStatusCode.Unauthorized, """{"message":"wrong user name or password"}""")
                : Json(HttpStatusCode.OK, """{"token":{"TOKEN":"api-token","user":{"id":101,"email":"ada@example.test","username":"ada"}},"needsOtpToken":false,"message":null}""");
        });
        var client = Client(server);

        var first = await client.AuthenticatePresession();
        // Set-Cookie also carries Path and HttpOnly, so the client is expected to return only the
        // name=value pair.
        Assert.Equal("presession=1", first);
        Assert.Null(await client.AuthenticateGarrinexAccountAsync("ada@example.test", "wrong", first!));

        var signedIn = await client.AuthenticateGarrinexAccountAsync("ada@example.test", "ada-password", (await client.AuthenticatePresession())!);

        // GetValues returns every Cookie value on the last request, the successful sign-in;
        // exactly presession=2 means the presession=1 cookie from the earlier GET was not carried
        // along.
        Assert.Equal(new[] { "presession=2" }, server.Requests[^1].Request.Headers.GetValues("Cookie"));
        // The reply spells the key TOKEN in upper case, so the response must be read with
        // case-insensitive property matching.
        Assert.Equal("api-token", signedIn!.Token!.Token);
        Assert.Equal(101, signedIn.Token.User!.Id);
        Assert.False(signedIn.NeedsOtpToken);
    }

    [Fact]
    public async Task TwoFactorAccountIsAskedForACodeThatTheNextSignInSends()
    {
        // Any call to request-2fa-token throws as a refused connection would; every other call
        // answers that a one-time code is needed.
        var server = new Server(r => r.RequestUri!.AbsolutePath.EndsWith("/request-2fa-token")
            ? throw new HttpRequestException("connection refused")
            : Json(HttpStatusCode.OK, """{"token":null,"needsOtpToken":true,"message":null}"""));
        var client = Client(server);

        var answer = await client.AuthenticateGarrinexAccountAsync("ben@example.test", "ben-password", "presession=1");
        await client.Authenticate2FAGarrinexAccountAsync("ben@example.test", "ben-password", "123456", "presession=2");
        // A code request that cannot reach the server fails to the caller that awaits it.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.RequestTwoFactorTokenAsync("ben@example.test"));

        Assert.True(answer!.NeedsOtpToken);
        Assert.Null(answer.Token);
        // Requests[0] and [1] are the two sign-ins: without a code the body still holds otpToken
        // as an explicit null, and with one it holds the code.
        Assert.Contains("\"otpToken\":null", server.Requests[0].Body);
        Assert.Contains("\"otpToken\":\"123456\"", server.Requests[1].Body);
    }

    [Fact]
    public async Task AppleHandshakeIsPendingOnNotFoundAndCompleteWithTheResultOtherwise()
    {
        var posted = false;
        var server = new Server(r => posted
            ? Json(HttpStatusCode.OK, """{"idToken":"id-token","user":{"email":"ada@example.test","name":{"firstName":"Ada","lastName":"Tester"}}}""")
            : Json(HttpStatusCode.NotFound, """{"message":"handshake pending"}"""));
        var client = Client(server);

        var pending = await client.CheckAppleSigninHandshakeComplete("state-1");
        posted = true;
        var complete = await client.CheckAppleSigninHandshakeComplete("state-1");

        Assert.False(pending.IsComplete);
        Assert.StartsWith(UrlBase + "auth/signin-handshake-apple/state-1?cachebust=$", server.Requests[0].Request.RequestUri!.ToString());
        Assert.True(complete.IsComplete);
        Assert.Equal("id-token", complete.Result!.IdToken);
        Assert.Equal("Ada", complete.Result.User!.Name.FirstName);
    }

    [Fact]
    public async Task AppleSignInReadsTheTokenFromTheRedirectAndRefusesAnyOtherStatus()
    {
        // The Apple call builds its own HttpClient, so it is answered by a listener on this machine.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var cookies = new List<string?>();
        // Serves exactly two requests in order: the first gets a 302 whose Location carries the
        // token JSON escaped into the code parameter, the second a plain 200.
        var serving = Task.Run(async () =>
        {
            foreach (var redirect in new[] { true, false })
            {
                var context = await listener.GetContextAsync();
                cookies.Add(context.Request.Headers["Cookie"]);
                context.Response.StatusCode = redirect ? 302 : 200;
                context.Response.Headers["x-cloud-trace-context"] = "trace/1";
                if (redirect)
                {
                    var code = Uri.EscapeDataString("""{"TOKEN":"api-token","user":{"id":101,"email":"ada@example.test","username":"ada"}}""");
                    // Had the client followed this redirect, the follow-up would take the second
                    // turn of the loop and the cookies would not read presession=1 then
                    // presession=2.
                    context.Response.RedirectLocation = $"http://127.0.0.1:{port}/site/apple-done?code={code}";
                }
                context.Response.Close();
            }
        });
        // Any request through the factory throws, so both Apple calls must reach the listener
        // through the port in urlBase.
        var client = Client(new Server(_ => throw new InvalidOperationException()), $"http://127.0.0.1:{port}/api/");

        var signedIn = await client.AuthenticateAppleSSOAsync("id-token", null, "state-1", "presession=1");
        var refused = await client.AuthenticateAppleSSOAsync("id-token", null, "state-1", "presession=2");
        await serving;

        Assert.Equal("api-token", signedIn!.Token!.Token);
        Assert.Equal("ada", signedIn.Token.User!.Username);
        Assert.Null(refused);
        Assert.Equal(new[] { "presession=1", "presession=2" }, cookies);
    }

    [Fact]
    public async Task SignUpPassesOnTheServerMessageAndSucceedsWithoutOne()
    {
        var taken = true;
        var invalid = false;
        // The flags select three answers in turn: a 200 that still carries a message, then a 200
        // with the new user and no message, then a 400 whose body has no message field.
        var server = new Server(r => taken
            ? Json(HttpStatusCode.OK, """{"message":"That e-mail or username is already taken."}""")
            : invalid
                ? Json(HttpStatusCode.BadRequest, """{"title":"One or more validation errors occurred.","status":400}""")
                : Json(HttpStatusCode.OK, """{"id":103,"email":"cy@example.test","username":"cy"}"""));
        var client = Client(server);

        var refused = await client.CreateNewUserAsync("cy@example.test", "cy-password", "ada", false, true);
        taken = false;
        var created = await client.CreateNewUserAsync("cy@example.test", "cy-password", "cy", false, true);
        invalid = true;

        // A 200 status is not enough: the server's message is passed back to the caller.
        Assert.Equal("That e-mail or username is already taken.", refused!.Message);
        Assert.Null(created!.Message);
        // A failed status with no message is no success.
        Assert.Null(await client.CreateNewUserAsync("not-an-email", "cy-password", "cy", false, true));
        Assert.Equal(UrlBase + "users", server.Requests[1].Request.RequestUri!.ToString());
        Assert.Contains("\"username\":\"cy\"", server.Requests[1].Body);
    }
}
