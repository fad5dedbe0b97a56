// Stand-in for the browser step of ArcGIS Runtime's OAuth sign-in on a device: in place of the
// portal's sign-in page in a browser, a page on the screen takes the user name and password and
// sends them to the portal's authorize address, whose redirect to the app's callback address
// carries the authorization code or the portal's refusal.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Xamarin.Forms;

namespace Esri.ArcGISRuntime.Security
{
    public class OAuthAuthorizeHandler : IOAuthAuthorizeHandler
    {
        static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        /// <summary>Shows the sign-in page; Sign In hands back the callback's parameters, Cancel cancels the sign-in.</summary>
        public Task<IDictionary<string, string>> AuthorizeAsync(Uri serviceUri, Uri authorizeUri, Uri callbackUri)
        {
            var done = new TaskCompletionSource<IDictionary<string, string>>();
            var userName = new Entry { StyleId = "UserName", Placeholder = "Username" };
            var password = new Entry { StyleId = "Password", Placeholder = "Password", IsPassword = true };
            var signIn = new Button { Text = "Sign In" };
            var cancel = new Button { Text = "Cancel" };
            var page = new ContentPage
            {
                Title = "Sign in",
                Content = new StackLayout { Children = { new Label { Text = "Sign in to " + serviceUri }, userName, password, signIn, cancel } }
            };
            async Task Close()
            {
                await Application.Current.MainPage.Navigation.PopModalAsync();
            }
            signIn.Clicked += async (s, e) =>
            {
                try
                {
                    var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = userName.Text ?? string.Empty, ["password"] = password.Text ?? string.Empty });
                    var response = await client.PostAsync(authorizeUri, form);
                    var location = response.Headers.Location;
                    if (location == null || !location.OriginalString.StartsWith(callbackUri.OriginalString))
                        throw new HttpRequestException($"The sign-in page at {authorizeUri.GetLeftPart(UriPartial.Path)} answered {(int)response.StatusCode}.");
                    await Close();
                    var answer = HttpUtility.ParseQueryString(location.Query);
                    done.TrySetResult(answer.AllKeys.Where(k => k != null).ToDictionary(k => k, k => answer[k]));
                }
                catch (Exception ex)
                {
                    await Close();
                    done.TrySetException(ex);
                }
            };
            cancel.Clicked += async (s, e) =>
            {
                await Close();
                done.TrySetCanceled();
            };
            Device.BeginInvokeOnMainThread(() => Application.Current.MainPage.Navigation.PushModalAsync(page));
            return done.Task;
        }
    }
}
