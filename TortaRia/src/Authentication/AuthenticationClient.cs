/*
 * Wraps an authentication API for password login, two-factor login, Google, Facebook and Apple
 * sign-in, account creation and a pre-session step. Every endpoint URL is the configured UrlBase
 * with a relative path appended. AuthenticatePresession returns the name=value part of a cookie,
 * and the login methods take that as presessionCode and send it as a Cookie header. The password,
 * two-factor, Google and Facebook calls put that header on the shared client's default headers and
 * remove it afterwards, while the Apple call builds a client of its own. Apple sign-in is finished
 * through a redirect, plus a handshake check that is polled by state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using Common.Configuration;
using Microsoft.Extensions.Logging;
using TortaRia.Constants;
using TortaRia.Authentication.RequestModels;
using TortaRia.Authentication.ResponseModels;

namespace TortaRia.Authentication;

/// <summary>
/// Each async method logs and rethrows any exception it catches. Most of them turn a failed HTTP
/// status into a null result, so a caller must tell null, meaning the server refused, apart from a
/// thrown exception, meaning the call itself failed.
/// </summary>
public class AuthenticationClient : IAuthenticationClient
{

    /// <summary>
    /// One client per instance, taken from the factory. Its DefaultRequestHeaders persist between
    /// calls on this instance, which is why every method that adds Cookie removes it in finally.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ApiConfigurationModel _apiConfiguration;
    private readonly ILogger<AuthenticationClient> _logger;

    public AuthenticationClient(IHttpClientFactory httpClientFactory,
        ApiConfigurationModel apiConfiguration, ILogger<AuthenticationClient> logger)
    {
        _apiConfiguration = apiConfiguration;
        _logger = logger;
        // The named client from the factory carries whatever defaults the factory registered under
        // that name. Only the Cookie header is changed here.
        _httpClient = httpClientFactory.CreateClient(HttpClientNames.DefaultClientName);
    }

    /// <summary>
    /// Paths are appended with no separator, so UrlBase must end with "/".
    /// CheckAppleSigninHandshakeComplete polls this same path with the state appended.
    /// </summary>
    public string AppleSsoRedirectUrl { get => _apiConfiguration.UrlBase + "auth/signin-handshake-apple";}

    /// <summary>
    /// Returns the deserialized response body when the status is a success and null when it is not.
    /// If the password needs a second factor, the caller uses Authenticate2FAGarrinexAccountAsync
    /// instead.
    /// </summary>
    public async Task<GarrinexAuthenticationResponse?> AuthenticateGarrinexAccountAsync(string username,
        string password,
        string presessionCode
    )
    {
        try
        {
            _logger.LogTrace("Beginning AuthenticateGarrinexAccountAsync");

            // The pre-session cookie goes on the shared client's default headers for this call
            // only; the finally block removes it whatever the outcome.
            _httpClient.DefaultRequestHeaders.Add("Cookie", presessionCode);

            // Only username and password are sent. The two-factor login posts to the same "auth"
            // path and adds OtpToken.
            HttpResponseMessage response =
                await _httpClient.PostAsJsonAsync(_apiConfiguration.UrlBase + "auth",
                    new GarrinexAuthenticationRequest
                    {
                        Username = username,
                        Password = password
                    });
         
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Doing Garrinex Authentication for user {username} failed with error code {errorCode} ", username, response.StatusCode);

                return null;
            }

            // ReadFromJsonAsync can itself yield null for a JSON "null" body, so a null result
            // does not always mean a failed status.
            return await response.Content.ReadFromJsonAsync<GarrinexAuthenticationResponse>().ConfigureAwait(false);
        }
        catch (Exception e )
        {
            _logger.LogError(e, "Error logging in user with Garrinex Authentication");

            throw;
        }
        finally
        {
            _httpClient.DefaultRequestHeaders.Remove("Cookie");
            _logger.LogTrace("Ending AuthenticateGarrinexAccountAsync");
        }
    }

    /// <summary>
    /// An exception is logged and rethrown to the caller that awaits this; a failed status is only
    /// logged.
    /// </summary>
    public async Task RequestTwoFactorTokenAsync(string username)
    {
        try
        {
            _logger.LogTrace("Beginning requestTwoFactorToken");

            // Only the name or email is sent. On success the response body is never read, and the
            // method completes without returning any value.
            var response =
                await _httpClient.PostAsJsonAsync(_apiConfiguration.UrlBase + "auth/request-2fa-token",
                    new Garrinex2FARequest
                    {
                        UserNameOrEmail = username,
                    });

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Sending 2FA token for user {username} failed with error code {errorCode} ", username, response.StatusCode);

                return ;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error logging sending 2FA token");

            throw;
        }
        finally
        {
            _logger.LogTrace("Ending RequestTwoFactorTokenAsync");
        }
    }

    /// <summary>
    /// The same endpoint and request type as the password login, with OtpToken added. The caller
    /// takes the token from the message triggered by RequestTwoFactorTokenAsync.
    /// </summary>
    public async Task<GarrinexAuthenticationResponse?> Authenticate2FAGarrinexAccountAsync(string username,
        string password,
        string otpToken,
        string presessionCode
        )
    {
        try
        {
            _logger.LogTrace("Beginning Authenticate2FAGarrinexAccountAsync");

            // Same rule as the password login: the cookie is removed again in finally.
            _httpClient.DefaultRequestHeaders.Add("Cookie", presessionCode);

            var response =
                await _httpClient.PostAsJsonAsync(_apiConfiguration.UrlBase + "auth",
                    new GarrinexAuthenticationRequest
                    {
                        Username = username,
                        Password = password,
                        OtpToken = otpToken,
                    });

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Doing Garrinex Authentication 2FA for user {username} failed with error code {errorCode} ", username, response.StatusCode);

                return null;
            }

            return await response.Content.ReadFromJsonAsync<GarrinexAuthenticationResponse>().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error logging in user with Garrinex Authentication 2FA");

            throw;
        }
        finally
        {
            _httpClient.DefaultRequestHeaders.Remove("Cookie");
            _logger.LogTrace("Ending Authenticate2FAGarrinexAccountAsync");
        }
    }

    /// <summary>
    /// Sends an authorization code together with the redirect URI it was obtained with, and gets
    /// back the same response type as the password login.
    /// </summary>
    public async Task<GarrinexAuthenticationResponse?> AuthenticateGoogleSSOAsync(
        string code,
        string redirectUri,
        string presessionCode)
    {
        try
        {
            _logger.LogTrace("Beginning AuthenticateGoogleSSOAsync");
            // The cookie is added to the shared client before the call and removed in finally.
            _httpClient.DefaultRequestHeaders.Add("Cookie", presessionCode);

            HttpResponseMessage responseMessage =
                await _httpClient.PostAsJsonAsync(_apiConfiguration.UrlBase + "auth/google",
                    new GarrinexGoogleSSOAuthenticationRequest
                    {
                        Code = code,
                        RedirectUri = redirectUri
                    });

            if (!responseMessage.IsSuccessStatusCode)
            {
                _logger.LogInformation("Logging in user with Google SSO code returned {badStatusCode}", responseMessage.StatusCode);
                
                return null;
            }

            return await responseMessage.Content.ReadFromJsonAsync<GarrinexAuthenticationResponse>().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error logging in user with Google SSO");

            throw;
        }
        finally
        {
            _httpClient.DefaultRequestHeaders.Remove("Cookie");
            _logger.LogTrace("Ending AuthenticateGoogleSSOAsync");
        }
    }

    /// <summary>
    /// Differs from the Google flow only in path, request type and logging. Here the redirect URI
    /// is logged at trace level, and the trace header is logged on failure.
    /// </summary>
    public async Task<GarrinexAuthenticationResponse?> AuthenticateFacebookSSOAsync(string code, string redirectUri, string presessionCode)
    {
        try
        {
            _logger.LogTrace("Beginning AuthenticateFacebookSSOAsync {redirectUri}", redirectUri);

            _httpClient.DefaultRequestHeaders.Add("Cookie", presessionCode);

            HttpResponseMessage responseMessage =
                await _httpClient.PostAsJsonAsync(_apiConfiguration.UrlBase + "auth/facebook",
                    new GarrinexFacebookSSOAuthenticationRequest
                    {
                        Code = code,
                        RedirectUri = redirectUri
                    });

            if (!responseMessage.IsSuccessStatusCode)
            {
                // A response without this header logs no trace and still returns null.
                var trace = responseMessage.Headers.TryGetValues("x-cloud-trace-context", out var traces) ? traces.FirstOrDefault() : null;
                _logger.LogInformation("Logging in user with Facebook SSO code returned {badStatusCode}, trace {trace}", responseMessage.StatusCode, trace);
                
                return null;
            }

            return await responseMessage.Content.ReadFromJsonAsync<GarrinexAuthenticationResponse>().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error logging in user with Facebook SSO");

            throw;
        }
        finally
        {
            _httpClient.DefaultRequestHeaders.Remove("Cookie");
            _logger.LogTrace("Ending AuthenticateFacebookSSOAsync");
        }
    }

    /// <summary>
    /// Unlike the other logins, this method gets its token from a 302 redirect rather than from a
    /// JSON body. State ties this call to the handshake polled by
    /// CheckAppleSigninHandshakeComplete. This method adds no Beginning trace log, only the Ending
    /// one.
    /// </summary>
    public async Task<GarrinexAuthenticationResponse?> AuthenticateAppleSSOAsync(string idToken, AppleUser? user, string state, string presessionCode)
    {
        try
        {
            // A new handler is needed because auto-redirect is a handler setting. Changing it on
            // the factory's shared client is not possible from here.
            var handler = new HttpClientHandler();
            handler.AllowAutoRedirect = false;
            // The cookie is set through a collection initializer on this private client, which the
            // using statement disposes. So there is no header to remove in finally.
            using var httpClient = new HttpClient(handler){DefaultRequestHeaders = { {"Cookie", presessionCode}}};
            
            HttpResponseMessage responseMessage =
                await httpClient.PostAsJsonAsync(_apiConfiguration.UrlBase + "auth/apple",
                    new GarrinexAppleSSOAuthenticationRequest
                    {
                        IdToken = idToken,
                        User = user,
                        State = state
                    });

            // The handler turns off auto-redirect so the 302 itself reaches this check; any other
            // status, including 200, counts as failure, with or without a trace header.
            if (responseMessage.StatusCode != HttpStatusCode.Found)
            {
                var trace = responseMessage.Headers.TryGetValues("x-cloud-trace-context", out var traces) ? traces.FirstOrDefault() : null;
                _logger.LogInformation("Logging in user with Apple SSO code returned {badStatusCode}, trace {trace}", responseMessage.StatusCode, trace);
                return null;
            }

            // The token comes back in the redirect's Location query, not the body. The "code"
            // value is read as JSON for GarrinexAuthenticationToken, so a missing Location or code
            // fails here and is rethrown.
            var redirectQueryParams = HttpUtility.ParseQueryString(responseMessage.Headers.Location!.Query);
            // ParseQueryString URL-decodes values. A Location query such as
            // "?code=%7B%22a%22%3A1%7D" gives code as {"a":1}, ready for the JSON parse below.
            var code = redirectQueryParams["code"];
            _logger.LogInformation("Received Apple SSO code");
                
            // With case-insensitive matching, JSON keys whose casing differs from the token's
            // property names still bind.
            JsonSerializerOptions options = new JsonSerializerOptions {PropertyNameCaseInsensitive = true};
            // Only Token is filled in. Every other property of the response keeps its default
            // value.
            return new GarrinexAuthenticationResponse
                {Token = JsonSerializer.Deserialize<GarrinexAuthenticationToken>(code!, options)};

        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error logging in user with Apple SSO");

            throw;
        }
        finally
        {
            _logger.LogTrace("Ending AuthenticateAppleSSOAsync");
        }
    }
    
    /// <summary>
    /// Asks whether the Apple handshake for this state has finished. The caller repeats this call
    /// until IsComplete is true, then reads Result.
    /// </summary>
    public async Task<AppleSigninHandshakeResponse> CheckAppleSigninHandshakeComplete(string state)
    {
        try
        {
            // Ten random bytes give 16 Base64 characters, two of them padding, so the stripped
            // value is 14 characters long. A fresh value on each poll makes every request URL
            // distinct, so a cached earlier answer is not reused.
            var codeCacheBust = GenerateRandomDataInBase64UrlFormat(10);
            var response = await _httpClient.GetAsync($"{_apiConfiguration.UrlBase}auth/signin-handshake-apple/{state}?cachebust=${codeCacheBust}");
            
            // 404 means the handshake isn't finished, and the caller keeps polling with the same
            // state. Any other success is read as complete and its body parsed as the result; a
            // failed status throws.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return new AppleSigninHandshakeResponse()
                {
                    IsComplete = false,
                    State = state
                };
            }
            else
            {
                // EnsureSuccessStatusCode throws HttpRequestException for a failed status. The
                // catch below logs it and rethrows it to the poller.
                response.EnsureSuccessStatusCode();
                // Result holds whatever the body deserializes to, and may be null even when
                // IsComplete is true.
                var result = await response.Content.ReadFromJsonAsync<AppleSigninHandshakeResult>().ConfigureAwait(false);
                return new AppleSigninHandshakeResponse()
                {
                    IsComplete = true,
                    State = state,
                    Result = result
                };
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking Apple SSO Signin handshake");
            throw;
        }
    }

    /// <summary>
    /// A refusal the server answers with a success status carries its reason in Message; a failed
    /// status returns null.
    /// </summary>
    public async Task<GarrinexAuthenticationResponse?> CreateNewUserAsync(
        string email,
        string password,
        string username,
        bool twoFactorEnabled,
        bool emailOptIn)
    {
        try
        {
            _logger.LogTrace("Beginning CreateNewUserAsyncAsync");

            // The registration code is the fixed string "alpha", and the first and last names are
            // empty. The single emailOptIn flag sets all three notification groups to the same
            // value.
            var response =
                await _httpClient.PostAsJsonAsync(_apiConfiguration.UrlBase + "users",
                    new GarrinexCreateUserRequest
                    {
                        Email = email,
                        Username = username,
                        Password = password,
                        TwoFactorEnabled = twoFactorEnabled,
                        RegistrationCode = "alpha",
                        FirstName = string.Empty,
                        LastName = string.Empty,
                        Profile = new GarrinexProfile
                        {
                            NotificationSettings = new List<GarrinexNotificationSettings>
                            {
                                new GarrinexNotificationSettings
                                {
                                    // The group names are sent as literal strings. The server
                                    // matches them by text, so any change here must match the
                                    // server's names exactly.
                                    GroupName = "Garrinex Model Digest",
                                    Enabled = emailOptIn,
                                },
                                new GarrinexNotificationSettings
                                {
                                    GroupName = "Social Digest Emails",
                                    Enabled = emailOptIn,
                                },
                                new GarrinexNotificationSettings
                                {
                                    GroupName = "Updates and Product News",
                                    Enabled = emailOptIn,
                                },
                            },
                        },
                    }).ConfigureAwait(false);
            
            // A failed status is logged with the username and returns null. A success body is
            // parsed as the same response type the logins use.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Creating user {username} failed with error code {errorCode} ", username, response.StatusCode);

                return null;
            }

            return await response.Content.ReadFromJsonAsync<GarrinexAuthenticationResponse>().ConfigureAwait(false);

        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error creating new user with Garrinex CreateNewUserAsync");

            throw;
        }
        finally
        {
            _logger.LogTrace("Ending CreateNewUserAsync");
        }
    }
    
    /// <summary>
    /// Length counts bytes, not characters. The result is about four thirds of that length once
    /// padding is removed, for example 3 bytes give 4 characters.
    /// </summary>
    private static string GenerateRandomDataInBase64UrlFormat(int length)
    {
        using var generator = new RNGCryptoServiceProvider();
        byte[] randomBytes = new byte[length];
        generator.GetBytes(randomBytes);

        return ConvertToBase64UrlWithoutPadding(randomBytes);
    }

    private static string ConvertToBase64UrlWithoutPadding(byte[] buffer)
    {
        string converted = Convert.ToBase64String(buffer);
        // Turns standard Base64 into its URL-safe form: "+" becomes "-", "/" becomes "_", and "="
        // padding is dropped. For example, "ab+/cw==" becomes "ab-_cw".
        converted = converted.Replace("+", "-").Replace("/", "_").Replace("=", string.Empty);

        return converted;
    }
    
    /// <summary>
    /// Fetches the pre-session cookie the login methods need. The returned string is passed back
    /// unchanged as their presessionCode.
    /// </summary>
    public async Task<string?> AuthenticatePresession()
    {
        try
        {
            _logger.LogTrace("Beginning AuthenticatePresession");


            HttpResponseMessage responseMessage = await _httpClient.GetAsync(_apiConfiguration.UrlBase + "auth/presession");

            if (!responseMessage.IsSuccessStatusCode)
            {
                _logger.LogInformation("Retrieving presession code returned {badStatusCode}", responseMessage.StatusCode);
                
                return null;
            }
            // HttpResponseHeaders.GetValues throws when the response has no Set-Cookie header.
            // That exception reaches the catch below and is rethrown.
            string cookie = responseMessage.Headers.GetValues("Set-Cookie").FirstOrDefault();
            // Keeps only the text before the first ";", dropping the cookie attributes. For
            // example, "sid=abc; Path=/; HttpOnly" becomes "sid=abc", which is the form a Cookie
            // request header expects.
            return cookie.Split(';')[0];
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error retrieving presession code");

            throw;
        }
        finally
        {
            _logger.LogTrace("Ending AuthenticatePresession");
        }
    }
}
