// The library's start: does the native caller's part, with strings pinned as char* and a null window handle,
// and prints each call's return code. Usage: certs | select | sign FILE | resign FILE | verify FILE | info FILE | show FILE
using System;
using System.Security.Cryptography.X509Certificates;

unsafe
{
    string verb = args.Length > 0 ? args[0] : "";
    fixed (char* title = "Select a certificate", msg = "Choose the certificate to sign the package with", file = args.Length > 1 ? args[1] : "")
    {
        ManagedDigitalSignatureRef wrapper = new ManagedDigitalSignatureRef(title, msg);
        switch (verb)
        {
            case "certs":
                Console.WriteLine("CertCheck: " + wrapper.CertCheck());
                break;
            case "select":
                int error;
                X509Certificate2 certificate = wrapper.CertSelect(&error, null);
                Console.WriteLine("CertSelect: " + error);
                Console.WriteLine("DisplayCertificate: " + wrapper.DisplayCertificate(certificate));
                break;
            case "sign":
            case "resign":
                Console.WriteLine("SignPackage: " + wrapper.SignPackage(file, null, verb == "resign"));
                break;
            case "verify":
                Console.WriteLine("ValidatePackageSignature: " + wrapper.ValidatePackageSignature(file));
                Console.WriteLine("GetSignatureValid: " + wrapper.GetSignatureValid());
                break;
            case "info":
                Console.WriteLine("GetCertificate: " + wrapper.GetCertificate(file));
                Console.WriteLine("CheckCertificateExists: " + wrapper.CheckCertificateExists());
                Console.WriteLine("GetSignatureValid: " + wrapper.GetSignatureValid());
                Console.WriteLine("GetValidationFlag: " + wrapper.GetValidationFlag());
                Console.WriteLine("DisplayExistingCertificate: " + wrapper.DisplayExistingCertificate(null));
                break;
            case "show":
                Console.WriteLine("DisplayPackageCertificate: " + wrapper.DisplayPackageCertificate(file, null));
                break;
            default:
                Console.WriteLine("usage: certs | select | sign FILE | resign FILE | verify FILE | info FILE | show FILE");
                break;
        }
        wrapper.Dispose();
    }
}
