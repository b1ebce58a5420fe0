/*
 * Fetches a user's profile picture, either through an OAuth sign-in with LinkedIn, Google or
 * Salesforce or through a webcam dialog, and turns it into files in an output directory.
 * SetOAuthParameters must run first: it fills the static user name, output directory and service
 * name, and picks the provider. ProcessRebranding then takes client credentials from the registry
 * and decides whether Start should run. Start saves the raw picture under a random .jpg name, and
 * TransformPicture converts it to <user>.png, writes a 96-pixel base64 data URI to <user>.base64,
 * writes name and email to <user>.txt and sends a named-pipe message. The static HTTP,
 * error-parsing and image helpers use no instance state.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Pipes;

namespace RenveTra
{
    class GaldaviaOAuth
    {
        private const string AUTHORIZATION_URL = "https://www.linkedin.com/uas/oauth2/authorization?response_type=code&client_id=";
        /// <summary>
        /// Not const, unlike the URLs above, because ProcessRebranding can replace it with a
        /// registry value. SALESFORCE_REDIRECT_URL below is handled the same way.
        /// </summary>
        private string REDIRECT_URL = "http://localhost:8080/auth/linkedin";
        private const string ACCESS_TOKEN_URL = "https://www.linkedin.com/uas/oauth2/accessToken?grant_type=authorization_code&code=";
        private const string GOOGLE_AUTHORIZATION_URL = "https://accounts.google.com/o/oauth2/auth?response_type=code&client_id=";
        private const string GOOGLE_ACCESS_TOKEN_URL = "https://accounts.google.com/o/oauth2/token";
        private const string SALESFORCE_AUTHORIZATION_URL = "https://login.salesforce.com/services/oauth2/authorize?response_type=code&client_id=";
        private const string SALESFORCE_ACCESS_TOKEN_URL = "https://login.salesforce.com/services/oauth2/token?grant_type=authorization_code&code=";
        private string SALESFORCE_REDIRECT_URL = "http://localhost:8080/auth/salesforce";
        /// <summary>
        /// Replaced by a random 32-character string in SetOAuthParameters.
        /// </summary>
        private string STATE = "anyarbitrary_string";
        /// <summary>
        /// These six credential fields keep their literal values unless ProcessRebranding finds all
        /// eight registry values non-empty and copies them in.
        /// </summary>
        string linkedin_consumerKey = "YOUR_LINKEDIN_CLIENT_ID";
        string linkedin_consumerSecret = "YOUR_LINKEDIN_CLIENT_SECRET";
        string salesforce_consumerKey = "YOUR_SALESFORCE_CLIENT_ID";
        string salesforce_consumerSecret = "YOUR_SALESFORCE_CLIENT_SECRET";
        string google_provider_consumerKey = "YOUR_GOOGLE_CLIENT_ID";
        string google_provider_consumerSecret = "YOUR_GOOGLE_CLIENT_SECRET";
        /// <summary>
        /// Path the provider or webcam writes the raw picture to. SetOAuthParameters replaces it
        /// with a random name, and TransformPicture deletes the file after converting it.
        /// </summary>
        string downloadPictureFile = "test.jpg";

        oauthProvider _Provider;
        /// <summary>
        /// These statics are set by SetOAuthParameters and Start, and read by TransformPicture and
        /// SendPipeMessage, so they hold the values of the last configured instance.
        /// </summary>
        static string serviceUserName;
        static string serviceName;
        static string userName;
        static string filePath;
        static string serviceEmail;
        /// <summary>
        /// Draws `length` random bytes and maps each one to one of the 62 characters by modulo. For
        /// example, byte 200 gives 200 % 62 = 14, which is 'o'. A length of 0 yields an empty
        /// string.
        /// </summary>
        public string GetRandomString(int length)
        {
            byte[] randomBytes = new byte[length];
            var provider = new RNGCryptoServiceProvider();
            provider.GetBytes(randomBytes);
            const string valid = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return new string(randomBytes
              .Select(b => valid[b % valid.Length])
              .ToArray());
        }

        /// <summary>
        /// SetOAuthParameters overwrites this path, so a value set here lasts only if it is set
        /// after that call.
        /// </summary>
        public void SetDownloadFile(string downloadFile)
        {
            downloadPictureFile = downloadFile;
        }

        /// <summary>
        /// Maps the provider string with case-sensitive comparisons. "google" and "salesforce" pick
        /// those services, "specify" picks the webcam, and any other value, null included, leaves
        /// LinkedIn.
        /// </summary>
        public void SetOAuthParameters(Options opt)
        {
            userName = opt.UserName;
            filePath = opt.OutputDirectory;
            serviceUserName = "";
            serviceEmail = "";
            serviceName = opt.Provider;
            _Provider = oauthProvider.linkedin;
            if (opt.Provider == "google")
            {
                _Provider = oauthProvider.google;
            }
            else if (opt.Provider == "salesforce")
            {
                _Provider = oauthProvider.salesforce;
            }
            else if (opt.Provider == "specify")
            {
                _Provider = oauthProvider.webcam;
            }

            STATE = GetRandomString(32);
            // Random file name in the output directory. For example, filePath "C:\out" gives
            // "C:\out\<16 random chars>.jpg". The parts are joined with a backslash, so a filePath
            // ending in one produces a doubled separator.
            downloadPictureFile = filePath + @"\" + GetRandomString(16) + ".jpg";
        }

        /// <summary>
        /// Returns true in two cases. The first is when the registry supplies none of the eight
        /// values, which includes the key being absent; the built-in field values then stay. The
        /// second is when it supplies all eight, and they then replace the fields. A partial set
        /// returns false, so Main never calls Start; for example, only a Google ID and secret gives
        /// false.
        /// </summary>
        public bool ProcessRebranding()
        {
            string linkedin_id = string.Empty;
            string linkedin_secret = string.Empty;
            string linkedin_redirect_url = string.Empty;
            string google_id = string.Empty;
            string google_secret = string.Empty;

            string salesforce_id = string.Empty;
            string salesforce_secret = string.Empty;
            string salesforce_redirect_url = string.Empty;

            bool signRequired = false;

            // When the key is absent, every local stays empty, and the all-empty test below
            // returns true.
            if (Registry.TestRegKey(RegHive.HKEY_LOCAL_MACHINE, @"SOFTWARE\Garleto\GaldaviaClient\FA_AVATAR"))
            {
                object regValue = Registry.GetRegKey(RegHive.HKEY_LOCAL_MACHINE, @"SOFTWARE\Garleto\GaldaviaClient\FA_AVATAR", "Linkedin_ClientID");
                if (regValue != null)
                {
                    linkedin_id = regValue.ToString();
                }

                regValue = Registry.GetRegKey(RegHive.HKEY_LOCAL_MACHINE, @"SOFTWARE\Garleto\GaldaviaClient\FA_AVATAR", "Linkedin_ClientSecret");
                if (regValue != null)
                {
                    linkedin_secret = regValue.ToString();
                }

                regValue = Registry.GetRegKey(RegHive.HKEY_LOCAL_MACHINE, @"SOFTWARE\Garleto\GaldaviaClient\FA_AVATAR", "Linkedin_RedirectURL");
                if (regValue != null)
                {
                    linkedin_redirect_url = regValue.ToString();
                }

                regValue = Registry.GetRegKey(RegHive.HKEY_LOCAL_MACHINE, @"SOFTWARE\Garleto\GaldaviaClient\FA_AVATAR", "Google_ClientID");
                if (regValue != null)
                {
                    google_id = regValue.ToString();
                }

                regValue = Registry.GetRegKey(RegHive.HKEY_LOCAL_MACHINE, @"SOFTWARE\Garleto\GaldaviaClient\FA_AVATAR", "Google_ClientSecret");
                if (regValue != null)
                {
                    google_secret = regValue.ToString();
                }

                // Console output only; the Google values take effect only through the
                // all-or-nothing copy further down.
                if (google_id != string.Empty && google_secret != string.Empty)
                {
                    Console.WriteLine("Google ClientID:{0}",
                        google_id);
                }

                regValue = Registry.GetRegKey(RegHive.HKEY_LOCAL_MACHINE, @"SOFTWARE\Garleto\GaldaviaClient\FA_AVATAR", "Salesforce_ClientID");
                if (regValue != null)
                {
                    salesforce_id = regValue.ToString();
                }

                regValue = Registry.GetRegKey(RegHive.HKEY_LOCAL_MACHINE, @"SOFTWARE\Garleto\GaldaviaClient\FA_AVATAR", "Salesforce_ClientSecret");
                if (regValue != null)
                {
                    salesforce_secret = regValue.ToString();
                }

                regValue = Registry.GetRegKey(RegHive.HKEY_LOCAL_MACHINE, @"SOFTWARE\Garleto\GaldaviaClient\FA_AVATAR", "Salesforce_RedirectURL");
                if (regValue != null)
                {
                    salesforce_redirect_url = regValue.ToString();
                }
            }

            if (
                linkedin_id == string.Empty && linkedin_secret == string.Empty && linkedin_redirect_url == string.Empty &&
                google_id == string.Empty && google_secret == string.Empty &&
                salesforce_id == string.Empty && salesforce_secret == string.Empty && salesforce_redirect_url == string.Empty)
                signRequired = true;

            // All-or-nothing: the fields change only when every one of the eight values is
            // present, so the three providers are never configured from a mix of registry and
            // built-in credentials.
            if (linkedin_id != string.Empty && linkedin_secret != string.Empty && linkedin_redirect_url != string.Empty &&
                google_id != string.Empty && google_secret != string.Empty &&
                salesforce_id != string.Empty && salesforce_secret != string.Empty && salesforce_redirect_url != string.Empty)
            {
                google_provider_consumerKey = google_id;
                google_provider_consumerSecret = google_secret;
                linkedin_consumerKey = linkedin_id;
                linkedin_consumerSecret = linkedin_secret;
                REDIRECT_URL = linkedin_redirect_url;
                salesforce_consumerKey = salesforce_id;
                salesforce_consumerSecret = salesforce_secret;
                SALESFORCE_REDIRECT_URL = salesforce_redirect_url;
                signRequired = true;
            }

            return signRequired;
        }

        /// <summary>
        /// Connects to a local named pipe with a 100 ms timeout and writes the serialized service
        /// name, user name and output directory. It returns false if the connection times out or
        /// any step throws, and true otherwise. TransformPicture ignores the result.
        /// </summary>
        private bool SendPipeMessage()
        {
            using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", "FC_{886C0338-4742-41e3-B721-9BAB02678391}"))
            {
                try
                {
                    pipe.Connect(100);
                    var msg = new RenveTra.UpdateAvatarData(serviceName, userName, filePath);
                    if (msg == null)
                    {
                        pipe.Close();
                        return false;
                    }
                    byte[] msgbytes = msg.Serialize();
                    pipe.Write(msgbytes, 0, msgbytes.Length);
                }
                catch (Exception)
                {
                    pipe.Close();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns 1 after a picture is captured and transformed, and 0 otherwise. Any exception is
        /// shown in a message box and also ends in 0.
        /// </summary>
        public int Start()
        {
            try
            {
                if (_Provider == oauthProvider.webcam)
                {
                    // The webcam dialog is given the download path. If the dialog is not confirmed
                    // with OK, any file left at that path is removed.
                    using (WebCam camera = new WebCam(downloadPictureFile))
                    {
                        if (camera.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            TransformPicture(); 
                            return 1;
                        }
                        else if (File.Exists(downloadPictureFile))
                            File.Delete(downloadPictureFile);
                    }
                }
                else
                {
                    BaseProvider provider;
                    // The webcam case is handled above, so the final else here serves Salesforce.
                    if (_Provider == oauthProvider.linkedin)
                    {
                        provider = new ProviderLinkedin(linkedin_consumerKey, linkedin_consumerSecret, REDIRECT_URL, downloadPictureFile);
                    }
                    else if (_Provider == oauthProvider.google)
                    {
                        provider = new ProviderGoogle(google_provider_consumerKey, google_provider_consumerSecret, downloadPictureFile);
                    }
                    else
                    {
                        provider = new ProviderSaleforce(salesforce_consumerKey, salesforce_consumerSecret, SALESFORCE_REDIRECT_URL, downloadPictureFile);
                    }
                    // A provider result of 1 counts as success. Name and email are read before
                    // TransformPicture because it writes them into the .txt file.
                    if (provider.Start() == 1)
                    {
                        serviceUserName = provider.GetFullName();
                        serviceEmail = provider.GetEmail();
                        TransformPicture();
                        return 1;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }

            return 0;
        }
        /// <summary>
        /// Does nothing unless the raw download exists. Output names are built from userName, so a
        /// second run for the same user overwrites its earlier .png, .base64 and .txt files.
        /// </summary>
        private void TransformPicture()
        {
            if (File.Exists(downloadPictureFile))
            {
                string picturePath = filePath + @"\" + userName + ".png";
                convertToPNG(downloadPictureFile, picturePath);

                // convertToPNG only logs its errors, so the existence of the .png file is the
                // success check.
                if (File.Exists(picturePath))
                {
                    string dataUriPath = filePath + @"\" + userName + ".base64";
                    // Reads the .png that convertToPNG just wrote and scales it so neither side
                    // exceeds 96 pixels.
                    PNGImage2DataURI(picturePath, dataUriPath, 96);

                    // The .txt file, holding the full name and email separated by '*', is written
                    // only when a provider supplied a name. Webcam runs leave serviceUserName at
                    // "".
                    if (serviceUserName.Length > 0)
                    {
                        File.WriteAllText(filePath + @"\" + userName + ".txt", serviceUserName + "*" + serviceEmail);
                    }

                    SendPipeMessage();
                }
                // The raw download is deleted whether or not the conversion produced a .png.
                File.Delete(downloadPictureFile);
            }
        }

        /// <summary>
        /// Errors go only to the console; the caller checks for the destination file instead. A PNG
        /// source is copied over any older &lt;user&gt;.png. The using block releases the lock
        /// Image.FromFile holds, so the caller can delete the source.
        /// </summary>
        private static void convertToPNG(string srcPath, string destPath) {
            try
            {
                using (Image srcImage = Image.FromFile(srcPath))
                {
                    if (srcImage.RawFormat.Equals(ImageFormat.Png))
                    {
                        File.Copy(srcPath, destPath, true);
                    }
                    else
                    {
                        // Non-PNG sources, such as a downloaded JPEG, are re-encoded as PNG.
                        srcImage.Save(destPath, ImageFormat.Png);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Mirrors convertToPNG, but File.Copy here does not overwrite. An existing destination
        /// therefore throws, the error goes only to the console, and the old file stays.
        /// </summary>
        public static void convertToJPG(string srcPath, string destPath)
        {
            try
            {
                using (Image srcImage = Image.FromFile(srcPath))
                {
                    if (srcImage.RawFormat.Equals(ImageFormat.Jpeg))
                    {
                        File.Copy(srcPath, destPath);
                    }
                    else
                    {
                        srcImage.Save(destPath, ImageFormat.Jpeg);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// The file is read into memory first, so the Image holds no lock on it. The image is
        /// fitted into a toWidth by toWidth box keeping its aspect ratio, with integer division
        /// truncating. For example, 200x400 at 96 first becomes 96x192 and then 48x96. Images
        /// already within the box keep their size.
        /// </summary>
        private static void PNGImage2DataURI(string srcPath, string destPath, int toWidth)
        {
            try
            {
                using (var ms = new MemoryStream(File.ReadAllBytes(srcPath)))
                using (var srcImage = Image.FromStream(ms))
                {
                    int newWidth = srcImage.Width;
                    int newHeight = srcImage.Height;
                    if (newWidth > toWidth)
                    {
                        newHeight = newHeight * toWidth / newWidth;
                        newWidth = toWidth;
                    }
                    
                    if (newHeight > toWidth)
                    {
                        newWidth = newWidth * toWidth / newHeight;
                        newHeight = toWidth;
                    }
                    
                    using (var outms = new MemoryStream())
                    using (var thumbnail = srcImage.GetThumbnailImage(newWidth, newHeight, () => false, IntPtr.Zero))
                    {
                        // The thumbnail is saved in the source's format. The caller passes the
                        // .png from convertToPNG, which matches the image/png prefix written
                        // below.
                        thumbnail.Save(outms, srcImage.RawFormat);
                        string encoded = Convert.ToBase64String(outms.ToArray());

                        using (var streamWriter = new StreamWriter(destPath))
                        {
                            streamWriter.WriteLine("data:image/png;base64," + encoded);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Convenience overload for callers that do not need the HTTP status code.
        /// </summary>
        internal static string MakeRequest(string url, string method, string postData = null)
        {
            HttpStatusCode _temp = HttpStatusCode.OK;
            return MakeRequest(url, method, ref _temp, postData);
        }

        /// <summary>
        /// Sends a GET-style request when postData is null, and otherwise a UTF-8 form-encoded
        /// body, and returns the response text. It also sets the process-wide SecurityProtocol to
        /// TLS 1.2 alone, replacing the TLS 1.1 and 1.2 flags Main set. Error statuses throw a
        /// WebException from webResponseGet to the caller.
        /// </summary>
        internal static string MakeRequest(string url, string method, ref HttpStatusCode statusCode, string postData = null)
        {
            lock (new object())
            {
                var webRequest = WebRequest.Create(new Uri(url)) as HttpWebRequest;
                // The cast gives null for non-HTTP schemes (an ftp URL, for example, creates an
                // FtpWebRequest), and the method then returns an empty string.
                if (webRequest == null) return "";
                webRequest.Method = method;
                webRequest.Credentials = CredentialCache.DefaultCredentials;
                webRequest.AllowWriteStreamBuffering = true;
                webRequest.PreAuthenticate = true;
                webRequest.ServicePoint.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                
                if (postData == null) 
                    return webResponseGet(webRequest, ref statusCode);
                
                var encoding = new UTF8Encoding();
                var bytes = encoding.GetBytes(postData);
                // Length in bytes, not characters. For example, "a=é" is 3 characters but 4 UTF-8
                // bytes.
                webRequest.ContentLength = bytes.Length;
                webRequest.ContentType = "application/x-www-form-urlencoded";
                using (var stream = webRequest.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }

                return webResponseGet(webRequest, ref statusCode);
            }
        }

        /// <summary>
        /// Turns a WebException into a status and message by reading an XML error body whose root
        /// has &lt;status&gt; and &lt;message&gt; children. Any shape it cannot map falls back to
        /// UnparsedWebException with the exception message. A read or parse error falls back to the
        /// body text read so far.
        /// </summary>
        internal static Tuple<ProviderResponseStatus, string> GetResponseError(WebException wex)
        {
            var defRes = new Tuple<ProviderResponseStatus, string>(ProviderResponseStatus.UnparsedWebException, wex.Message);

            if (wex.Response == null)
                return defRes;

            Stream stream = wex.Response.GetResponseStream();

            if (stream == null)
                return defRes;

            using (StreamReader reader = new StreamReader(stream))
            {
                string body = string.Empty;
                try
                {
                    body = reader.ReadToEnd();
                    XElement errors = XDocument.Parse(body).Root;
                    if (errors == null)
                        return defRes;
                    XElement statusError = errors.Element("status");
                    XElement messageError = errors.Element("message");
                    if (statusError == null || messageError == null)
                        return defRes;
                    // A non-numeric status value makes Convert.ToInt32 throw, which lands in the
                    // catch below.
                    switch (Convert.ToInt32(statusError.Value))
                    {
                        case 400:
                            return new Tuple<ProviderResponseStatus, string>(ProviderResponseStatus.BadRequest, messageError.Value);
                        // 401 messages are matched as lower-cased substrings. A 401 matching none
                        // of them breaks out to the default result.
                        case 401:
                            if (messageError.Value.ToLower().Contains("expired"))
                                return new Tuple<ProviderResponseStatus, string>(ProviderResponseStatus.ExpiredToken, messageError.Value);
                            if (messageError.Value.ToLower().Contains("invalid access token") || messageError.Value.ToLower().Contains("unable to verify access token"))
                                return new Tuple<ProviderResponseStatus, string>(ProviderResponseStatus.InvalidAccessToken, messageError.Value);
                            if (messageError.Value.ToLower().Contains("ssl required"))
                                return new Tuple<ProviderResponseStatus, string>(ProviderResponseStatus.SslRequired, messageError.Value);
                            break;
                        // Unlike the other unmatched cases, an unrecognized 403 keeps the server's
                        // message rather than the exception text.
                        case 403:
                            if (messageError.Value.ToLower().Contains("throttle limit for calls to this resource"))
                                return new Tuple<ProviderResponseStatus, string>(ProviderResponseStatus.TrottleLimitReached, messageError.Value);
                            if (messageError.Value.ToLower().Contains("unauthorized change of forum type") || messageError.Value.ToLower().Contains("anetauthexception: applicationrequired"))
                                return new Tuple<ProviderResponseStatus, string>(ProviderResponseStatus.UnauthorizedAction, messageError.Value);
                            else
                                return new Tuple<ProviderResponseStatus, string>(ProviderResponseStatus.UnparsedWebException, messageError.Value);
                        case 404:
                            return new Tuple<ProviderResponseStatus, string>(ProviderResponseStatus.PageNotFound, messageError.Value);
                        case 500:
                            return new Tuple<ProviderResponseStatus, string>(ProviderResponseStatus.InternalServerError, messageError.Value);
                        default:
                            return defRes;
                    }
                    return defRes;
                }
                catch (Exception)
                {
                    return new Tuple<ProviderResponseStatus, string>(ProviderResponseStatus.UnparsedWebException, body);
                }
            }
        }

        /// <summary>
        /// GetResponse throws for error statuses, so statusCode is assigned only on success and the
        /// exception reaches the caller.
        /// </summary>
        private static string webResponseGet(HttpWebRequest webRequest, ref HttpStatusCode statusCode)
        {
            string responseToRead = "";
            
            var webResponse = (HttpWebResponse)webRequest.GetResponse();
            statusCode = webResponse.StatusCode;

            using (Stream stream = webResponse.GetResponseStream() )
            {
                if (stream == null) return responseToRead;
                using (var r = new StreamReader(stream))
                {
                    responseToRead = r.ReadToEnd();
                }
            }

            return responseToRead;
        }
    }
}
