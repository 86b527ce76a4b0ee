using System;
using System.IO;
using System.IO.Packaging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

// Each job of ManagedDigitalSignatureRef, called as the native caller does: char* strings and a null window handle.
// The CurrentUser My store lies under a temporary HOME; each test adds its self-signed certificate and removes it again.
public unsafe class ManagedDigitalSignatureRefTests : IDisposable
{
    private static readonly string Home = Directory.CreateTempSubdirectory().FullName;
    private readonly X509Certificate2 _certificate = MakeCertificate(-1, 30);
    private readonly X509Certificate2Collection _added = new X509Certificate2Collection();
    private readonly string _file = Path.Combine(Home, Guid.NewGuid() + ".docx");

    static ManagedDigitalSignatureRefTests()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
    }

    public ManagedDigitalSignatureRefTests()
    {
        AddToStore(_certificate);
        using (Package package = Package.Open(_file, FileMode.Create))
        {
            PackagePart document = package.CreatePart(new Uri("/word/document.xml", UriKind.Relative), "application/xml");
            using (StreamWriter writer = new StreamWriter(document.GetStream()))
                writer.Write("<document>signed text</document>");
            package.CreateRelationship(document.Uri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
        }
    }

    public void Dispose()
    {
        using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.RemoveRange(_added);
        }
        File.Delete(_file);
    }

    [Fact]
    public void CertCheckCountsTheStoreCertificates()
    {
        using ManagedDigitalSignatureRef wrapper = NewWrapper();
        Assert.Equal(1, wrapper.CertCheck());
    }

    [Fact]
    public void CertSelectReturnsTheAnsweredCertificateOrMinusOneWhenCancelled()
    {
        using ManagedDigitalSignatureRef wrapper = NewWrapper();
        int error;
        Console.SetIn(new StringReader("1\n"));
        X509Certificate2 selected = wrapper.CertSelect(&error, null);
        Assert.Equal(0, error);
        Assert.Equal(_certificate.Thumbprint, selected.Thumbprint);
        Assert.Equal(0, wrapper.DisplayCertificate(selected));

        Console.SetIn(new StringReader("\n"));
        Assert.Null(wrapper.CertSelect(&error, null));
        Assert.Equal(-1, error);
    }

    [Fact]
    public void OnlyTimeValidCertificatesWithAPrivateKeyAreOffered()
    {
        using ManagedDigitalSignatureRef wrapper = NewWrapper();
        using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(_certificate);
        }
        AddToStore(MakeCertificate(-30, -1));
        AddToStore(X509CertificateLoader.LoadCertificate(MakeCertificate(-1, 30).RawData));
        int error;
        Console.SetIn(new StringReader("1\n"));
        Assert.Null(wrapper.CertSelect(&error, null));
        Assert.Equal(-3, error);
        Assert.Equal(-3, Sign(wrapper, false));
        Assert.Equal(-8, Validate(wrapper));

        Dispose();
        Directory.Delete(Path.Combine(Home, ".dotnet/corefx/cryptography/x509stores/my"), true);
        Assert.Equal(0, wrapper.CertCheck());
        Assert.Null(wrapper.CertSelect(&error, null));
        Assert.Equal(-4, error);
    }

    [Fact]
    public void SignPackageSignsAndResignsLeavingOneValidSignature()
    {
        using ManagedDigitalSignatureRef wrapper = NewWrapper();
        Console.SetIn(new StringReader("1\n"));
        Assert.Equal(0, Sign(wrapper, false));
        Assert.Equal(0, Validate(wrapper));
        Assert.True(wrapper.GetSignatureValid());

        Assert.Equal(0, Sign(wrapper, true));
        using (Package package = Package.Open(_file, FileMode.Open, FileAccess.Read))
            Assert.Single(new PackageDigitalSignatureManager(package).Signatures);
        Assert.Equal(0, Validate(wrapper));
        Assert.True(wrapper.GetSignatureValid());
    }

    [Fact]
    public void ValidatePackageSignatureFailsOnceASignedPartChanges()
    {
        using ManagedDigitalSignatureRef wrapper = NewWrapper();
        Assert.Equal(-8, Validate(wrapper));
        Console.SetIn(new StringReader("1\n"));
        Assert.Equal(0, Sign(wrapper, false));
        ChangeDocument();
        Assert.Equal(0, Validate(wrapper));
        Assert.False(wrapper.GetSignatureValid());
    }

    [Fact]
    public void GetCertificateReadsTheSignerAndItsValidationFlag()
    {
        using ManagedDigitalSignatureRef wrapper = NewWrapper();
        Console.SetIn(new StringReader("1\n"));
        Assert.Equal(0, Sign(wrapper, false));
        fixed (char* file = _file)
        {
            Assert.Equal(0, wrapper.GetCertificate(file));
            Assert.True(wrapper.CheckCertificateExists());
            Assert.True(wrapper.GetSignatureValid());
            Assert.Equal(1, wrapper.GetValidationFlag()); // self-signed: untrusted root alone
            Assert.Equal(0, wrapper.DisplayExistingCertificate(null));

            ChangeDocument();
            Assert.Equal(-7, wrapper.GetCertificate(file));
            Assert.False(wrapper.GetSignatureValid());
        }
    }

    [Fact]
    public void DisplayPackageCertificateShowsTheSigner()
    {
        using ManagedDigitalSignatureRef wrapper = NewWrapper();
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        fixed (char* file = _file)
        {
            Assert.Equal(-3, wrapper.DisplayPackageCertificate(file, null));
            Console.SetIn(new StringReader("1\n"));
            Assert.Equal(0, Sign(wrapper, false));
            Assert.Equal(0, wrapper.DisplayPackageCertificate(file, null));
        }
        Assert.Contains(_certificate.Thumbprint, output.ToString());
    }

    [Fact]
    public void MissingFilesAndOtherFilesThanPackagesGiveMinusFour()
    {
        using ManagedDigitalSignatureRef wrapper = NewWrapper();
        File.WriteAllText(_file, "not a package");
        Assert.Equal(-4, Sign(wrapper, false));
        File.Delete(_file);
        Assert.Equal(-4, Sign(wrapper, false));
        Assert.Equal(-4, Validate(wrapper));
        fixed (char* file = _file)
        {
            Assert.Equal(-4, wrapper.GetCertificate(file));
            Assert.Equal(-4, wrapper.DisplayPackageCertificate(file, null));
        }
    }

    private static ManagedDigitalSignatureRef NewWrapper()
    {
        fixed (char* title = "Select a certificate", msg = "Choose the signing certificate")
            return new ManagedDigitalSignatureRef(title, msg);
    }

    private int Sign(ManagedDigitalSignatureRef wrapper, bool resign)
    {
        fixed (char* file = _file)
            return wrapper.SignPackage(file, null, resign);
    }

    private int Validate(ManagedDigitalSignatureRef wrapper)
    {
        fixed (char* file = _file)
            return wrapper.ValidatePackageSignature(file);
    }

    private void ChangeDocument()
    {
        using (Package package = Package.Open(_file, FileMode.Open))
        using (StreamWriter writer = new StreamWriter(package.GetPart(new Uri("/word/document.xml", UriKind.Relative)).GetStream(FileMode.Create)))
            writer.Write("<document>changed text</document>");
    }

    private void AddToStore(X509Certificate2 certificate)
    {
        using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
        }
        _added.Add(certificate);
    }

    private static X509Certificate2 MakeCertificate(int firstDay, int lastDay)
    {
        CertificateRequest request = new CertificateRequest("CN=Test Signer", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(firstDay), DateTimeOffset.Now.AddDays(lastDay));
    }
}
