/*
 * Converts a user's account picture into a PNG no larger than 96 pixels on either side, plus a
 * text file holding that PNG as a base64 data URI, both written to the output directory given on
 * the command line. Main waits for the Server service, resolves the current principal and parses
 * options, then picks a source by OS version: on Windows 7 a cached bitmap in the profile's local
 * temp folder, otherwise the paths stored under the AccountPicture registry key, falling back to
 * the shared default user picture. Each source goes through convertToPNG into the temp folder,
 * then resizePNGImage into the output folder, then PNGImage2DataURI, and each stage runs only if
 * the previous stage's file exists. The helpers print failures to the console instead of throwing.
 * A registry value under the current user's hive remembers the last user name so the Windows 7
 * branch can reuse that user's bitmap.
 */
using CommandLine;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using Microsoft.Win32;
using System.Drawing;

namespace EPCUserAvatar {
    class Program {

        /// <summary>
        /// Returns an empty string when the key or its value is absent; the argument is not read.
        /// </summary>
        private static string GetPreviousUserName(string CurrentUserName)
        {
            RegistryKey faUIRegistry = Registry.CurrentUser.OpenSubKey("Software\\Garleto\\GaldaviaClient\\FA_UI");
            string res = "";
            if (faUIRegistry != null) 
            {
                // The cast is not guarded, so a non-string value throws, and the exception reaches
                // Main's Windows 7 try block, which prints it and returns.
                res = (string)faUIRegistry.GetValue("PreviousUserName", "");
                faUIRegistry.Close();
            }

            return res;
        }
        private static bool SetPreviousUserName(string CurrentUserName)
        {
            bool res = false;
            // The key is opened writable; opening it read-only would make SetValue fail.
            RegistryKey faUIRegistry = Registry.CurrentUser.OpenSubKey("Software\\Garleto\\GaldaviaClient\\FA_UI", true);
            if (faUIRegistry == null)
            {
                // Key Software\\Garleto\\GaldaviaClient\\FA_UI doesn't exist. Create it
                faUIRegistry = Registry.CurrentUser.CreateSubKey("Software\\Garleto\\GaldaviaClient\\FA_UI");
            }
            if (faUIRegistry != null)
            {
                // The key exists
                faUIRegistry.SetValue("PreviousUserName", CurrentUserName, RegistryValueKind.String);
                faUIRegistry.Close();
                // True means the name was stored; false is only possible if neither opening nor
                // creating the key returned a key.
                res = true;
            }

            return res;
        }

        private static void WaitForLanmanServer()
        {
            // Waits up to one minute for the Server service to run; WaitForStatus throws on
            // timeout, and Main catches that, prints it and exits.
            using (var serviceController = new System.ServiceProcess.ServiceController("LanmanServer"))
            {
                if (serviceController.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    var timeout = new TimeSpan(0, 1, 0);
                    serviceController.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, timeout);
                }
            }
        }

        private static void Main(string[] args) {
            UserPrincipal currentUserPrinciple;
            try
            {
                // This wait and the principal lookup run before argument parsing, so a failure
                // here ends the program before options are read.
                WaitForLanmanServer();
                currentUserPrinciple = UserPrincipal.Current;
            }
            catch (Exception e)
            {
                System.Console.Write(e.ToString());
                return;
            }

            var options = new Options();
            // UserName and OutputDirectory are required, so a missing one makes parsing fail and
            // Main return with nothing written.
            if (!Parser.Default.ParseArguments(args, options)) {
                return;
            }

            String domainName    = System.Environment.UserDomainName;
            String machineName = System.Environment.MachineName;

            System.Console.WriteLine("domain : {0}, Machine : {1}", domainName, machineName);

            string sid = String.Empty;

            try {
                System.Console.WriteLine(currentUserPrinciple);
                // This is the well-known builtin Users group SID, not the current user's SID; the
                // current user's SID is only the registry fallback.
                sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null).ToString();
                System.Console.WriteLine(sid);
            } catch (Exception e) {
                System.Console.Write(e.ToString());
                return;
            }

            // The temp PNG is an intermediate; the output folder gets the resized PNG and the data
            // URI file, all named after the user name option.
            string workingDest  = string.Format(@"{0}\{1}.png", Path.GetTempPath(), options.UserName);
            string finaldest    = string.Format(@"{0}\{1}.png", options.OutputDirectory, options.UserName);
            string finaldestb64 = string.Format(@"{0}\{1}.base64", options.OutputDirectory, options.UserName);

            // Version 6.1 is Windows 7; every other version takes the registry path below.
            if (System.Environment.OSVersion.Version.Major == 6 && System.Environment.OSVersion.Version.Minor == 1) {

                string avatarFile = "";

                // Windows 7 uses a different mechanism for the avatar picture
                try {
                    // The parent of the roaming application data folder is the profile's AppData
                    // folder, so appending Local\Temp reaches the per-user local temp folder.
                    string AppData = System.IO.Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName;

                    string PreviousUserName = GetPreviousUserName(options.UserName);
                    // When the user changes, the previous user's bitmap is copied under the new
                    // name unless one already exists, then the new name is stored. For example,
                    // previous "userA" and current "userB" copy userA.bmp to userB.bmp.
                    if (PreviousUserName != options.UserName)
                    {
                        if (PreviousUserName != "")
                        {
                            string old = String.Format(@"{0}\\Local\\Temp\\{1}.bmp", AppData, PreviousUserName);
                            string cur = String.Format(@"{0}\\Local\\Temp\\{1}.bmp", AppData, options.UserName);
                            if (!File.Exists(cur))
                            {
                                File.Copy(old, cur);
                            }
                        }
                        SetPreviousUserName(options.UserName);
                    }
   
                    // A domain name equal to the machine name means a local account, whose bitmap
                    // is named by the user name alone.
                    if (domainName.Equals(machineName, StringComparison.InvariantCultureIgnoreCase)) {
                        avatarFile = String.Format(@"{0}\\Local\\Temp\\{1}.bmp", AppData, options.UserName);
                    } else {
                        // Strip off the domain name info, it's already in the userdomainname, and can't be used as part of the path search
                        string nameToUse = options.UserName;
                        int atIdx = options.UserName.IndexOf('@');
                        if (atIdx >= 0) {
                            nameToUse = options.UserName.Substring(0,atIdx);
                        }
                        // For a user name "user@example" under domain "DOMAIN", the path ends in
                        // DOMAIN+user.bmp.
                        avatarFile = String.Format(@"{0}\\Local\\Temp\\{1}+{2}.bmp", AppData, domainName, nameToUse);
                    }
                } catch (Exception e) {
                    System.Console.Write(e.ToString());
                    return;
                }

                System.Console.WriteLine("avatarFile : {0}", avatarFile);

                // Each stage runs only when the previous stage's output file exists, because the
                // helpers print errors instead of throwing.
                if (File.Exists(avatarFile)) {
                    System.Console.WriteLine("File exist");
                    convertToPNG(avatarFile, workingDest);
                    System.Console.WriteLine("workingDest : {0}", workingDest);
                    if (File.Exists(workingDest)) {
                        System.Console.WriteLine("File exist workingDest");
                        resizePNGImage(workingDest, finaldest, 96);
                        System.Console.WriteLine("finaldest : {0}", finaldest);
                        PNGImage2DataURI(finaldest, finaldestb64);
                    }
                }
            } else {

                try {
                    // Clearing the old temp PNG matters because convertToPNG copies PNG sources
                    // without overwriting, and the fallback below is decided by whether this file
                    // exists.
                    File.Delete(workingDest);
                } catch (Exception e) {
                    System.Console.WriteLine(e.ToString());
                }

                string imageLocation = string.Empty;

                // Look up the account picture under the builtin users SID first, then under the current user's SID
                RegistryKey AccountPictureReg = Registry.LocalMachine.OpenSubKey(String.Format(@"SOFTWARE\Microsoft\Windows\CurrentVersion\AccountPicture\Users\{0}", sid));

                if (AccountPictureReg == null) { 
                    AccountPictureReg = Registry.LocalMachine.OpenSubKey(String.Format(@"SOFTWARE\Microsoft\Windows\CurrentVersion\AccountPicture\Users\{0}", currentUserPrinciple.Sid));
                 }

                // Check if image exist and convert
                if (AccountPictureReg != null) {
                    string[] valueNames = AccountPictureReg.GetValueNames();
                    // Each stored value is tried in turn, and the loop stops once a data URI file
                    // has been written. Values that are empty or point to missing files are
                    // skipped.
                    foreach (string valueName in valueNames) {
                        imageLocation = (string)AccountPictureReg.GetValue(valueName);
                        if (!string.IsNullOrEmpty(imageLocation) && File.Exists(imageLocation)) {
                            convertToPNG(imageLocation, workingDest);
                            if (File.Exists(workingDest)) {
                                resizePNGImage(workingDest, finaldest, 96);
                                PNGImage2DataURI(finaldest, finaldestb64);
                                if (File.Exists(finaldestb64)) {
                                    break;
                                }
                            }
                        }
                    }
                    AccountPictureReg.Close();
                }

                // This fallback runs only when no registry picture produced the temp PNG. It
                // prefers the 32-pixel default image and uses the 40-pixel one only if the first
                // is missing.
                if (!File.Exists(workingDest)) {
                    // Search for local user those who does not have personal image
                    imageLocation = string.Format(@"{0}\Microsoft\User Account Pictures\user-32.png", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                    if (!File.Exists(imageLocation)) { imageLocation = string.Format(@"{0}\Microsoft\User Account Pictures\user-40.png", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)); }

                    // Check if image exist and convert
                    if (File.Exists(imageLocation)) {
                        convertToPNG(imageLocation, workingDest);
                        if (File.Exists(workingDest)) {
                            resizePNGImage(workingDest, finaldest, 96);
                            PNGImage2DataURI(finaldest, finaldestb64);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Convert to png format.
        /// </summary>
        /// <param name="srcPath">Source path (with filename and extension).</param>
        /// <param name="destPath">Destination path (with filename and extension).</param>
        private static void convertToPNG(string srcPath, string destPath) {
            try {
                using (var srcImage = Image.FromFile(srcPath)) {
                    // PNG sources are copied byte for byte instead of re-encoded. File.Copy does
                    // not overwrite, so an existing destination makes it throw, and the catch
                    // prints the error.
                    if (srcImage.RawFormat.Equals(ImageFormat.Png)) {
                        System.IO.File.Copy(srcPath, destPath);
                    }
                    else {
                        srcImage.Save(destPath, ImageFormat.Png);
                    }
                }
            }
            catch (Exception e) {
                System.Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Resize PNG image by specific size.
        /// </summary>
        /// <param name="srcPath">Source path (with filename and extension).</param>
        /// <param name="destPath">Destination path (with filename and extension).</param>
        /// <param name="toWidth">Size in px.</param>
        private static void resizePNGImage(string srcPath, string destPath, int toWidth) {
            try {
                // Loading from a copy of the bytes in memory means the image keeps no handle on
                // the source file while it is open.
                using (var stream = new MemoryStream(File.ReadAllBytes(srcPath)))
                using (Image srcImage = Image.FromStream(stream)) {

                    int width = srcImage.Width;
                    int height = srcImage.Height;

                    // The image is scaled by width, then by height, keeping the aspect ratio with
                    // integer division. For 200x150 and a limit of 96 the result is 96x72. For
                    // 100x300 the width step gives 96x288, then the height step gives 32x96.
                    if (width > toWidth) {
                        height = height * toWidth / width;
                        width = toWidth;
                    }
                    if (height > toWidth) {
                        width = width * toWidth / height;
                        height = toWidth;
                    }
                    // The abort callback is required by GetThumbnailImage and is not used here.
                    using (Image thumbnail = srcImage.GetThumbnailImage(width, height, () => false, IntPtr.Zero)) {
                        thumbnail.Save(destPath);
                    }
                }
            }
            catch (Exception e) {
                System.Console.WriteLine(e.ToString());
            }
        }

        private static void PNGImage2DataURI(string srcPath, string destPath) {
            try {
                var rawMedia = Convert.ToBase64String(File.ReadAllBytes(srcPath));

                using (StreamWriter destFile = new StreamWriter(destPath)) {
                    // The file holds one line: the data URI prefix followed by the base64 of the
                    // whole PNG, and the StreamWriter replaces any earlier content.
                    destFile.WriteLine("data:image/png;base64," + rawMedia);
                }
            }
            catch (Exception e) {
                System.Console.WriteLine(e.ToString());
            }
        }
    }
}
