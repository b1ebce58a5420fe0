/*
 * LinkedIn sign-in built on BaseProvider, with a fixed redirect URL from configuration. Login
 * listens on the URL's scheme-host-port prefix and waits for the authorization code. CodeExchange
 * trades the code for an access token with a GET whose query carries all parameters. GetProfile
 * pulls the picture URL and localized names from the profile JSON with regular expressions, and
 * makes a second request for the email address. Login sets authorizationCode, CodeExchange sets
 * access_token, and GetProfile uses it, so the three must run in that order.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using System.Diagnostics;


namespace RenveTra {
    class ProviderLinkedin : BaseProvider {

        private string clientID, clientSecret;
        private string authorizationCode, code_verifier, redirectURI, redirectURIPrefix;
        private const string authorizationEndpoint = "https://www.linkedin.com/oauth/v2/authorization";

        public ProviderLinkedin(string clientID, string clientSecret, string redirectURL, string downloadFile) {
            this.clientID = clientID;
            this.clientSecret = clientSecret;
            this.downloadFile = downloadFile;
            this.redirectURI = redirectURL;
            this.redirectURIPrefix = redirectURL.Substring(0, redirectURL.IndexOf('/', 8) + 1);
        }

        override protected int Login()
        {
            int ret = 0;

            // Generates state and PKCE values.
            string state = randomDataBase64url(32);

            code_verifier = randomDataBase64url(32);

            // Creates an HttpListener to listen for requests on that redirect URI.
            var http = new HttpListener();
            // Listening on the host prefix lets the listener receive the callback on the
            // configured redirect path beneath it.
            http.Prefixes.Add(redirectURIPrefix);
            output("Listening..");
            http.Start();

            // Opens request in the browser.
            Process.Start(string.Format("{0}?response_type=code&client_id={1}&scope=r_liteprofile,r_emailaddress&state={2}&redirect_uri={3}",
                authorizationEndpoint, clientID, state, Uri.EscapeDataString(redirectURI)));

            // Waits for the OAuth authorization response.
            var context = http.GetContext();

            if (context.Request.QueryString.Get("error") != null)
            {
                output(String.Format("OAuth authorization error: {0}.", context.Request.QueryString.Get("error")));
                http.Stop();
                return ret;
            }
            // Requests lacking code or state are skipped without a reply while waiting continues.
            while (context.Request.QueryString.Get("code") == null || context.Request.QueryString.Get("state") == null)
            {
                context = http.GetContext();
            }

            // extracts the code
            var code = context.Request.QueryString.Get("code");
            var incoming_state = context.Request.QueryString.Get("state");

            // On a state mismatch, no page is sent and the method returns 0.
            if (incoming_state != state)
            {
                output(String.Format("Received request with invalid state ({0})", incoming_state));
            }
            else
            {
                output("Authorization code received.");
                authorizationCode = code;

                // Sends the HTTP Response (Success).
                HttpListenerResponse response = context.Response;
                string responseString = string.Format("<html><head><meta http-equiv='refresh' content='0;url=https://www.linkedin.com/'></head><body>Please close the current browser tab.</body></html>");
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
                response.ContentLength64 = buffer.Length;
                System.IO.Stream responseOutput = response.OutputStream;
                responseOutput.Write(buffer, 0, buffer.Length);
                responseOutput.Close();
                Console.WriteLine("HTTP server stopped.");
                ret = 1;
            }
            http.Stop();
            return ret;
        }

        override protected int CodeExchange()
        {
            int ret = 0;

            output("Exchanging code for tokens...");

            // builds the  request
            string tokenRequestURI = "https://www.linkedin.com/uas/oauth2/accessToken";
            // Every parameter travels in the query string. Only the redirect URI is escaped, and
            // it must equal the one sent in Login.
            Uri targetUri = new Uri(string.Format("{0}?grant_type=authorization_code&code={1}&redirect_uri={2}&client_id={3}&client_secret={4}",
                tokenRequestURI, authorizationCode, Uri.EscapeDataString(redirectURI), clientID, clientSecret));
            HttpWebRequest tokenRequest = (HttpWebRequest)WebRequest.Create(targetUri);
            tokenRequest.Method = "GET";

            try
            {
                // gets the response
                WebResponse tokenResponse = tokenRequest.GetResponse();
                using (StreamReader reader = new StreamReader(tokenResponse.GetResponseStream()))
                {
                    // reads response body
                    string responseText = reader.ReadToEnd();
                    // If no token is found, access_token is empty but ret is still 1.
                    Match m = Regex.Match(responseText, "\"access_token\"[\\s]*:[\\s]*(\")?(?<access_token>[^}\"]*)(\")?(.*)?", RegexOptions.IgnoreCase);
                    access_token = m.Groups["access_token"].Value;
                    ret = 1;
                }
            }
            catch (WebException ex)
            {
                // Only HTTP error statuses get their status and body logged.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    var response = ex.Response as HttpWebResponse;
                    if (response != null)
                    {
                        output("HTTP: " + response.StatusCode);
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            // reads response body
                            string responseText = reader.ReadToEnd();
                            output(responseText);
                        }
                    }
                }
            }

            return ret;
        }

        override protected int GetProfile()
        {
            int ret = 0;
            string firstName = "", lastName = "";

            output("Get Linkedin user profile...");
            HttpWebRequest tokenRequest = (HttpWebRequest)WebRequest.Create("https://api.linkedin.com/v2/me?projection=(id,firstName,lastName,emailAddress,formatted-name,profilePicture(displayImage~:playableStreams))");
            tokenRequest.Method = "GET";
            tokenRequest.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));

            WebResponse tokenResponse = tokenRequest.GetResponse();
            using (StreamReader reader = new StreamReader(tokenResponse.GetResponseStream()))
            {
                string responseText = reader.ReadToEnd();
                output(responseText);

                // Takes the first "identifier" inside the first "identifiers" array, matched
                // lazily up to the next quote.
                Match match = Regex.Match(responseText, "identifiers\"[\\s]*:[\\s]*\\[[\\s]*\\{[\\s]*\"identifier\"[\\s]*:[\\s]*\"(?<pictureUrl>.*?)\"", RegexOptions.IgnoreCase);
                pictureURI = match.Groups["pictureUrl"].Value;
                if (pictureURI.Length > 0)
                {
                    // Takes the value of the first locale key inside "localized". lastName is
                    // matched the same way.
                    match = Regex.Match(responseText, "\"firstName\"[\\s]*:[\\s]*\\{[\\s]*\"localized\"[\\s]*:[\\s]*\\{[\\s]*\".*?\"[\\s]*:[\\s]*\"(?<firstName>.*?)\"", RegexOptions.IgnoreCase);
                    firstName = match.Groups["firstName"].Value;
                    match = Regex.Match(responseText, "\"lastName\"[\\s]*:[\\s]*\\{[\\s]*\"localized\"[\\s]*:[\\s]*\\{[\\s]*\".*?\"[\\s]*:[\\s]*\"(?<lastName>.*?)\"", RegexOptions.IgnoreCase);
                    lastName = match.Groups["lastName"].Value;
                    // If neither name matches, fullName is a single space.
                    fullName = firstName + " " + lastName;

                    // The email request is made only when a picture was found, and it reuses the
                    // same bearer token.
                    tokenRequest = (HttpWebRequest)WebRequest.Create("https://api.linkedin.com/v2/emailAddress?q=members&projection=(elements*(handle~))");
                    tokenRequest.Method = "GET";
                    tokenRequest.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));

                    tokenResponse = tokenRequest.GetResponse();
                    using (StreamReader emailReader = new StreamReader(tokenResponse.GetResponseStream()))
                    {
                        responseText = emailReader.ReadToEnd();
                        output(responseText);

                        // Takes the first emailAddress value in the response. If none matches,
                        // email is empty and ret is still 1.
                        match = Regex.Match(responseText, "\"emailAddress\"[\\s]*:[\\s]*\"(?<emailAddress>.*?)\"", RegexOptions.IgnoreCase);
                        email = match.Groups["emailAddress"].Value;
                        ret = 1;
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show("There is no picture assigned for you", "RenveTra", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    ret = 0;
                }
            }

            return ret;
        }
    }
}
