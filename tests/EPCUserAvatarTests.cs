using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, the temp folder and one WinForms thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// EPCUserAvatar.exe as its users run it, under mono. The program joins paths with '\', which
    /// here are file names in the parent folder, so the tests build the paths as it does.
    /// </summary>
    public class EPCUserAvatarTests : IDisposable
    {
        private const string PictureKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\AccountPicture\Users\S-1-5-32-545";
        private const string PreviousUserKey = @"Software\Garleto\GaldaviaClient\FA_UI";
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string defaultPicture = string.Format(@"{0}\Microsoft\User Account Pictures\user-32.png",
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

        public EPCUserAvatarTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(PictureKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(PreviousUserKey, false);
            File.Delete(defaultPicture);
            Directory.Delete(root, true);
        }

        private string Run(string arguments)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EPCUserAvatar.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                WorkingDirectory = root
            };
            using (Process process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output.Result + errors;
            }
        }

        private static void SavePicture(string path, int width, int height, ImageFormat format)
        {
            using (var bitmap = new Bitmap(width, height))
            {
                bitmap.Save(path, format);
            }
        }

        /// <summary>
        /// Asserts that the PNG and its data URI were written with that size.
        /// </summary>
        private void AssertAvatar(string outputDir, int width, int height)
        {
            byte[] png = File.ReadAllBytes(outputDir + @"\alice.png");
            using (var image = Image.FromStream(new MemoryStream(png)))
            {
                Assert.Equal(ImageFormat.Png, image.RawFormat);
                Assert.Equal(new Size(width, height), image.Size);
            }
            Assert.Equal(new[] { "data:image/png;base64," + Convert.ToBase64String(png) },
                File.ReadAllLines(outputDir + @"\alice.base64"));
        }

        [Fact]
        public void AccountPictureIsWrittenAsPngAndDataUriAtMost96Wide()
        {
            string picture = Path.Combine(root, "picture.bmp");
            SavePicture(picture, 200, 100, ImageFormat.Bmp);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PictureKey))
            {
                key.SetValue("Image200", picture);
            }
            string outputDir = Path.Combine(root, "out");

            Run("-u alice -o " + outputDir);

            AssertAvatar(outputDir, 96, 48);
        }

        [Fact]
        public void WithoutAccountPictureTheDefaultPictureIsUsedAtMost96High()
        {
            SavePicture(defaultPicture, 50, 300, ImageFormat.Png);
            string outputDir = Path.Combine(root, "out");

            Run("-u alice -o " + outputDir);

            AssertAvatar(outputDir, 16, 96);
        }

        [Fact]
        public void MissingOutputDirectoryPrintsHelpAndWritesNothing()
        {
            SavePicture(defaultPicture, 50, 300, ImageFormat.Png);

            string output = Run("-u alice");

            Assert.Contains("Required option '--outputdir' is missing.", output);
            Assert.Contains("The local username to obtain an image from", output);
            Assert.Empty(Directory.GetFileSystemEntries(root));
        }

        /// <summary>
        /// Only Windows 7 runs read the previous user name, so it is read here directly: a key
        /// without the value must read as no previous user, not as one to copy a picture from.
        /// </summary>
        [Fact]
        public void PreviousUserNameKeyWithoutItsValueReadsAsEmpty()
        {
            Registry.CurrentUser.CreateSubKey(PreviousUserKey).Close();

            object name = Type.GetType("EPCUserAvatar.Program, EPCUserAvatar")
                .GetMethod("GetPreviousUserName", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { "alice" });

            Assert.Equal("", name);
        }
    }
}
