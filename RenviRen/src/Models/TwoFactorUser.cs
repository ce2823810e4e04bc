/*
 * Login credentials together with a flag telling whether an OTP token is still needed.
 */
using Newtonsoft.Json;

namespace RenviRen.Models;

public class TwoFactorUser
{
    [JsonProperty("needsOtpToken")]
    public bool NeedsOtpToken { get; set; }

    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("password")]
    public string Password { get; set; }
}
