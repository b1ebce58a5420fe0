using System;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using System.Diagnostics;


namespace RenveTra {
    /// <summary>
    /// Salesforce sign-in using the redirect URL given by the caller, like ProviderLinkedin. The
    /// token response names the identity URL, which gives the picture, name and e-mail.
    /// </summary>
    class ProviderSaleforce : BaseProvider {

        private string clientID, clientSecret;
        private string authorizationCode, redirectURI, redirectURIPrefix, identityURL;
        private const string authorizationEndpoint = "https://login.salesforce.com/services/oauth2/authorize";
        private const string tokenEndpoint = "https://login.salesforce.com/services/oauth2/token";

        public ProviderSaleforce(string clientID, string clientSecret, string redirectURL, string downloadFile) {
            this.clientID = clientID;
            this.clientSecret = clientSecret;
            this.downloadFile = downloadFile;
            this.redirectURI = redirectURL;
            this.redirectURIPrefix = redirectURL.Substring(0, redirectURL.IndexOf('/', 8) + 1);
        }

        /// <summary>
        /// Waits, with no timeout, for the browser's callback on the redirect URL's root. Returns 0
        /// on an error callback or a mismatched state.
        /// </summary>
        override protected int Login()
        {
            string state = randomDataBase64url(32);

            var http = new HttpListener();
            http.Prefixes.Add(redirectURIPrefix);
            output("Listening..");
            http.Start();

            Process.Start(string.Format("{0}?response_type=code&client_id={1}&redirect_uri={2}&state={3}",
                authorizationEndpoint, clientID, Uri.EscapeDataString(redirectURI), state));

            var context = http.GetContext();
            if (context.Request.QueryString.Get("error") != null)
            {
                output(String.Format("OAuth authorization error: {0}.", context.Request.QueryString.Get("error")));
                http.Stop();
                return 0;
            }
            while (context.Request.QueryString.Get("code") == null || context.Request.QueryString.Get("state") == null)
            {
                context = http.GetContext();
            }

            var incoming_state = context.Request.QueryString.Get("state");
            int ret = 0;
            if (incoming_state != state)
            {
                output(String.Format("Received request with invalid state ({0})", incoming_state));
            }
            else
            {
                output("Authorization code received.");
                authorizationCode = context.Request.QueryString.Get("code");

                byte[] buffer = System.Text.Encoding.UTF8.GetBytes("<html><head><meta http-equiv='refresh' content='0;url=https://login.salesforce.com/'></head><body>Please close the current browser tab.</body></html>");
                context.Response.ContentLength64 = buffer.Length;
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                context.Response.OutputStream.Close();
                ret = 1;
            }
            http.Stop();
            return ret;
        }

        /// <summary>
        /// Posts the code as a form and keeps the access token and the identity URL ("id"). An
        /// error response is printed and returns 0.
        /// </summary>
        override protected int CodeExchange()
        {
            output("Exchanging code for tokens...");
            string responseText;
            try
            {
                responseText = GaldaviaOAuth.MakeRequest(tokenEndpoint, "POST", string.Format("grant_type=authorization_code&code={0}&client_id={1}&client_secret={2}&redirect_uri={3}",
                    Uri.EscapeDataString(authorizationCode), clientID, clientSecret, Uri.EscapeDataString(redirectURI)));
            }
            catch (WebException ex)
            {
                output(ex.Message);
                if (ex.Response != null)
                {
                    using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        output(reader.ReadToEnd());
                    }
                }
                return 0;
            }
            access_token = Regex.Match(responseText, "\"access_token\"[\\s]*:[\\s]*\"(?<access_token>[^\"]*)\"").Groups["access_token"].Value;
            identityURL = Regex.Match(responseText, "\"id\"[\\s]*:[\\s]*\"(?<id>[^\"]*)\"").Groups["id"].Value;
            return 1;
        }

        /// <summary>
        /// Reads the identity URL with the token. The picture URL only answers with the token, so
        /// the token is added to it for the download. Without a picture it shows a message box
        /// and returns 0. Request errors are not caught here.
        /// </summary>
        override protected int GetProfile()
        {
            output("Get Salesforce user profile...");
            string responseText = GaldaviaOAuth.MakeRequest(identityURL + "?oauth_token=" + Uri.EscapeDataString(access_token), "GET");
            output(responseText);

            Match match = Regex.Match(responseText, "\"photos\"[\\s]*:[\\s]*\\{[^}]*\"picture\"[\\s]*:[\\s]*\"(?<picture>[^\"]*)\"");
            if (match.Groups["picture"].Value.Length == 0)
            {
                System.Windows.MessageBox.Show("There is no picture assigned for you", "RenveTra", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return 0;
            }
            pictureURI = match.Groups["picture"].Value + "?oauth_token=" + Uri.EscapeDataString(access_token);
            fullName = Regex.Match(responseText, "\"display_name\"[\\s]*:[\\s]*\"(?<name>[^\"]*)\"").Groups["name"].Value;
            email = Regex.Match(responseText, "\"email\"[\\s]*:[\\s]*\"(?<email>[^\"]*)\"").Groups["email"].Value;
            return 1;
        }
    }
}
