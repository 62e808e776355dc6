/*
 * Holds the account email, password, hostname, auth type and persistent-login flag that
 * Authentication builds at construction and reads for its requests; PropertyAccess reads the
 * email. Only the constructor sets the properties.
 */
using Zaltavex.GarviTra.Log;

namespace Zaltavex.GarviTra.Api
{
    /// <summary>
    /// User credential information. Contains email, password, authtype and persistentLogin, and hostname.
    /// </summary>
    public class Credential
    {
        public string Email { get; private set; }

        public string Password { get; private set; }

        public int Authtype { get; private set; }

        public int PersistentLogin { get; private set; }

        public string Hostname { get; private set; }


        public Credential(string email, string password, string hostname, int authtype = 0, int persistentlogin = 1, string digest = "")
        {
            Email = email;
            Password = password;
            Hostname = hostname;
            Authtype = authtype;
            PersistentLogin = persistentlogin;
        }
    }
}
