/*
 * Settings for one archive, read by Zipper.ZipFiles: the target file, comment, encryption method
 * and password.
 */
using Ionic.Zip;

namespace NORREMEX.ExtraBackup.Service.Tasks
{
    public class ZipParameters
    {
        public string ZipName { get; set; }
        public string Comment { get; set; }
        public EncryptionAlgorithm Encryption { get; set; }
        public string Password { get; set; }
    }
}
