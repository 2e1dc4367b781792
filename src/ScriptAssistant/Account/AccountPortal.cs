using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using Utilities;

namespace ScriptAssistant.Account
{
    /// <summary>
    /// The billing portal: the account service hands out a portal link for the signed-in session, which
    /// opens in the browser, as UpgradePrompt opens pricing.
    /// </summary>
    internal static class AccountPortal
    {
        private sealed class PortalLink
        {
            public string Url { get; set; }
        }

        /// <summary>
        /// With no token no request is made. Any failure, whether network, status or body, ends in
        /// the same message box, and its text depends only on whether a token existed.
        /// </summary>
        public static async Task OpenAsync()
        {
            string url = null;
            var token = AuthSession.Current?.Token;
            if (!string.IsNullOrEmpty(token))
            {
                // Every exception is caught here, including JSON errors from the body, and it
                // leads to the "couldn't open" message.
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Post, AccountApi.BaseAddress + "/billing/portal"))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        using (var response = await AccountApi.Http.SendAsync(request))
                        {
                            if (response.IsSuccessStatusCode)
                                url = (await response.Content.ReadFromJsonAsync<PortalLink>(AccountApi.Json))?.Url;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Default.Write(ex, "Opening the billing portal");
                }
            }

            if (string.IsNullOrEmpty(url))
            {
                MessageBox.Show(string.IsNullOrEmpty(token)
                        ? "Sign in to manage your subscription."
                        : "We couldn't open the billing portal just now. Check your connection and try again.",
                    "Manage subscription", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                // UseShellExecute lets a URL open in the default browser. A failure to start the
                // browser is swallowed without a message.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }
}
