using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class RenveTraTests : IDisposable
    {
        private const string RebrandingKey = @"SOFTWARE\Garleto\GaldaviaClient\FA_AVATAR";
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public RenveTraTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(RebrandingKey, false);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Runs RenveTra's Main with the webcam; a timer presses the dialog's accept or cancel
        /// button once it is shown. Returns what the local client's pipe received.
        /// </summary>
        private byte[] RunWebcam(string outputDir, bool accept)
        {
            using (var pipe = new NamedPipeServerStream("FC_{886C0338-4742-41e3-B721-9BAB02678391}", PipeDirection.In))
            using (var timer = new Timer { Interval = 500 })
            {
                Task<byte[]> received = Task.Run(() =>
                {
                    pipe.WaitForConnection();
                    var message = new MemoryStream();
                    pipe.CopyTo(message);
                    return message.ToArray();
                });
                timer.Tick += (sender, e) =>
                {
                    Form camera = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form is RenveTra.WebCam);
                    if (camera != null)
                    {
                        timer.Stop();
                        (accept ? camera.AcceptButton : camera.CancelButton).PerformClick();
                    }
                };
                timer.Start();

                typeof(RenveTra.Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)
                    .Invoke(null, new object[] { new[] { "-u", "bob", "-o", outputDir, "-p", "specify" } });

                return received.Wait(2000) ? received.Result : null;
            }
        }

        [Fact]
        public void WebcamPictureIsWrittenAndTheClientIsTold()
        {
            string outputDir = Path.Combine(root, "out");

            byte[] message = RunWebcam(outputDir, true);

            // Only the two avatar files: no .txt after the webcam, and the random .jpg is gone.
            Assert.Equal(new[] { outputDir + @"\bob.base64", outputDir + @"\bob.png" },
                Directory.GetFiles(root).OrderBy(path => path, StringComparer.Ordinal));
            string dataUri = File.ReadAllText(outputDir + @"\bob.base64").TrimEnd();
            Assert.StartsWith("data:image/png;base64,", dataUri);
            using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(dataUri.Substring(22)))))
            {
                Assert.Equal(new Size(96, 72), image.Size);
            }
            var reader = new BinaryReader(new MemoryStream(message));
            Assert.Equal(new[] { "specify", "bob", outputDir },
                new[] { reader.ReadString(), reader.ReadString(), reader.ReadString() });
        }

        [Fact]
        public void CancelledWebcamWritesNothing()
        {
            RunWebcam(Path.Combine(root, "out"), false);

            Assert.Empty(Directory.GetFileSystemEntries(root));
        }

        [Fact]
        public void RebrandingTakesNoneOrAllOfTheEightValues()
        {
            string[] names = { "Linkedin_ClientID", "Linkedin_ClientSecret", "Linkedin_RedirectURL", "Google_ClientID",
                "Google_ClientSecret", "Salesforce_ClientID", "Salesforce_ClientSecret", "Salesforce_RedirectURL" };

            Assert.True(new RenveTra.GaldaviaOAuth().ProcessRebranding());

            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RebrandingKey))
            {
                foreach (string name in names.Take(5))
                {
                    key.SetValue(name, "http://localhost:8080/" + name);
                }
            }
            Assert.False(new RenveTra.GaldaviaOAuth().ProcessRebranding());

            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RebrandingKey))
            {
                foreach (string name in names.Skip(5))
                {
                    key.SetValue(name, "http://localhost:8080/" + name);
                }
            }
            Assert.True(new RenveTra.GaldaviaOAuth().ProcessRebranding());
        }

        /// <summary>
        /// What a sign-in hands on after its download: a second PNG picture for the same user must
        /// replace the first.
        /// </summary>
        [Fact]
        public void AnotherPngPictureReplacesTheUsersPicture()
        {
            string outputDir = Path.Combine(root, "out");
            var auth = new RenveTra.GaldaviaOAuth();
            auth.SetOAuthParameters(new Options { UserName = "bob", OutputDirectory = outputDir, Provider = "google" });
            foreach (int width in new[] { 40, 60 })
            {
                string download = Path.Combine(root, "download.png");
                using (var bitmap = new Bitmap(width, 30))
                {
                    bitmap.Save(download, ImageFormat.Png);
                }
                auth.SetDownloadFile(download);
                typeof(RenveTra.GaldaviaOAuth).GetMethod("TransformPicture", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(auth, null);
            }

            using (var image = Image.FromStream(new MemoryStream(File.ReadAllBytes(outputDir + @"\bob.png"))))
            {
                Assert.Equal(60, image.Width);
            }
        }
    }
}
