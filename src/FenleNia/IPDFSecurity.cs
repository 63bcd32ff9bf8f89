/*
 * Declares the contract for password-protecting a PDF given only its path.
 */
namespace FenleNia
{
    public interface IPDFSecurity
    {
        void AddPassword(string sourceFile, string password);
    }
}
