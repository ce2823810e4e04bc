/*
 * Registers Electron IPC handlers for sign-in by email and password with an optional two-factor
 * code, by a browser access grant, and by Google, Apple or Facebook single sign-on, along with
 * handlers for signup and logoff. Each handler reads the renderer's JSON payload and, for sign-in,
 * gets a pre-session id, exchanges credentials or an OAuth code for an API token, and loads the
 * user's profile. It then sends a success or failure message to the first browser window. Every
 * successful sign-in passes through SetLoggedInUserAndAutoConfigureFoldersIfApplicableAsync, which
 * stores the current user and may set up a private sync folder on a first run. The OAuth helpers
 * share the random-state generator and differ in how the code comes back: a loopback HTTP listener
 * for Google, server polling for Apple, and a watched child window for Facebook.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Common.Configuration;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TortaRia.Authentication;
using TortaRia.Authentication.ResponseModels;
using TortaRia.Constants;
using TortaRia.User;
using RenviRen.Helpers;
using RenviRen.Models;
using RenviRen.Models.Authentication;
using RenviRen.Models.CreateUser;
using RenviRen.Services;
using EvvoVex.Repositories;

namespace RenviRen.ClientEventHandlers;

/// <summary>
/// The class keeps no sign-in state of its own beyond _httpClient. The handlers act through the
/// injected services, and they exist only after CreateHandlers has run.
/// </summary>
public class AuthenticationEventHandlers(
    IHttpClientFactory httpClientFactory,
    IAuthenticationClient authenticationClient,
    IUserRepository userRepository,
    ILogger<AuthenticationEventHandlers> logger,
    IUserClient userClient,
    IWebHostEnvironment webHostEnvironment,
    SSOConfigurationModel ssoConfiguration,
    SiteConfigurationModel siteConfiguration,
    ApiConfigurationModel apiConfiguration,
    FirstRunInformation firstRunInformation,
    IFirstRunTasksRepository firstRunTasksRepository,
    IUserSettingsRepository userSettingsRepository,
    IAutoConfigurationService autoConfigurationService,
    FeatureFlagConfigurationModel featureFlagConfiguration)
{
    /// <summary>
    /// A named client from the factory, used only by CheckGarrinexAccessGrant to poll for the
    /// grant.
    /// </summary>
    private readonly HttpClient _httpClient = httpClientFactory.CreateClient(HttpClientNames.DefaultClientName);
    
    /// <summary>
    /// Does nothing unless the app is running inside Electron, so no channel gets a listener
    /// outside it. Most handlers wrap their failure reply in a second try, so an error while
    /// sending that reply is only logged.
    /// </summary>
    public void CreateHandlers()
    {
        if (HybridSupport.IsElectronActive)
        {
            // Browser grant flow: opens the grant page, polls until the user answers or time runs
            // out, then signs in from the returned token. The app window is brought to the front
            // after polling, whether or not access was granted.
            Electron.IpcMain.On("authentication-from-garrinex-in-browser", async args =>
            {
                try
                {
                    JObject authResponse = await WaitForGarrinexAccessGrant();
                    ElectronUtils.SetFocusToApp();
                    // granted is true only when the last poll returned a 2xx status. A 401 or a
                    // timeout leaves it false, and that case only writes a log line; no message
                    // goes to the renderer.
                    if (authResponse["granted"].ToObject<bool>())
                    {
                        logger.LogInformation($"authentication-from-garrinex-in-browser - user granted access");
                        await LoginFromGarrinexIdentity(authResponse);
                    }
                    else
                    {
                        logger.LogInformation($"authentication-from-garrinex-in-browser - user denied access");
                    }
                }
                catch (Exception e)
                {
                    logger.LogError(e, $"Error handling authentication-from-garrinex-in-browser event");
                    try
                    {
                        var mainWindow = Electron.WindowManager.BrowserWindows.First();
                        Electron.IpcMain.Send(mainWindow, "authentication-from-garrinex-in-browser-failed");
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, $"Error sending authentication-from-garrinex-in-browser-failed event");
                    }
                }
            });
            
            Electron.IpcMain.On("authentication-login-garrinex", async args =>
            {
                try
                {
                    // The payload must be a JObject. For any other type the cast gives null, the
                    // null-forgiving call throws, and the catch sends authentication-login-failed.
                    var jsonArgs = args as JObject;
                    var authenticationRequest = jsonArgs!.ToObject<GarrinexAuthenticationRequest>();
                    // A fresh pre-session id is requested for each attempt and passed along with
                    // the credentials.
                    string sessionId = await authenticationClient.AuthenticatePresession();
                    GarrinexAuthenticationResponse authenticationResponse =
                        await authenticationClient.AuthenticateGarrinexAccountAsync(authenticationRequest.Email,
                            authenticationRequest.Password, sessionId);
                    var mainWindow = Electron.WindowManager.BrowserWindows.First();
                    // When the account needs a one-time code, a code request is sent by email. The
                    // renderer gets the email, password and flag back so it can resubmit them with
                    // the code on authentication-2fa-code-submit.
                    if (authenticationResponse.NeedsOtpToken)
                    {
                        authenticationClient.RequestTwoFactorTokenAsync(authenticationRequest.Email);
                        Electron.IpcMain.Send(mainWindow, "authentication-wait-for-2FA-code",
                            JsonConvert.SerializeObject(new TwoFactorUser
                            {
                                Email = authenticationRequest.Email, Password = authenticationRequest.Password,
                                NeedsOtpToken = authenticationResponse.NeedsOtpToken
                            }));
                    }
                    else
                    {
                        // The new token is used at once to fetch the full profile, which supplies
                        // the avatar, full name and payment-setup flag for the stored user.
                        var user = await userClient.GetCurrentUserAsync(authenticationResponse.Token.Token);
                        // The user is stored before the success message is sent, so the current
                        // user is already set when the renderer reacts.
                        await SetLoggedInUserAndAutoConfigureFoldersIfApplicableAsync(new()
                        {
                            ApiToken = authenticationResponse.Token.Token,
                            Email = authenticationResponse.Token.User.Email,
                            Id = authenticationResponse.Token.User.Id,
                            Username = authenticationResponse.Token.User.Username,
                            AvatarUrl = user.Profile.AvatarUrl,
                            FullName = user.FullName,
                            IsStripeAccountFullySetup = user.IsStripeAccountFullySetup
                        });
                        // This reply takes its email from the fetched profile rather than from the
                        // token's user record, unlike the two-factor reply.
                        Electron.IpcMain.Send(mainWindow, "authentication-login-successful",
                            JsonConvert.SerializeObject(new User
                            {
                                Username = authenticationResponse.Token.User.Username,
                                AvatarUrl = user.Profile.AvatarUrl,
                                FullName = user.FullName,
                                Email = user.Email,
                                ApiToken = authenticationResponse.Token.Token
                            }));
                        return;
                    }
                }
                catch (Exception e)
                {
                    logger.LogError(e, $"Error handling authentication-login-garrinex event");
                    try
                    {
                        var mainWindow = Electron.WindowManager.BrowserWindows.First();
                        Electron.IpcMain.Send(mainWindow, "authentication-login-failed");
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, $"Error sending authentication-login-failed event");
                    }
                }
            });

            // Same steps as authentication-login-garrinex, but with separate reply channel names.
            // The renderer can therefore tell a sign-in that follows signup from an ordinary one.
            Electron.IpcMain.On("authentication-login-garrinex-after-create-new-user", async args =>
            {
                try
                {
                    var jsonArgs = args as JObject;
                    var authenticationRequest = jsonArgs!.ToObject<GarrinexAuthenticationRequest>();
                    string sessionId = await authenticationClient.AuthenticatePresession();
                    GarrinexAuthenticationResponse authenticationResponse =
                        await authenticationClient.AuthenticateGarrinexAccountAsync(authenticationRequest.Email,
                            authenticationRequest.Password, sessionId);
                    var mainWindow = Electron.WindowManager.BrowserWindows.First();
                    if (authenticationResponse.NeedsOtpToken)
                    {
                        authenticationClient.RequestTwoFactorTokenAsync(authenticationRequest.Email);
                        Electron.IpcMain.Send(mainWindow, "authentication-wait-for-2FA-code-after-create-new-user",
                            JsonConvert.SerializeObject(new TwoFactorUser
                            {
                                Email = authenticationRequest.Email, Password = authenticationRequest.Password,
                                NeedsOtpToken = authenticationResponse.NeedsOtpToken
                            }));
                    }
                    else
                    {
                        var user = await userClient.GetCurrentUserAsync(authenticationResponse.Token.Token);
                        await SetLoggedInUserAndAutoConfigureFoldersIfApplicableAsync(new()
                        {
                            ApiToken = authenticationResponse.Token.Token,
                            Email = authenticationResponse.Token.User.Email,
                            Id = authenticationResponse.Token.User.Id,
                            Username = authenticationResponse.Token.User.Username,
                            AvatarUrl = user.Profile.AvatarUrl,
                            FullName = user.FullName,
                            IsStripeAccountFullySetup = user.IsStripeAccountFullySetup
                        });
                        Electron.IpcMain.Send(mainWindow, "authentication-login-successful-after-create-new-user",
                            JsonConvert.SerializeObject(new User
                            {
                                Username = authenticationResponse.Token.User.Username,
                                AvatarUrl = user.Profile.AvatarUrl,
                                FullName = user.FullName,
                                Email = user.Email,
                                ApiToken = authenticationResponse.Token.Token
                            }));
                        return;
                    }
                }
                catch (Exception e)
                {
                    logger.LogError(e, $"Error handling authentication-login-garrinex-after-create-new-user event");
                    try
                    {
                        var mainWindow = Electron.WindowManager.BrowserWindows.First();
                        Electron.IpcMain.Send(mainWindow, "authentication-login-garrinex-after-create-new-user-failed");
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex,
                            $"Error sending authentication-login-garrinex-after-create-new-user-failed event");
                    }
                }
            });

            // Second step of two-factor sign-in. The renderer resends email and password together
            // with OtpToken, and a new pre-session id is requested instead of reusing the one from
            // the first attempt.
            Electron.IpcMain.On("authentication-2fa-code-submit", async args =>
            {
                try
                {
                    var jsonArgs = args as JObject;
                    var authenticationRequest =
                        jsonArgs!.ToObject<GarrinexAuthenticationRequest>();
                    string sessionId = await authenticationClient.AuthenticatePresession();
                    GarrinexAuthenticationResponse authenticationResponse =
                        await authenticationClient.Authenticate2FAGarrinexAccountAsync(authenticationRequest.Email,
                            authenticationRequest.Password, authenticationRequest.OtpToken, sessionId);

                    // Any exception from here on ends in authentication-2fa-failed through the
                    // catch. That includes a null response, because dereferencing Token throws.
                    var user = await userClient.GetCurrentUserAsync(authenticationResponse.Token.Token);
                    await SetLoggedInUserAndAutoConfigureFoldersIfApplicableAsync(new()
                    {
                        ApiToken = authenticationResponse.Token.Token,
                        Email = authenticationResponse.Token.User.Email,
                        Id = authenticationResponse.Token.User.Id,
                        Username = authenticationResponse.Token.User.Username,
                        AvatarUrl = user.Profile.AvatarUrl,
                        FullName = user.FullName,
                        IsStripeAccountFullySetup = user.IsStripeAccountFullySetup
                    });
                    
                    var mainWindow = Electron.WindowManager.BrowserWindows.First();
                    Electron.IpcMain.Send(mainWindow, "authentication-2fa-successful",
                        JsonConvert.SerializeObject(new User
                        {
                            Username = authenticationResponse.Token.User.Username,
                            AvatarUrl = user.Profile.AvatarUrl,
                            FullName = user.FullName,
                            NeedsOtpToken = false,
                            Email = authenticationResponse.Token.User.Email,
                            ApiToken = authenticationResponse.Token.Token
                        }));
                }
                catch (Exception e)
                {
                    logger.LogError(e, $"Error handling authentication-2fa-code-submit event");
                    try
                    {
                        var mainWindow = Electron.WindowManager.BrowserWindows.First();
                        Electron.IpcMain.Send(mainWindow, "authentication-2fa-failed");
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, $"Error sending authentication-2fa-code-submit event");
                    }
                }
            });

            // Only asks for the code to be sent again by email; nothing is sent back when this
            // succeeds.
            Electron.IpcMain.On("resend-2fa-code",
                async args =>
                {
                    try
                    {
                        var jsonArgs = args as JObject;
                        var authenticationRequest =
                            jsonArgs!.ToObject<GarrinexAuthenticationRequest>();
                        await authenticationClient.RequestTwoFactorTokenAsync(authenticationRequest.Email);
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, $"Error handling resend-2fa-code event");
                        try
                        {
                            var mainWindow = Electron.WindowManager.BrowserWindows.First();
                            Electron.IpcMain.Send(mainWindow, "resend-2fa-code");
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, $"Error sending resend-2fa-code event");
                        }
                    }
                });

            // Synchronous handler: it clears the stored current user and confirms. No
            // authentication client call is made.
            Electron.IpcMain.On("authentication-logoff", args =>
            {
                try
                {
                    userRepository.RemoveCurrentUser();
                    var mainWindow = Electron.WindowManager.BrowserWindows.First();
                    Electron.IpcMain.Send(mainWindow, "authentication-logoff-successful");
                }
                catch (Exception e)
                {
                    logger.LogError(e, $"Error handling authentication-login-garrinex event");
                    try
                    {
                        var mainWindow = Electron.WindowManager.BrowserWindows.First();
                        Electron.IpcMain.Send(mainWindow, "authentication-logoff-failed");
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, $"Error sending authentication-logoff-failed event");
                    }
                }
            });
            
            Electron.IpcMain.On("create-new-user", async args =>
            {
                try
                {
                    var jsonArgs = args as JObject;
                    // Email, password, username and the two-factor and email opt-in choices go
                    // unchanged to CreateNewUserAsync.
                    var createUserRequest = jsonArgs!.ToObject<GarrinexCreateUserRequest>();
                    var authenticationResponse = await authenticationClient.CreateNewUserAsync(createUserRequest.Email,
                        createUserRequest.Password, createUserRequest.Username, createUserRequest.TwoFactorEnabled,
                        createUserRequest.EmailOptIn);
                    var mainWindow = Electron.WindowManager.BrowserWindows.First();
                    // A null response (a failed status) or a non-null Message means the server
                    // refused the signup; a message is passed on so it can be shown.
                    if (authenticationResponse == null || authenticationResponse.Message != null)
                    {
                        logger.LogInformation("Doing Garrinex CreateNewUserAsync for user {username} failed with error {message} ",
                            createUserRequest.Username, authenticationResponse?.Message);
                        // An empty string is sent when there is no message, so the failure reply
                        // always carries one argument.
                        Electron.IpcMain.Send(mainWindow, "create-new-user-failed", authenticationResponse?.Message ?? string.Empty);
                        return;
                    }

                    // Signup only creates the account; the renderer gets the credentials back so
                    // it can sign in through authentication-login-garrinex-after-create-new-user.
                    Electron.IpcMain.Send(mainWindow, "signup-successful", createUserRequest.Username, createUserRequest.Email, createUserRequest.Password);
                }
                catch (Exception e)
                {
                    logger.LogError(e, $"Error handling create-new-user event");
                    try
                    {
                        var mainWindow = Electron.WindowManager.BrowserWindows.First();
                        Electron.IpcMain.Send(mainWindow, "create-new-user-failed", string.Empty);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, $"Error sending create-new-user event");
                    }
                }
            });

            logger.LogTrace("Creating authentication-login-google handler");
            Electron.IpcMain.On("authentication-login-google", async args =>
            {
                logger.LogTrace("Beginning authentication-login-google handler");
                try
                {
                    // The scope is passed already percent-encoded because the helper puts it into
                    // the URL as is. The helper returns the code together with the loopback
                    // redirect URI it used, and both go to the server, since an OAuth code can
                    // only be exchanged with the redirect URI that received it.
                    SsoResponse response = await DoSsoLoginAndGetOAuthCodeAsync("https://accounts.google.com/o/oauth2/v2/auth",
                        "GOOGLE_CLIENT_ID_PLACEHOLDER.apps.googleusercontent.com",
                        "https%3A%2F%2Fwww.googleapis.com%2Fauth%2Fuserinfo.email%20https%3A%2F%2Fwww.googleapis.com%2Fauth%2Fuserinfo.profile");
                    string sessionId = await authenticationClient.AuthenticatePresession();
                    var authenticationResponse = await authenticationClient.AuthenticateGoogleSSOAsync(response.Code,
                        response.RedirectUri, sessionId);
                    var user = await userClient.GetCurrentUserAsync(authenticationResponse.Token.Token);
                    await SetLoggedInUserAndAutoConfigureFoldersIfApplicableAsync(new()
                    {
                        ApiToken = authenticationResponse.Token.Token,
                        Email = authenticationResponse.Token.User.Email,
                        Id = authenticationResponse.Token.User.Id,
                        Username = authenticationResponse.Token.User.Username,
                        AvatarUrl = user.Profile.AvatarUrl,
                        FullName = user.FullName,
                        IsStripeAccountFullySetup = user.IsStripeAccountFullySetup
                    });
                    var mainWindow = Electron.WindowManager.BrowserWindows.First();
                    Electron.IpcMain.Send(mainWindow, "authentication-login-sso-successful",
                        JsonConvert.SerializeObject(new User
                        {
                            Username = authenticationResponse.Token.User.Username,
                            AvatarUrl = user.Profile.AvatarUrl,
                            FullName = user.FullName,
                            Email = user.Email,
                            ApiToken = authenticationResponse.Token.Token
                        }));
                    return;
                }
                catch (Exception e)
                {
                    // Any exception in the Google flow ends here, including an OAuth error, a
                    // malformed callback or a state mismatch thrown by the helper.
                    var mainWindow = Electron.WindowManager.BrowserWindows.First();
                    Electron.IpcMain.Send(mainWindow, "authentication-login-sso-failed");
                }
            });

            logger.LogTrace("Creating authentication-login-apple handler");
            Electron.IpcMain.On("authentication-login-apple", async args =>
            {
                logger.LogTrace("Beginning authentication-login-apple handler");
                // Unlike the other two providers, whose ids are literals in the call, the Apple
                // client id is read from configuration.
                var appleClientId = ssoConfiguration.AppleClientId;
                
                try
                {
                    // The scope string is already percent-encoded, so it goes into the URL
                    // unchanged.
                    var response = await CoordinateLoginAndGetOAuthCodeAsync("https://appleid.apple.com/auth/authorize",
                        appleClientId,
                        "name%20email");
                    // IsComplete is still false when the counted three minutes of polling ran out
                    // before the server reported the handshake finished.
                    if (!response.IsComplete)
                    {
                        var externalLoginWindow = Electron.WindowManager.BrowserWindows.First();
                        Electron.IpcMain.Send(externalLoginWindow, "authentication-login-sso-failed");
                        return;
                    }

                    AppleSigninHandshakeResult result = response.Result;
                    var mainWindow = Electron.WindowManager.BrowserWindows.First();
                    
                    string sessionId = await authenticationClient.AuthenticatePresession();
                    // The id token and user come from the handshake record, and response.State is
                    // taken from whichever response ended the polling loop. All of these go to the
                    // server together with the pre-session id.
                    var authenticationResponse = await authenticationClient.AuthenticateAppleSSOAsync(result.IdToken, result.User, response.State, sessionId);
                    // A null response from the server is treated as a failed sign-in, not as an
                    // exception.
                    if (authenticationResponse != null)
                    {
                        logger.LogInformation("Apple SSO token received");
                        var user = await userClient.GetCurrentUserAsync(authenticationResponse.Token.Token);
                        await SetLoggedInUserAndAutoConfigureFoldersIfApplicableAsync(new()
                        {
                            ApiToken = authenticationResponse.Token.Token,
                            Email = authenticationResponse.Token.User.Email,
                            Id = authenticationResponse.Token.User.Id,
                            Username = authenticationResponse.Token.User.Username,
                            AvatarUrl = user.Profile.AvatarUrl,
                            FullName = user.FullName,
                            IsStripeAccountFullySetup = user.IsStripeAccountFullySetup
                        });
                        Electron.IpcMain.Send(mainWindow, "authentication-login-sso-successful",
                            JsonConvert.SerializeObject(new User
                            {
                                Username = authenticationResponse.Token.User.Username,
                                AvatarUrl = user.Profile.AvatarUrl,
                                FullName = user.FullName,
                                Email = user.Email,
                                ApiToken = authenticationResponse.Token.Token
                            }));
                    }
                    else
                    {
                        Electron.IpcMain.Send(mainWindow, "authentication-login-sso-failed");
                    }
                    
                }
                catch (Exception e)
                {
                    var mainWindow = Electron.WindowManager.BrowserWindows.First();
                    Electron.IpcMain.Send(mainWindow, "authentication-login-sso-failed");
                }
                
            });
            
            logger.LogTrace("Creating authentication-login-get-facebook-url handler");
            // Facebook flow: a child Electron window shows the login dialog, and the handler
            // inspects each finished page load for the redirect that carries code and state.
            Electron.IpcMain.On("authentication-login-get-facebook-url", async args =>
            {
                logger.LogTrace("Beginning authentication-login-get-facebook-url handler");
                string state;
                try
                {
                    // 32 random bytes give a 43-character state. The load callback below captures
                    // it and compares it with the returned value.
                    state = GenerateRandomDataInBase64UrlFormat(32);
                    var authorizationEndpoint = "https://www.facebook.com/v8.0/dialog/oauth";
                    var clientId = "FACEBOOK_APP_ID_PLACEHOLDER";
                    var scope = "email";
                    var redirectUri = ssoConfiguration.FacebookRedirectUrl;

                    // Only the redirect URI is escaped here. The response_type value is already
                    // encoded and asks for both the code and the granted scopes.
                    var authorizationRequest =
                        $"{authorizationEndpoint}?client_id={clientId}&redirect_uri={Uri.EscapeDataString(redirectUri)}&response_type=code%2Cgranted_scopes&scope={scope}&display=popup&state={state}";

                    logger.LogDebug("Facebook authorization url: {url}", authorizationRequest);

                    // The window opens on localhost first and gets the dialog URL only after the
                    // load callback is attached. With Node integration off, the pages it shows
                    // cannot reach Node APIs.
                    var ssoWindow = await Electron.WindowManager.CreateWindowAsync(new BrowserWindowOptions
                    {
                        AutoHideMenuBar = true,
                        WebPreferences = new WebPreferences
                        {
                            NodeIntegration = false
                        },
                    }, "http://localhost");
                    
                    ssoWindow.RemoveMenu();

                    // Runs after every finished load in the SSO window, including the first
                    // localhost page and each intermediate login page. A load without a code, or
                    // with a state that differs even by letter case, is ignored and the window
                    // stays open.
                    ssoWindow.WebContents.OnDidFinishLoad += async () =>
                    {
                        var currentSsoUrl = await ssoWindow.WebContents.GetUrl();
                        NameValueCollection queryParameters = HttpUtility.ParseQueryString(new Uri(currentSsoUrl).Query);
                        
                        logger.LogDebug("SSO window loaded {url}", currentSsoUrl);

                        var authorizationCode = queryParameters["code"];
                        var returnedState = queryParameters["state"];
                        
                        if (authorizationCode != null && string.Equals(returnedState, state, StringComparison.Ordinal))
                        {
                            try
                            {
                                var mainWindow = Electron.WindowManager.BrowserWindows.First();
                                // The SSO window is destroyed as soon as a matching code arrives,
                                // so no later page load in it can start a second exchange.
                                ssoWindow.Destroy();
                                
                                string sessionId = await authenticationClient.AuthenticatePresession();

                                // The configured redirect URL goes along with the code because it
                                // has to match the one in the dialog request.
                                var authenticationResponse = await authenticationClient.AuthenticateFacebookSSOAsync(authorizationCode, ssoConfiguration.FacebookRedirectUrl, sessionId);

                                if (authenticationResponse != null)
                                {
                                    var user = await userClient.GetCurrentUserAsync(authenticationResponse.Token.Token);
                                    
                                    
                                    await SetLoggedInUserAndAutoConfigureFoldersIfApplicableAsync(new()
                                    {
                                        ApiToken = authenticationResponse.Token.Token,
                                        Email = authenticationResponse.Token.User.Email,
                                        Id = authenticationResponse.Token.User.Id,
                                        Username = authenticationResponse.Token.User.Username,
                                        AvatarUrl = user.Profile.AvatarUrl,
                                        FullName = user.FullName,
                                        IsStripeAccountFullySetup = user.IsStripeAccountFullySetup
                                    });
                                    Electron.IpcMain.Send(mainWindow, "authentication-login-sso-successful",
                                        JsonConvert.SerializeObject(new User
                                        {
                                            Username = authenticationResponse.Token.User.Username,
                                            AvatarUrl = user.Profile.AvatarUrl,
                                            FullName = user.FullName,
                                            Email = user.Email,
                                            ApiToken = authenticationResponse.Token.Token
                                        }));
                                    return;
                                }
                                
                                Electron.IpcMain.Send(mainWindow, "authentication-login-sso-failed");
                            }
                            catch (Exception e)
                            {
                                var mainWindow = Electron.WindowManager.BrowserWindows.First();
                                Electron.IpcMain.Send(mainWindow, "authentication-login-sso-failed");
                            }
                        }
                    };

                    // The load comes last so the callback is already attached before the first
                    // provider page finishes.
                    ssoWindow.LoadURL(authorizationRequest);
                }
                catch (Exception e)
                {
                    logger.LogError(e, $"Error handling authentication-login-facebook event");
                    try
                    {
                        var mainWindow = Electron.WindowManager.BrowserWindows.First();
                        Electron.IpcMain.Send(mainWindow, "authentication-login-sso-failed");
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, $"Error sending authentication-login-facebook-failed event");
                    }
                }
            });
        }
    }

    /// <summary>
    /// Fills length bytes from a cryptographic generator and encodes them as URL-safe Base64. For
    /// length 32 the result is 43 characters: 32 bytes give 44 Base64 characters, and the last one
    /// is a single = pad that is removed.
    /// </summary>
    private static string GenerateRandomDataInBase64UrlFormat(int length)
    {
        using RNGCryptoServiceProvider rngCryptoServiceProvider = new();
        var buffer = new byte[length];
        rngCryptoServiceProvider.GetBytes(buffer);

        return ConvertToBase64UrlWithoutPadding(buffer);
    }

    /// <summary>
    /// Changes standard Base64 into the URL-safe alphabet by replacing + with - and / with _, and
    /// drops = padding so the value fits in a query string without escaping. For example, bytes FB
    /// FF encode as +/8= and become -_8.
    /// </summary>
    private static string ConvertToBase64UrlWithoutPadding(byte[] buffer)
    {
        var base64 = Convert.ToBase64String(buffer);
        base64 = base64.Replace("+", "-");
        base64 = base64.Replace("/", "_");
        base64 = base64.Replace("=", string.Empty);

        return base64;
    }

    /// <summary>
    /// Binding to port 0 lets the operating system pick a free loopback port. The listener is
    /// stopped at once, and only the port number is kept for the HttpListener prefix.
    /// </summary>
    private static int GetRandomUnusedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Keeps the authorization code together with the redirect URI that received it, because the
    /// code exchange needs both.
    /// </summary>
    private class SsoResponse
    {
        public string Code
        {
            get;
            set;
        }

        public string RedirectUri
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Any 2xx status counts as a grant, and a 401 also counts as the user's answer, which ends the
    /// poll with granted false. Other statuses, such as 404 or 500, keep the polling going.
    /// </summary>
    private static bool CheckIfUserResponded(HttpResponseMessage response)
    {
        return response.StatusCode == HttpStatusCode.Unauthorized || response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Apple flow with form_post: the browser posts the result to the server's redirect URL, not to
    /// this app. The app opens the system browser and then asks the server every two seconds
    /// whether the handshake for this state has finished. The state is the lookup key for that
    /// check, and the nonce appears only in the request URL. Exceptions are logged and rethrown to
    /// the handler.
    /// </summary>
    private async Task<AppleSigninHandshakeResponse> CoordinateLoginAndGetOAuthCodeAsync(string authorizationEndpoint, string clientId, string scope)
    {
        try
        {
            string state = GenerateRandomDataInBase64UrlFormat(32);
            string nonce = GenerateRandomDataInBase64UrlFormat(32);
            var redirectUri = authenticationClient.AppleSsoRedirectUrl;
            

            string authorizationRequest =
                $"{authorizationEndpoint}?client_id={clientId}&redirect_uri={redirectUri}&response_type=code%20id_token&response_mode=form_post&scope={scope}&state={state}&nonce={nonce}";

            await Electron.Shell.OpenExternalAsync(authorizationRequest);

            AppleSigninHandshakeResponse response = new ()
            {
                IsComplete = false,
                State = state
            };
            // Counts 2 seconds per round, so polling stops after 90 unfinished checks, which is 3
            // counted minutes. Request time is not counted, so the wall-clock time is longer.
            // Whatever response the loop ends on is returned, complete or not.
            TimeSpan elapsed = TimeSpan.Zero;
            while (!response.IsComplete && elapsed.Minutes < 3)
            {
                await Task.Delay(2000);
                response = await authenticationClient.CheckAppleSigninHandshakeComplete(state);
                elapsed = elapsed.Add(new TimeSpan(0,0,0,2));
            }

            return response;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error handling SSO request or response");
            throw;
        }
    }
    /// <summary>
    /// Google flow with a loopback redirect: starts an HttpListener on a free localhost port, opens
    /// the consent page in the system browser, and handles the first redirect request. That request
    /// must carry no error, must have both code and state, and must return exactly the state
    /// generated here; otherwise an exception is thrown, and the finally block stops the listener.
    /// </summary>
    private async Task<SsoResponse> DoSsoLoginAndGetOAuthCodeAsync(string authorizationEndpoint, string clientId, string scope)
    {
        HttpListener http = null;
        
        try
        {
            string state = GenerateRandomDataInBase64UrlFormat(32);
            // IPAddress.Loopback formats as the IPv4 loopback address. The trailing slash is
            // needed because HttpListener accepts only prefixes that end in one.
            var redirectUri = $"http://{IPAddress.Loopback}:{GetRandomUnusedPort()}/";
            
            http = new HttpListener();
            http.Prefixes.Add(redirectUri);
            
            logger.LogDebug("Starting HTTP listener for SSO code flow callback on " + redirectUri);
            
            http.Start();

            // access_type=offline asks for offline access and prompt=consent shows the consent
            // screen every time. Only the redirect URI is escaped, since the scope arrives already
            // encoded.
            string authorizationRequest =
                $"{authorizationEndpoint}?access_type=offline&client_id={clientId}&prompt=consent&redirect_uri={Uri.EscapeDataString(redirectUri)}&response_type=code&scope={scope}&state={state}";

            await Electron.Shell.OpenExternalAsync(authorizationRequest);
            
            // Waits with no timeout for the first request to the prefix.
            HttpListenerContext context = await http.GetContextAsync();

            if (context.Request.QueryString.Get("error") != null)
            {
                logger.LogError("OAuth authorization error {error} in SSO code flow.", context.Request.QueryString.Get("error"));
                throw new Exception("Invalid response from SSO provider: OAuth error.");
            }
            
            if (context.Request.QueryString.Get("code") == null || context.Request.QueryString.Get("state") == null)
            {
                logger.LogError("Malformed authorization {response} in SSO code flow.", context.Request.QueryString);
                throw new Exception("Invalid response from SSO provider: malformed authorization response.");
            }
            
            var code = context.Request.QueryString.Get("code");
            var incomingState = context.Request.QueryString.Get("state");

            // Uses ordinary string equality. A mismatch means the redirect does not belong to this
            // login attempt.
            if (incomingState != state)
            {
                logger.LogError("Received request with invalid state {state} in SSO code flow", incomingState);
                throw new Exception("Invalid response from SSO provider: invalid state.");
            }

            logger.LogDebug("Received authorization code in SSO code flow");

            HttpListenerResponse response = context.Response;
            logger.LogDebug("sso file location {path}", Path.GetFullPath(Path.Combine(webHostEnvironment.ContentRootPath, @"Assets/sso-success.html")));
            // The success page is read line by line and joined with no separator, so its line
            // breaks are dropped before it is UTF-8 encoded for the browser.
            string responseString = string.Join(string.Empty, await File.ReadAllLinesAsync(Path.Combine(webHostEnvironment.ContentRootPath, @"Assets/sso-success.html")));
            logger.LogDebug("Response string length {size}", responseString.Length);
            var buffer = Encoding.UTF8.GetBytes(responseString);
            // The content length is set before anything is written to the output stream, and the
            // byte count is used, not the character count.
            response.ContentLength64 = buffer.Length;
            logger.LogTrace("Writing SSO success output");
            await using (var responseOutput = response.OutputStream)
            {
                await responseOutput.WriteAsync(buffer.AsMemory(0, buffer.Length));
            }
            logger.LogTrace("Returning SSO Response");
            return new SsoResponse()
            {
                Code = code,
                RedirectUri = redirectUri
            };
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error handling SSO request or response");
            throw;
        }
        finally
        {
            // Generating the response before stopping the listener to ensure response is sent before we stop serving requests.
            if (http != null && http.IsListening)
            {
                logger.LogDebug("Stopping HTTP listener for SSO code flow callback on {url}",
                    http.Prefixes.Single());
                http.Stop();
            }
        }
    }

    /// <summary>
    /// Opens the grant page in the system browser with a new random GUID as verifierCode; the same
    /// GUID is then used to poll for the answer. UrlBase must end in a slash, because the profile
    /// path is appended to it directly.
    /// </summary>
    private async Task<Guid> OpenGarrinexAccessGrant()
    {
        Guid codeChallengeId = Guid.NewGuid();

        await Electron.Shell.OpenExternalAsync($"{siteConfiguration.UrlBase}profile/sync-client-access-grant?verifierCode={codeChallengeId}&syncVersion={apiConfiguration.SyncHeaderVersion}");
        
        return codeChallengeId;
    }

    /// <summary>
    /// cacheBuster only changes the attempts query value, so each poll uses a different URL.
    /// </summary>
    private async Task<HttpResponseMessage> CheckGarrinexAccessGrant(Guid codeChallengeId, int cacheBuster)
    {
        // Waits 1 second before each request; this delay is the polling interval of
        // WaitForGarrinexAccessGrant.
        await Task.Delay(1000);
        
        HttpRequestMessage request =
            new(HttpMethod.Get, $"{apiConfiguration.UrlBase}users/access-grant/{codeChallengeId}/check?attempts={cacheBuster}");

        return await _httpClient.SendAsync(request);
    }

    private async Task<JObject> WaitForGarrinexAccessGrant()
    {
        int cacheBuster = 0;
        TimeSpan elapsed = TimeSpan.Zero;
        // Starts as granted false with a null body, so a timeout or a refusal returns the same
        // shape as a success.
        JObject authResponse = new()
        {
            new JProperty("granted", false),
            new JProperty("body", null)
        };

        Guid codeChallengeId = await OpenGarrinexAccessGrant();
        
        // "granted" and "body" are filled from the last check once polling ends, so a success on
        // this first check counts as well.
        HttpResponseMessage response = await CheckGarrinexAccessGrant(codeChallengeId, cacheBuster);
        // Polls until the grant endpoint answers with a success or 401 status, or until 5 counted
        // minutes pass. elapsed grows by 500 ms per round while each round also waits 1 second
        // inside CheckGarrinexAccessGrant, so the wall-clock limit is at least three times the
        // counted one.
        while (!CheckIfUserResponded(response) && elapsed.Minutes < 5)
        {
            // Each round increments the attempts value before the next request.
            cacheBuster++;
            response = await CheckGarrinexAccessGrant(codeChallengeId, cacheBuster);

            elapsed = elapsed.Add(new TimeSpan(0,0,0,0,500));
        }

        if (response.IsSuccessStatusCode)
        {
            // Only a 2xx body is parsed, and it must be a JSON object. LoginFromGarrinexIdentity
            // later reads TOKEN and user from it.
            authResponse["body"] = JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        // A 401 or a timeout ends with granted false; only a 2xx status gives true.
        authResponse["granted"] = response.IsSuccessStatusCode;

        return authResponse;
    }

    /// <summary>
    /// Reads the API token from body.TOKEN and the email, id and username from body.user. A missing
    /// key throws, and the calling handler's catch sends the failed reply.
    /// </summary>
    private async Task LoginFromGarrinexIdentity(JObject authResponse)
    {
        string token = authResponse["body"]["TOKEN"].ToString();
        JObject identity = authResponse["body"]["user"].ToObject<JObject>();

        var user = await userClient.GetCurrentUserAsync(token);
        

        await SetLoggedInUserAndAutoConfigureFoldersIfApplicableAsync(new()
        {
            ApiToken = token, Email = identity["email"].ToString(), Id = (long)identity["id"],
            Username = identity["username"].ToString(), AvatarUrl = user.Profile.AvatarUrl, FullName = user.FullName, IsStripeAccountFullySetup = user.IsStripeAccountFullySetup
        });
        var mainWindow = Electron.WindowManager.BrowserWindows.First();
        // This reply carries only username, avatar and token, fewer fields than the other sign-in
        // replies.
        Electron.IpcMain.Send(mainWindow, "authentication-from-garrinex-successful",
            JsonConvert.SerializeObject(new User
            {
                Username = identity["username"].ToString(), AvatarUrl = user.Profile.AvatarUrl, ApiToken = token
            }));
    }

    /// <summary>
    /// Always stores the user as current. Folder setup runs only when the feature flag is on, this
    /// is a first run, and the first-run record says auto-configuration is not done yet. Each step
    /// logs and swallows its own error, and the task is marked complete even when creating or
    /// saving failed. A failure is therefore not retried at the next sign-in unless marking
    /// complete also fails.
    /// </summary>
    private async Task SetLoggedInUserAndAutoConfigureFoldersIfApplicableAsync(EvvoVex.Models.User user)
    {
        logger.LogTrace("Beginning SetLoggedInUserAndAutoConfigureFoldersIfApplicableAsync");
        userRepository.SetCurrentUser(user);
        if (featureFlagConfiguration.AutoConfigurationEnabled)
        {
            logger.LogTrace("Checking if user needs auto-configuration");
            if (firstRunInformation.IsFirstRun)
            {
                var firstRunTasks = firstRunTasksRepository.GetFirstRunTasks();
                if (!firstRunTasks.IsAutoConfigurationComplete)
                {
                    logger.LogTrace("Auto-configuring user");
                    var settings = new EvvoVex.Models.UserSettings
                    {
                        UserId = user.Id
                    };
                    
                    // The service supplies the default private folder path, and the folder is
                    // created if it does not exist yet.
                    var privateFolder = await autoConfigurationService.GetAutoConfigurationPrivateDirectoryAsync();
                    if (!Directory.Exists(privateFolder))
                    {
                        try
                        {
                            logger.LogTrace("Creating private models folder {privateFolder}", privateFolder);
                            Directory.CreateDirectory(privateFolder);
                        }
                        catch (Exception e)
                        {
                            logger.LogError("Error creating private models folder", e);
                        }
                    }

                    // The folder is adopted only when the service reports it empty, so a folder
                    // that already holds files is not assigned automatically.
                    if (autoConfigurationService.IsSyncDirectorySyncEmpty(privateFolder))
                    {
                        logger.LogTrace("Private models folder is empty ({privateFolder}), setting user private folder to that", privateFolder);
                        settings.PrivateSyncDirectory = privateFolder;
                    }
                    
                    if (!String.IsNullOrEmpty(settings.PrivateSyncDirectory))
                    {
                        try
                        {
                            logger.LogTrace("Saving auto-configured user settings");
                            // The saved record is built fresh from the user id and privateFolder;
                            // the settings object above only decides whether saving happens.
                            userSettingsRepository.SaveUserSettings(new ()
                            {
                                UserId = user.Id,
                                PrivateSyncDirectory = privateFolder
                            }, true);
                        }
                        catch (Exception e)
                        {
                            logger.LogError("Error saving auto-configured user settings", e);
                        }
                    }

                    try
                    {
                        logger.LogTrace("Saving auto-configuration task complete");
                        // Reached after both the folder and settings steps, whether or not they
                        // succeeded.
                        firstRunTasksRepository.SetAutoConfigurationComplete();
                    }
                    catch (Exception e)
                    {
                        logger.LogError("Error saving auto-configuration task complete", e);
                    }
                }
            }
        }
    }
}
