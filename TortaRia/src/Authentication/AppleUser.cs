/*
 * Holds a user's email address and a nested object with name parts.
 */
namespace TortaRia.Authentication
{
    public class AppleUser
    {
        public string Email { get; set; }

        public AppleUserName Name { get; set; }
    }
}
