using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace RenveTra
{
    /// <summary>
    /// A browser sign-in that ends in a downloaded profile picture. Login, CodeExchange and
    /// GetProfile each return 1 on success; GetProfile sets pictureURI, fullName and email.
    /// </summary>
    abstract class BaseProvider
    {
        protected string downloadFile;
        protected string access_token;
        protected string pictureURI;
        protected string fullName;
        protected string email;

        protected abstract int Login();
        protected abstract int CodeExchange();
        protected abstract int GetProfile();

        /// <summary>
        /// Runs the three steps, stopping at the first that fails, then downloads the picture.
        /// Returns 1 only when the picture file was written. Request errors are not caught here.
        /// </summary>
        public int Start()
        {
            if (Login() != 1 || CodeExchange() != 1 || GetProfile() != 1)
            {
                return 0;
            }
            output("Downloading " + pictureURI);
            using (var client = new WebClient())
            {
                client.DownloadFile(pictureURI, downloadFile);
            }
            return File.Exists(downloadFile) ? 1 : 0;
        }

        public string GetFullName()
        {
            return fullName;
        }

        public string GetEmail()
        {
            return email;
        }

        protected void output(string text)
        {
            Console.WriteLine(text);
        }

        /// <summary>
        /// length random bytes, base64url-encoded without padding.
        /// </summary>
        protected static string randomDataBase64url(uint length)
        {
            byte[] bytes = new byte[length];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            return base64urlencodeNoPadding(bytes);
        }

        protected static byte[] sha256(string inputString)
        {
            using (var sha = new SHA256Managed())
            {
                return sha.ComputeHash(Encoding.ASCII.GetBytes(inputString));
            }
        }

        /// <summary>
        /// Base64 with '-' and '_' for '+' and '/', and no '=' padding (RFC 4648, section 5).
        /// </summary>
        protected static string base64urlencodeNoPadding(byte[] buffer)
        {
            return Convert.ToBase64String(buffer).Replace("+", "-").Replace("/", "_").Replace("=", "");
        }

        /// <summary>
        /// A loopback port that is free now; another program may still take it before it is used.
        /// </summary>
        protected static int GetRandomUnusedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
