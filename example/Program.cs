using System;
using FenleNia;

// A caller's part: protect a PDF in place, or go through the COM class with a licence file.
if (args.Length == 2)
{
    IPDFSecurity security = new PDFSecurity.PDFSecurity();
    security.AddPassword(args[0], args[1]);
    Console.WriteLine("Protected " + args[0]);
}
else if (args.Length == 4)
{
    Console.WriteLine(new PDFSecurity.PDFSecurity.Secure().addPassword(args[0], args[1], args[2], args[3]));
}
else
{
    Console.WriteLine("usage: example <file.pdf> <password> [<client name> <licence folder>]");
}
