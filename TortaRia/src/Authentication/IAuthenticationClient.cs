/*
 * Declares the sign-in calls. Every login method takes a presessionCode and returns a nullable
 * GarrinexAuthenticationResponse. Apple sign-in also has a handshake check keyed by state. Signup
 * takes no presession code but returns the same response type.
 */
using TortaRia.Authentication.ResponseModels;

namespace TortaRia.Authentication;

/// <summary>
/// Sign-in calls against the web API: password, two-factor, Google, Facebook and Apple, plus signup.
/// </summary>
public interface IAuthenticationClient
{
    string AppleSsoRedirectUrl { get; }

    Task<string?> AuthenticatePresession();

    /// <summary>
    /// Per the response model, a result may have NeedsOtpToken set and no token; the 2FA overload
    /// below then takes the otpToken.
    /// </summary>
    Task<GarrinexAuthenticationResponse?> AuthenticateGarrinexAccountAsync(string username, string password,
        string presessionCode);

    Task RequestTwoFactorTokenAsync(string username);

    Task<GarrinexAuthenticationResponse?> Authenticate2FAGarrinexAccountAsync(string username, string password,
        string otpToken, string presessionCode);

    Task<GarrinexAuthenticationResponse?> AuthenticateGoogleSSOAsync(string code, string redirectUri,
        string presessionCode);

    Task<GarrinexAuthenticationResponse?> AuthenticateFacebookSSOAsync(string code, string redirectUri,
        string presessionCode);

    Task<GarrinexAuthenticationResponse?> AuthenticateAppleSSOAsync(string idToken, AppleUser? user, string state,
        string presessionCode);

    /// <summary>
    /// Polled with the state until the response reports the handshake complete.
    /// </summary>
    Task<AppleSigninHandshakeResponse> CheckAppleSigninHandshakeComplete(string state);

    Task<GarrinexAuthenticationResponse?> CreateNewUserAsync(string email, string password, string username,
        bool twoFactorEnabled, bool emailOptIn);
}
