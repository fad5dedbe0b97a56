/*
 * Carries the username and password entered in a login dialog; the constructor sets both, and both
 * stay settable afterwards.
 */
using System;

namespace CyroRex.Events
{
    public class LoginDialogEventArgs : EventArgs
    {
        public string Username { get; set; }
        public string Password { get; set; }

        public LoginDialogEventArgs(string username, string password)
        {
            Username = username;
            Password = password;
        }
    }
}
