/*
 * Password-protects a PDF in place with iTextSharp: the static methods write an encrypted copy
 * beside the source and then replace the source with it, and AddPassword exposes that through the
 * interface. The nested COM-visible Secure class runs the same operation only after a license
 * check, returning an empty string on success or the exception message on failure. addPasswordU
 * checks a key string, while addPassword reads license files from a given folder. A matching test
 * license file swaps in a fixed password. All license values are Base64 TripleDES ciphertext
 * decrypted by decryptClientName.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using iTextSharp.text.pdf;
using System.IO;
using System.Security.Cryptography;
using FenleNia;

namespace PDFSecurity
{
    public class PDFSecurity : IPDFSecurity
    {
        /// <summary>
        /// The same password is used as both user and owner password, and only screen-reader access
        /// is permitted; the using blocks close both files even if encryption throws.
        /// </summary>
        public static void ProtectByPassword(string sourceFile, string outputFile, string password)
        {
            using (Stream input = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (Stream output = new FileStream(outputFile, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                PdfReader reader = new PdfReader(input);
                PdfEncryptor.Encrypt(reader, output, true, password, password, PdfWriter.ALLOW_SCREENREADERS);
            }
        }

        public static void ProtectByPassword(string sourceFile, string password)
        {
            // The suffix is appended to the source name, e.g. C:\docs\a.pdf gives
            // C:\docs\a_enc.pdf; with a null or empty source it stays a bare relative name.
            string tempFile = "_enc.pdf";
            string path = "";
            if (!string.IsNullOrEmpty(sourceFile))
            {
                path = Path.GetFullPath(sourceFile);
                // The directory is taken by cutting the full path at its last separator.
                tempFile = Path.Combine(path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar)), Path.GetFileNameWithoutExtension(sourceFile) + tempFile);
            }

            PDFSecurity.ProtectByPassword(sourceFile, tempFile, password);

            // Replacement happens only after encryption returned, so a throw above leaves the
            // source untouched.
            File.Delete(sourceFile);
            File.Move(tempFile, sourceFile);
        }

        public void AddPassword(string sourceFile, string password)
        {
            PDFSecurity.ProtectByPassword(sourceFile, password);
        }

        /// <summary>
        /// AutoDual gives COM clients a dual interface, usable both late-bound and early-bound.
        /// </summary>
        [ClassInterface(ClassInterfaceType.AutoDual)]
        [ComVisible(true)]
        [Guid("56D53811-6829-4773-AD36-5FC6575AB086")]
        public class Secure
        {
            /// <summary>
            /// Set on each addPassword call; null or blank means the current directory.
            /// </summary>
            string licFilePath;
            string licFileName = "PDFSecurity.lic";
            string testLicFileName = "PDFSecurityTest.lic";
            /// <summary>
            /// Becomes true after one successful validateLicFile; later calls on this instance then
            /// skip the file checks, even for another client or folder.
            /// </summary>
            bool validLicFile = false;
            string testClientName = "TEST";

            public Secure()
            { }

            /// <summary>
            /// Needs a key longer than 13 characters, otherwise Substring throws and its message is
            /// returned; licFilePath and validLicFile are not touched.
            /// </summary>
            public string addPasswordU(string sourceFile, string password, string licKey)
            {
                string result = "";

                try
                {
                    if (string.IsNullOrWhiteSpace(licKey))
                    {
                        throw new Exception("Invalid license key provided.");
                    }

                    // Checked before protecting so that a bad key leaves the PDF unchanged.
                    validateLic(licKey);                    
                    ProtectByPassword(sourceFile, password);
                }
                catch (Exception ex)
                {
                    result = ex.Message;
                }

                return result;
            }

            public string addPassword(string sourceFile, string password, string clientName, string licFilePath)
            {
                string result = "";
                // Stored before the try so that isTestClient and validateLicFile read this call's
                // folder.
                this.licFilePath = licFilePath;

                try
                {
                    if (string.IsNullOrWhiteSpace(clientName))
                    {
                        throw new Exception("Invalid client name provided.");
                    }

                    // When the test file matches, the caller's password is replaced and the client
                    // license is never checked.
                    if (isTestClient())
                    {
                        password = "test01";
                    }
                    else
                    {
                        validateLicFile(clientName);
                    }
                    
                    ProtectByPassword(sourceFile, password);
                }
                catch (Exception ex)
                {
                    result = ex.Message;
                }

                return result;
            }

            /// <summary>
            /// Requires at least four lines, with a second line of at least 14 characters; from
            /// character 13 on it must decrypt to clientName, ignoring case.
            /// </summary>
            private void validateLicFile(string clientName)
            {
                string filepath = licFileName;
                string[] licFile;

                if (!validLicFile)
                {
                    if (!string.IsNullOrWhiteSpace(licFilePath))
                    {
                        filepath = System.IO.Path.Combine(licFilePath, filepath);
                    }

                    if (!File.Exists(filepath))
                    {
                        throw new Exception("License file invalid or does not exists.");
                    }

                    licFile = File.ReadAllLines(filepath);
                    if (licFile.Length < 4)
                    {
                        throw new Exception("The license file is invalid.");
                    }
                    if (licFile[1].Length < 14)
                    {
                        throw new Exception("The license file is invalid.");
                    }

                    if (!decryptClientName(licFile[1].Substring(13)).Equals(clientName, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception("The license file is invalid.");
                    }

                    validLicFile = true;
                }
            }

            private void validateLic(string lic)
            {
                if (!decryptClientName(lic.Substring(13)).Equals("PDFLicUnlimited2015-03", StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("The license file is invalid.");
                }
            }

            /// <summary>
            /// Mismatches return false rather than throwing, but Base64 or padding errors still
            /// throw and reach addPassword's catch; it always returns false once validLicFile is
            /// set.
            /// </summary>
            private bool isTestClient()
            {
                string filepath = testLicFileName;
                string[] licFile;

                if (!validLicFile)
                {
                    if (!string.IsNullOrWhiteSpace(licFilePath))
                    {
                        filepath = System.IO.Path.Combine(licFilePath, filepath);
                    }

                    if (!File.Exists(filepath))
                    {
                        return false;
                    }

                    licFile = File.ReadAllLines(filepath);
                    if (licFile.Length < 4)
                    {
                        return false;
                    }
                    if (licFile[1].Length < 14)
                    {
                        return false;
                    }

                    if (!decryptClientName(licFile[1].Substring(13)).Equals(testClientName, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    return true;
                }

                return false;
            }

            /// <summary>
            /// The MD5 hash of the key string yields 16 bytes, used as a two-key TripleDES key in
            /// ECB mode with no IV. PKCS7 padding is removed and the result is read as UTF-8.
            /// Invalid Base64 throws FormatException.
            /// </summary>
            private string decryptClientName(string text)
            {
                byte[] output;
                byte[] toEncryptArray = Convert.FromBase64String(text);

                string key = "LICENSE_KEY_PLACEHOLDER";
                
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                output = hashmd5.ComputeHash(Encoding.UTF8.GetBytes(key));
                hashmd5.Clear();
                
                TripleDESCryptoServiceProvider tDESalg = new TripleDESCryptoServiceProvider();
                tDESalg.Key = output;
                tDESalg.Mode = CipherMode.ECB;
                tDESalg.Padding = PaddingMode.PKCS7;

                ICryptoTransform cTransform = tDESalg.CreateDecryptor();
                byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
                tDESalg.Clear();

                return Encoding.UTF8.GetString(resultArray);
            }
        
        }
    }
}
