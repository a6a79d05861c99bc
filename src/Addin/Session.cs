/*
 * Groups an account value with a token string and region string.
 */
namespace Addin
{
    internal class Session
    {
        public Labels.PulseToggle Account { get; set; }

        public string Token { get; set; }

        public string Region { get; set; }
    }
}
