/*
 * Declares asynchronous online and offline sign-in, and synchronous sign-out.
 */
using System.Threading.Tasks;

namespace CyroRex.Security.Interfaces
{
    interface ISessionManager
    {
        Task SignIn(bool isStartUp = false);
        Task SignInOffline(bool isStartUp = false);

        void SignOut(bool deleteUserSettings);
    }
}
