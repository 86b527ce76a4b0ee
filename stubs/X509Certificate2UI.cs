// Stand-in for the Windows certificate dialogs of .NET Framework's System.Security (X509Certificate2UI),
// which .NET on Linux does not have: the certificate is written to the console, and a selection is read
// from standard input. The window handle is not used here.
using System;

namespace System.Security.Cryptography.X509Certificates
{
    public enum X509SelectionFlag
    {
        SingleSelection
    }

    public static class X509Certificate2UI
    {
        public static void DisplayCertificate(X509Certificate2 certificate)
        {
            Console.WriteLine("Subject:    " + certificate.Subject);
            Console.WriteLine("Issuer:     " + certificate.Issuer);
            Console.WriteLine("Serial:     " + certificate.SerialNumber);
            Console.WriteLine("Valid:      " + certificate.NotBefore + " to " + certificate.NotAfter);
            Console.WriteLine("Thumbprint: " + certificate.Thumbprint);
        }

        public static void DisplayCertificate(X509Certificate2 certificate, IntPtr hwndParent)
        {
            DisplayCertificate(certificate);
        }

        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
        {
            Console.WriteLine(title);
            Console.WriteLine(message);
            for (int i = 0; i < certificates.Count; i++)
                Console.WriteLine((i + 1) + ": " + certificates[i].Subject + " (" + certificates[i].Thumbprint + ")");
            Console.Write("Certificate number: ");

            X509Certificate2Collection selected = new X509Certificate2Collection();
            int choice;
            if (int.TryParse(Console.ReadLine(), out choice) && choice >= 1 && choice <= certificates.Count)
                selected.Add(certificates[choice - 1]);
            return selected;
        }
    }
}
