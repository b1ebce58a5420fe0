/*
 * Entry point: adds TLS 1.1 and 1.2 to the allowed protocols, parses the command line into
 * Options, configures GaldaviaOAuth and runs Start only when ProcessRebranding returns true.
 */
using System;
using System.Net;

namespace RenveTra {
    internal class Program {

        public const System.Security.Authentication.SslProtocols _Tls12 = System.Security.Authentication.SslProtocols.Tls12;
        public const System.Security.Authentication.SslProtocols _Tls11 = System.Security.Authentication.SslProtocols.Tls11;
        public const SecurityProtocolType Tls12 = SecurityProtocolType.Tls12;
        public const SecurityProtocolType Tls11 = SecurityProtocolType.Tls11;
        /// <summary>
        /// Windows Forms dialogs, such as the webcam window and message boxes, require a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {

            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            System.Windows.Forms.Application.EnableVisualStyles();

            Options opt = new Options();
            // The parse result is not checked, so Options is used in whatever state parsing leaves
            // it.
            CommandLine.Parser.Default.ParseArguments(args, opt);
            GaldaviaOAuth auth = new GaldaviaOAuth();

            auth.SetOAuthParameters(opt);

            // Start's return value is discarded, so the process exit code does not reflect
            // success.
            if (auth.ProcessRebranding())
                auth.Start();
        }
    }
}
