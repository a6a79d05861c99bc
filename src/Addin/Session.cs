/*
 * Groups an account value with a token string and region string.
 */
namespace Addin
{
    internal class Session
    {
        private Labels.PulseToggle account;
        private string token;
        private string region;

        public Labels.PulseToggle Account() => account;

        public void Account(Labels.PulseToggle value) => account = value;

        public string Token() => token;

        public void Token(string value) => token = value;

        public string Region() => region;

        public void Region(string value) => region = value;
    }
}
