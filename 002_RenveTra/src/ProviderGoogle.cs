/*
 * Google sign-in on loopback with PKCE, built on BaseProvider. Login opens the browser and waits
 * on a local HttpListener for the authorization code. CodeExchange posts that code with the
 * verifier to get an access token. GetProfile reads userinfo and pulls out picture URL, name and
 * email with regular expressions. Each step depends on fields the previous one set:
 * authorizationCode, code_verifier and redirectURI, then access_token.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using System.Diagnostics;



namespace RenveTra {
    class ProviderGoogle : BaseProvider {

        private string clientID, clientSecret;
        private string authorizationCode, code_verifier, redirectURI;        
        private const string authorizationEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";

        /// <summary>
        /// No redirect URI is taken here because Login picks a free port each time.
        /// </summary>
        public ProviderGoogle(string clientID, string clientSecret, string downloadFile) {
            this.clientID = clientID;
            this.clientSecret = clientSecret;
            this.downloadFile = downloadFile;
        }

        override protected int Login() {

            int ret = 0;

            // Generates state and PKCE values.
            string state = randomDataBase64url(32);

            // Kept in a field because CodeExchange must send the same verifier. The challenge is
            // its base64url SHA-256 hash, matching method S256.
            code_verifier = randomDataBase64url(32);
            string code_challenge = base64urlencodeNoPadding(sha256(code_verifier));
            const string code_challenge_method = "S256";

            // Creates a redirect URI using an available port on the loopback address.
            redirectURI = string.Format("http://localhost:{0}/", GetRandomUnusedPort());
            output("redirect URI: " + redirectURI);

            // Creates an HttpListener to listen for requests on that redirect URI.
            var http = new HttpListener();
            http.Prefixes.Add(redirectURI);
            output("Listening..");
            http.Start();

            // Opens request in the browser.
            Process.Start(string.Format("{0}?response_type=code&scope=openid+email%20profile&redirect_uri={1}&client_id={2}&state={3}&code_challenge={4}&code_challenge_method={5}",
                authorizationEndpoint, Uri.EscapeDataString(redirectURI), clientID, state, code_challenge, code_challenge_method));

            // Waits for the OAuth authorization response.
            var context = http.GetContext();

            // The error parameter is checked only on the first callback. Later requests are not
            // inspected for it.
            if (context.Request.QueryString.Get("error") != null) {
                output(String.Format("OAuth authorization error: {0}.", context.Request.QueryString.Get("error")));
                http.Stop();
                return ret;
            }
            // Requests without both code and state are skipped and receive no reply, and waiting
            // resumes.
            while (context.Request.QueryString.Get("code") == null || context.Request.QueryString.Get("state") == null) {
                context = http.GetContext();
            }

            // extracts the code
            var code = context.Request.QueryString.Get("code");
            var incoming_state = context.Request.QueryString.Get("state");

            // On a state mismatch, the method returns 0 without answering the browser.
            if (incoming_state != state) {
                output(String.Format("Received request with invalid state ({0})", incoming_state));
            }
            else {
                output("Authorization code received.");
                authorizationCode = code;

                // Sends the HTTP Response (Success).
                HttpListenerResponse response = context.Response;
                // The page immediately redirects the tab away from the local listener.
                string responseString = string.Format("<html><head><meta http-equiv='refresh' content='0;url=https://google.com'></head><body>Please close the current browser tab.</body></html>");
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
            string tokenRequestURI = "https://www.googleapis.com/oauth2/v4/token";
            // redirect_uri is escaped exactly as in Login so the two values match. The other
            // values are inserted as they are.
            string tokenRequestBody = string.Format("code={0}&redirect_uri={1}&client_id={2}&code_verifier={3}&client_secret={4}&scope=&grant_type=authorization_code",
                authorizationCode,
                System.Uri.EscapeDataString(redirectURI),
                clientID,
                code_verifier,
                clientSecret
                );

            // sends the request
            HttpWebRequest tokenRequest = (HttpWebRequest)WebRequest.Create(tokenRequestURI);
            tokenRequest.Method = "POST";
            tokenRequest.ContentType = "application/x-www-form-urlencoded";
            tokenRequest.Accept = "Accept=text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            byte[] _byteVersion = System.Text.Encoding.ASCII.GetBytes(tokenRequestBody);
            tokenRequest.ContentLength = _byteVersion.Length;
            Stream stream = tokenRequest.GetRequestStream();
            stream.Write(_byteVersion, 0, _byteVersion.Length);
            stream.Close();

            try
            {
                // gets the response
                WebResponse tokenResponse = tokenRequest.GetResponse();
                using (StreamReader reader = new StreamReader(tokenResponse.GetResponseStream()))
                {
                    // reads response body
                    string responseText = reader.ReadToEnd();
                    // Takes the text after "access_token": up to the next quote or brace. If there
                    // is no match, access_token becomes an empty string and ret is still 1.
                    Match m = Regex.Match(responseText, "\"access_token\"[\\s]*:[\\s]*(\")?(?<access_token>[^}\"]*)(\")?(.*)?", RegexOptions.IgnoreCase);
                    access_token = m.Groups["access_token"].Value;
                    ret = 1;
                }
            }
            catch (WebException ex)
            {
                // Only HTTP error statuses are logged with their body. Other WebExceptions just
                // return 0.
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

            output("Get Google user profile...");

            // No try block: a failing request throws out of this method.
            HttpWebRequest tokenRequest = (HttpWebRequest)WebRequest.Create("https://www.googleapis.com/oauth2/v3/userinfo");
            tokenRequest.Method = "GET";
            tokenRequest.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
            tokenRequest.ContentType = "application/x-www-form-urlencoded";
            tokenRequest.Accept = "Accept=text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";

            WebResponse tokenResponse = tokenRequest.GetResponse();
            using (StreamReader reader = new StreamReader(tokenResponse.GetResponseStream()))
            {
                string responseText = reader.ReadToEnd();
                output(responseText);
                if (responseText != null)
                {
                    // parses the result.
                    Match m = Regex.Match(responseText, "\"picture\"[\\s]*:[\\s]*(\")?(?<picture>[^}\"]*)(\")?(.*)?", RegexOptions.IgnoreCase);
                    pictureURI = m.Groups["picture"].Value;
                    // Name and email are parsed only when a picture URL was found. Otherwise the
                    // user sees a message box and 0 is returned.
                    if (pictureURI.Length > 0) {
                        m = Regex.Match(responseText, "\"name\"[\\s]*:[\\s]*(\")?(?<name>[^}\"]*)(\")?(.*)?", RegexOptions.IgnoreCase);
                        fullName = m.Groups["name"].Value;

                        m = Regex.Match(responseText, "\"email\"[\\s]*:[\\s]*(\")?(?<email>[^}\"]*)(\")?(.*)?", RegexOptions.IgnoreCase);
                        email = m.Groups["email"].Value;
                        ret = 1;
                    }
                    else {
                        System.Windows.MessageBox.Show("There is no picture assigned for you", "RenveTra", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        ret = 0;
                    }
                }
            }

            return ret;
        }
    }
}
