/*
 * Signed-in user profile mapped from JSON. Note that the token key is "ApiToken", unlike the
 * camelCase keys used elsewhere.
 */
using Newtonsoft.Json;

namespace RenviRen.Models;

public class User
{
    [JsonProperty("username")]
    public string Username { get; set; }

    [JsonProperty("avatarUrl")]
    public string AvatarUrl { get; set; }

    [JsonProperty("fullName")]
    public string FullName { get; set; }

    [JsonProperty("needsOtpToken")]
    public bool NeedsOtpToken { get; set; }

    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("ApiToken")]
    public string ApiToken { get; set; }
}
