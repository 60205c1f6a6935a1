namespace Shared.Client.Tokens
{
    /// <summary>
    /// Username and password pair; UsernameKey and PasswordKey are the field names used as keys.
    /// </summary>
    public class Credentials
    {
        public static readonly string UsernameKey = "username";
        public static readonly string PasswordKey = "password";

        public string Username { get; }

        public string Password { get; }

        public void Deconstruct(out string username, out string password)
        {
            username = Username;
            password = Password;
        }

        /// <summary>
        /// The parameterless constructor leaves both fields null, so IsNullOrEmpty returns true.
        /// </summary>
        public Credentials()
        {
        }

        public Credentials(string username, string password)
        {
            Username = username;
            Password = password;
        }

        /// <summary>
        /// Only the username is printed, so the password never appears in logs.
        /// </summary>
        public override string ToString()
        {
            return "[Username '" + Username + "']";
        }

        public bool IsNullOrEmpty()
        {
            return string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password);
        }
    }
}
