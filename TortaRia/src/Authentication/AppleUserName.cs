/*
 * Holds a first and last name as two settable string properties.
 */
namespace TortaRia.Authentication
{
    public class AppleUserName
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }
    }
}
