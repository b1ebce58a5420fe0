using System.IO;

namespace RenveTra
{
    /// <summary>
    /// The message that tells the local client over its named pipe that an avatar was written:
    /// the service that gave the picture, the user and the output folder.
    /// </summary>
    class UpdateAvatarData
    {
        private readonly string serviceName, userName, filePath;

        public UpdateAvatarData(string serviceName, string userName, string filePath)
        {
            this.serviceName = serviceName;
            this.userName = userName;
            this.filePath = filePath;
        }

        /// <summary>
        /// The three strings in order, each as BinaryWriter writes a string: its UTF-8 length
        /// as a 7-bit encoded number, then its bytes. A missing string is written empty.
        /// </summary>
        public byte[] Serialize()
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(serviceName ?? "");
                    writer.Write(userName ?? "");
                    writer.Write(filePath ?? "");
                }
                return stream.ToArray();
            }
        }
    }
}
