/*
 * Tests the PDF password protection with xUnit: each test builds a one-page PDF in a fresh
 * temporary folder, runs one entry point on it, then checks the result with iTextSharp's reader.
 * AssertProtected requires that opening without a password fails and that the given password opens
 * 128-bit standard encryption. AssertUnprotected checks that a refused call left the file
 * unencrypted. The Secure tests check the licence-key and licence-file checks through the error
 * strings they return.
 */
using System;
using System.IO;
using System.Text;
using FenleNia;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace PDFSecurity.Tests
{
    public class PDFSecurityTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder, and
        /// Dispose deletes it recursively.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("pdfsecurity").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        string MakePdf()
        {
            string file = Path.Combine(dir, "plain.pdf");
            using (var stream = new FileStream(file, FileMode.Create))
            {
                var document = new Document();
                PdfWriter.GetInstance(document, stream);
                document.Open();
                document.Add(new Paragraph("Hello secret"));
                document.Close();
            }
            return file;
        }

        static void AssertProtected(string file, string password)
        {
            // Throwing here shows that a user password is needed just to open the file.
            Assert.Throws<BadPasswordException>(() => new PdfReader(file));
            var reader = new PdfReader(file, Encoding.UTF8.GetBytes(password));
            Assert.True(reader.IsEncrypted());
            Assert.Equal(PdfWriter.STANDARD_ENCRYPTION_128, reader.GetCryptoMode());
            // The mask covers the printing, modifying, copying, annotating, form-filling,
            // screen-reader, assembly and degraded-printing bits, so equality means screen-reader
            // access is the only one granted.
            Assert.Equal(PdfWriter.ALLOW_SCREENREADERS, reader.Permissions & 0xF3C); // the permission bits, reserved ones left out
            // The page content comes back decrypted, which proves the password unlocks the content
            // itself.
            Assert.Contains("Hello secret", Encoding.ASCII.GetString(reader.GetPageContent(1)));
            reader.Close();
        }

        static void AssertUnprotected(string file) => Assert.False(new PdfReader(file).IsEncrypted());

        [Fact]
        public void ProtectByPasswordWritesProtectedCopyAndKeepsSource()
        {
            string source = MakePdf();
            byte[] before = File.ReadAllBytes(source);
            string output = Path.Combine(dir, "out.pdf");

            PDFSecurity.ProtectByPassword(source, output, "s3cret");

            AssertProtected(output, "s3cret");
            Assert.Equal(before, File.ReadAllBytes(source));
        }

        [Fact]
        public void AddPasswordProtectsFileInPlace()
        {
            string source = MakePdf();
            IPDFSecurity security = new PDFSecurity();

            security.AddPassword(source, "s3cret");

            AssertProtected(source, "s3cret");
            // The folder holds only the source, so protecting in place leaves no temporary or
            // backup file behind.
            Assert.Equal(new[] { source }, Directory.GetFiles(dir));
        }

        [Fact]
        public void AddPasswordURefusesMissingOrWrongLicenceKey()
        {
            string source = MakePdf();
            var secure = new PDFSecurity.Secure();

            Assert.Equal("Invalid license key provided.", secure.addPasswordU(source, "s3cret", " "));
            // A malformed key must still produce a non-empty error message.
            Assert.NotEqual("", secure.addPasswordU(source, "s3cret", "not-a-licence-key-at-all"));
            AssertUnprotected(source);
        }

        [Fact]
        public void AddPasswordRefusesMissingClientOrLicenceFile()
        {
            string source = MakePdf();
            var secure = new PDFSecurity.Secure();

            Assert.Equal("Invalid client name provided.", secure.addPassword(source, "s3cret", "", dir));
            Assert.Equal("License file invalid or does not exists.", secure.addPassword(source, "s3cret", "ACME", dir));
            File.WriteAllLines(Path.Combine(dir, "PDFSecurity.lic"), new[] { "one", "two", "three" });
            // A licence file that exists but has the wrong content gets a separate message from a
            // missing file.
            Assert.Equal("The license file is invalid.", secure.addPassword(source, "s3cret", "ACME", dir));
            AssertUnprotected(source);
        }
    }
}
