/*
 * Signs, verifies and inspects the digital signatures of zip-based packages for a native caller,
 * using certificates from the current user's personal store. Native code passes file names as
 * null-terminated UTF-16 pointers and a window handle for dialogs, and it gets back integer status
 * codes. The caller must first call the pointer constructor or Init, so that the title and message
 * shown in the certificate picker are set. Results beyond the status code are kept in fields: the
 * signer certificate, the signature verdict and the chain validation bit mask, which the Get and
 * Check accessors read back. Dispose detaches the trace listener that Init added. The TRACE symbol
 * defined here keeps the Trace calls in this file compiled, since those methods are conditional on
 * it.
 */
#define TRACE
using System;
using System.IO;

using System.IO.Packaging;

using System.Collections.ObjectModel;

using System.Collections.Generic;

using System.Xml.Xsl;

using System.Diagnostics;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

public partial class ManagedDigitalSignatureRef : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Listener that echoes Trace output to the console; it is added to the process-wide
        /// Trace.Listeners collection, so it stays there until RemoveTraceListener takes it out.
        /// </summary>
        private TextWriterTraceListener mListener;

        
	/// <summary>
	/// Signer certificate read from the most recently inspected package signature by
	/// GetCertificate; DisplayExistingCertificate and CheckCertificateExists read it.
	/// </summary>
	private X509Certificate2 m_Certificate;
	/// <summary>
	/// Certificate the user picked for signing; once set, SignAllParts reuses it and does not show
	/// the picker again.
	/// </summary>
	private X509Certificate2 m_SigningCertificate;
	/// <summary>
	/// Simple display name of the signer, filled in by GetCertificate from m_Certificate.
	/// </summary>
	private  string m_subjectName;

	/// <summary>
	/// Dialog title and prompt passed to the certificate selection UI; they are copied from native
	/// strings in the constructor or Init.
	/// </summary>
	private string m_title;
	private string m_msg;

    /// <summary>
    /// Chain validation result: 0 when the chain has no errors, -3 when the signer is not an
    /// X509Certificate2, -7 after an exception in GetCertificate, or otherwise the bit mask built
    /// by _processValidationErrorFlag.
    /// </summary>
    int m_validationFlag;

    /// <summary>
    /// Verdict of the last ValidatePackageSignature or GetCertificate run, also settable from
    /// outside through SetSignatureValid.
    /// </summary>
    private  bool m_signatureValid = false;

	/// <summary>
	/// Copies both native null-terminated strings into managed strings and starts console tracing;
	/// Init repeats the same steps for callers that used the parameterless constructor.
	/// </summary>
	public unsafe ManagedDigitalSignatureRef(char * title, char * msg)
	    {
	    mListener = new TextWriterTraceListener(Console.Out);

	    // Finally, add the new trace listener to the Listeners collection. 
	    Trace.Listeners.Add(mListener);
	    // AutoFlush writes every trace line out at once, and Indent raises the global trace indent
	    // level for all listeners.
	    Trace.AutoFlush = true;
	    Trace.Indent();

		Trace.WriteLine("wPackage constructor");
		m_title = new string(title);
		m_msg = new string(msg);

		m_signatureValid = false;
	    }

	/// <summary>
	/// Leaves title, message and tracing unset; call Init before any method that shows the
	/// certificate picker.
	/// </summary>
	public ManagedDigitalSignatureRef()
	    {


	    }


	/// <summary>
	/// Each call adds a new console listener to the global Trace collection, and Dispose removes
	/// only the one stored last in mListener.
	/// </summary>
	public unsafe void Init(char * title, char * msg)
	    {

	    mListener = new TextWriterTraceListener(Console.Out);

	    // Finally, add the new trace listener to the Listeners collection. 
	    Trace.Listeners.Add(mListener);
	    Trace.AutoFlush = true;
	    Trace.Indent();
		Trace.WriteLine("wPackage constructor");
		m_title = new string(title);
		m_msg = new string(msg);

		m_signatureValid = false;

	    }


	    
	/// <summary>
	/// Detaches this instance's listener from the shared Trace collection so that no more output is
	/// written to it after disposal.
	/// </summary>
	private void RemoveTraceListener()
	    {
		Trace.Listeners.Remove(mListener);

        // KeepAlive keeps this object reachable up to this point, so it cannot be collected while
        // a call made through a native or remoting caller is still running; the same call closes
        // most methods here.
        GC.KeepAlive(this);	   
	   }


	    /// <summary>
	    /// Opens the package for read/write, signs every part, and flushes only when signing
	    /// returned 0. It returns -4 if opening throws and -5 if signing throws; otherwise it
	    /// passes on SignAllParts' code, which may come from certificate selection.
	    /// </summary>
	    public unsafe int SignPackage(char * zfilename, HWND__ * parentHwnd, bool resign)
	    {

	    int hr = 0;

            Trace.WriteLine("Opening Package");

            String filename = new string(zfilename);

            ZipPackage package = null;

            // FileMode.Open with no access argument opens read/write, which is needed because
            // signing writes signature parts into the package.
            try
            {
                package = (ZipPackage)Package.Open(filename, FileMode.Open);
            }
            catch (Exception e)
            {
		        if (package != null) {
			        Trace.WriteLine("Exception: closing package");
			        package.Close();
			        }
                Trace.WriteLine("Exception: " + e.Message);
                GC.KeepAlive(this);
                return -4;
            }

            // A failure here still closes the package before returning -5, so the file is not left
            // locked.
            try
            {



                Trace.WriteLine("Signing all parts of package");

                // This may show the certificate picker first, when no signing certificate has been
                // chosen yet.
                hr = SignAllParts(package, parentHwnd, resign);

		        // Changes are flushed only on success; Close below runs on both paths.
		        if (hr == 0) {
		            package.Flush();
		            }
                }
            catch (Exception)
            {
                Trace.WriteLine("Exception signing document!");
                package.Close();
                return -5;
            }

            Trace.WriteLine("Done, closing Package");

            package.Close();

            GC.KeepAlive(this);

            return hr;

	    }

	    /// <summary>
	    /// Makes sure there is a signing certificate, optionally strips existing signatures, then
	    /// signs the URI of every part present in the package in one signature. A nonzero code from
	    /// selection returns early, before the package is touched.
	    /// </summary>
	    private unsafe int SignAllParts(Package package, HWND__ * parentHwnd, bool resign)
	    {

            // The first call shows the picker; later calls on the same instance reuse the stored
            // certificate.
            if (m_SigningCertificate == null)
            {
                Trace.WriteLine("No signing certificate yet, selecting one");
                int hr = CertSelectAndStore(parentHwnd);
                if (hr != 0)
                {
                    GC.KeepAlive(this);
                    return hr;
                }
            }

            PackageDigitalSignatureManager dsManager = new PackageDigitalSignatureManager(package);

            // With resign set, all existing signatures are removed before the new one is added;
            // otherwise the new signature is added beside the old ones.
            if (resign)
            {
                Trace.WriteLine("Removing existing signatures");
                dsManager.RemoveAllSignatures();
            }

            // Parts are listed before Sign runs, so signature parts that Sign creates are not in
            // the list.
            List<Uri> partsToSign = new List<Uri>();
            foreach (PackagePart p in package.GetParts())
                partsToSign.Add(p.Uri);

            Trace.WriteLine("Signing parts: " + partsToSign.Count);
            // Signs the listed parts with the chosen certificate; an exception here reaches
            // SignPackage, which returns -5.
            dsManager.Sign(partsToSign, m_SigningCertificate);

            GC.KeepAlive(this);
            return 0;
	    }









	    /// <summary>
	    /// Opens the package read-only and verifies each signature in turn. It returns -4 when the
	    /// package cannot be opened, -8 when it is unsigned or has no signatures, and -5 on an
	    /// exception. Otherwise it returns 0 even when a signature fails, so the verdict has to be
	    /// read from GetSignatureValid.
	    /// </summary>
	    public unsafe int ValidatePackageSignature(char * zfilename)
	    {

            String filename = new string(zfilename);

            ZipPackage package = null;

            // Read-only access is enough here, because verifying does not change the package.
            try
            {
                Trace.WriteLine("ValidatePackageSignature, opening package");
                package = (ZipPackage)Package.Open(filename, FileMode.Open, FileAccess.Read);
                if (package == null)
                {
                    return -4;
                }
            }
            catch (Exception)
            {
                return -4;
            }

            try
            {
                PackageDigitalSignatureManager dsManager = new PackageDigitalSignatureManager(package);
                Trace.WriteLine("Checking if signed");
                // An unsigned package returns -8 at once and leaves m_signatureValid as it was
                // before.
                bool isSigned = dsManager.IsSigned;

                if (!isSigned)
                {
                    package.Close();
                    GC.KeepAlive(this);
                    return -8;
                }

                Trace.WriteLine("Getting signature");
                ReadOnlyCollection<PackageDigitalSignature> signatures = dsManager.Signatures;

                // The loop stops at the first failed signature. m_signatureValid ends true only if
                // every signature checked verified: with three signatures where the second fails,
                // it ends false and the third is never checked.
                if (signatures != null && signatures.Count > 0)
                {
                    foreach (PackageDigitalSignature signature in signatures)
                    {
                        Trace.WriteLine("Verifying signature");
                        // Verify compares the stored digests with the current part contents, so a
                        // part edited after signing makes it fail.
                        if (signature.Verify() != VerifyResult.Success)
                        {
                            Trace.WriteLine("Verify signature FAILED!");
				            m_signatureValid = false;
                            }
                        else
                        {
				            m_signatureValid = true;
                        }

                        // The loop stops at the first failure so that a later good signature
                        // cannot set the verdict back to true.
                        if (m_signatureValid == false)
                            break;
				    } // foreach (PackageDigitalSignature signature in signatures)

                    Trace.WriteLine("Validation done, closing package");
		            package.Close();

		            Trace.WriteLine("All OK, returning");
		            GC.KeepAlive(this);
		            // 0 here means verification ran to the end, not that it succeeded.
		            return 0;
	    } // if (signatures != null && signatures.Count > 0)
	    else
	    {
		    package.Close();
            GC.KeepAlive(this);	
	        return -8;
	    }
	} // try
	catch(Exception)
	{
		package.Close();
		Trace.WriteLine("Error");
        GC.KeepAlive(this);
	    return -5;
	}


	    }

	    /// <summary>
	    /// Shows the standard certificate dialog with no owner window; a null certificate returns
	    /// -4 and shows nothing.
	    /// </summary>
	    public int DisplayCertificate(X509Certificate2 cert)
	    {

	    Trace.WriteLine("Displaying certificate");

	    if (cert != null)
	    {
		    X509Certificate2UI.DisplayCertificate(cert);
            GC.KeepAlive(this);
		    return 0;
	    }
	    else
		    return -4;
	    }

	    /// <summary>
	    /// Shows the signer certificate recorded by an earlier GetCertificate call, owned by the
	    /// given native window; -4 when none is recorded.
	    /// </summary>
	    public unsafe int DisplayExistingCertificate(HWND__ * parentHwnd)
	    {

	    Trace.WriteLine("Displaying certificate");

	    if (m_Certificate != null)
	    {
		    // The native HWND pointer is wrapped as an IntPtr so the dialog opens modal to the
		    // caller's window.
		    IntPtr handle = new IntPtr((void*)parentHwnd);
		    X509Certificate2UI.DisplayCertificate(m_Certificate, handle);
            GC.KeepAlive(this);

		    return 0;
	    }
	    else
		    return -4;
	    }


	    /// <summary>
	    /// Verifies every signature in the package and records, for the signature last examined,
	    /// its signer certificate, the signer's display name and the chain validation result. It
	    /// returns 0, or -7 once a signature failed digest verification; -4 when the package cannot
	    /// be opened, -8 when it is unsigned, -3 when there are no signatures, and -5 on an
	    /// exception.
	    /// </summary>
	    public unsafe int GetCertificate(char * zfilename)
	    {
	    int hr = 0;

            String filename = new string(zfilename);

            ZipPackage package = null;

            try
            {
                Trace.WriteLine("GetCertificate, opening package");
                package = (ZipPackage)Package.Open(filename, FileMode.Open, FileAccess.Read);
                if (package == null)
                {
                    Trace.WriteLine("ZipPackage returned null");
                    return -4;
                }
            }
            catch (Exception e)
            {
                if (package != null)
                {
                    Trace.WriteLine("ZipPackage exception: closing package");
                    package.Close();
                }
                Trace.WriteLine("ZipPackage exception {0}", e.Message);
                return -4;
            }

            // The total part count is taken once, before any signature is checked, for the tamper
            // check below.
            int totalParts = 0;



            foreach (PackagePart p in package.GetParts())
                ++totalParts;

            try
            {
                // When the package is unsigned, this path clears both the verdict and the stored
                // certificate, so values from an earlier package do not linger.
                PackageDigitalSignatureManager dsManager = new PackageDigitalSignatureManager(package);
                Trace.WriteLine("Checking if signed");
                bool isSigned = dsManager.IsSigned;

                if (!isSigned)
                {
                    package.Close();
                    m_signatureValid = false;
                    m_Certificate = null;
                    GC.KeepAlive(this);
                    return -8;
                }

                Trace.WriteLine("Getting signature");
                ReadOnlyCollection<PackageDigitalSignature> signatures = dsManager.Signatures;

                // For each signature the steps run in a fixed order: verify, check the part count,
                // record the signer, validate its chain, then stop if the verdict is false. A
                // failing signature therefore still has its certificate recorded before the loop
                // ends.
                if (signatures != null && signatures.Count > 0)
                {
                    foreach (PackageDigitalSignature signature in signatures)
                    {
                        Trace.WriteLine("Verifying signature");
                        if (signature.Verify() != VerifyResult.Success)
                        {
                            Trace.WriteLine("Verify signature FAILED!");

                            // hr becomes -7 only for a failed digest verification; a failed
                            // part-count check sets the verdict to false but leaves hr at 0.
                            hr = -7;
                            m_signatureValid = false;
                        }
                        else
                        {
                            m_signatureValid = true;
                        }

                        // see if the file has been changed
                        if (m_signatureValid == true)
                        {
                            int signedParts = signature.SignedParts.Count;

                            Trace.WriteLine("Checking part count: total=" + totalParts);
                            // The check allows up to five extra unsigned parts. With 20 signed
                            // parts, a total of 25 passes, while 26 makes the signature invalid.
                            Trace.WriteLine("Checking part count: signed=" + signedParts);

                            // How many parts were added since signing?  Since there are some [content types
                            // and special parts added since signing (thumbnails, relationships... ), be
                            // somewhat lenient.
                            if (totalParts > (signedParts + 5))
                                m_signatureValid = false;
                        }

                        Trace.WriteLine("Getting certificate");

                        // Signer is cast with as, so a signer that is not an X509Certificate2
                        // gives null and takes the -3 branch below.
                        this.m_Certificate = signature.Signer as X509Certificate2;

                        if (this.m_Certificate != null)
                        {
                            // SimpleName without issuer gives the subject's display name, for
                            // example its common name.
                            m_subjectName = m_Certificate.GetNameInfo(X509NameType.SimpleName, false);

                            Trace.WriteLine("Verifying certificate");

                            // VerifyCertificate returns the X509ChainStatusFlags of the signer's
                            // chain as a boxed Enum; NoError means no flag is set.
                            Enum validationFlags = PackageDigitalSignatureManager.VerifyCertificate(m_Certificate);

                            // Any flag set is turned into this class's own bit layout, which
                            // _processValidationErrorFlag also stores in m_validationFlag.
                            if (!validationFlags.Equals(X509ChainStatusFlags.NoError))
                            {
                                Trace.WriteLine("Got Validation, ERROR, calling processValidationErrotFlag");
                                m_validationFlag = _processValidationErrorFlag(validationFlags);
                            }
                            else
                            {
                                Trace.WriteLine("Everything OK!");
                                m_validationFlag = 0;
                            }

                        } // if (this.m_Certificate != null)
                        else
                        {
                            // -3 marks a signer that could not be read as an X509 certificate;
                            // m_Certificate is null in this case.
                            m_validationFlag = -3;
                        }

                        // After a break, m_Certificate and m_validationFlag describe the failing
                        // signature; with no failure, they describe the last one.
                        if (m_signatureValid == false)
                            break;

                     } // foreach (PackageDigitalSignature signature in signatures)

                    Trace.WriteLine("Done, closing package");
                    package.Close();

                    Trace.WriteLine("Returning");
                    GC.KeepAlive(this);
                    // hr is 0 or -7 here; the other results are read from the accessors.
                    return hr;
	            } // if (signatures != null && signatures.Count > 0)
                else
                {
                    package.Close();
                    GC.KeepAlive(this);
                    // An empty signature list returns -3, while the unsigned branch above returns
                    // -8.
                    return -3;
                }
		    } // try
		    catch(Exception e)
		    {
			    package.Close();
			    Trace.WriteLine("Error getting signature/certificate: " + e.Message);
			    m_validationFlag = -7;
			    m_signatureValid = false;
	            GC.KeepAlive(this);
			    return -5;
		    }
	    }

	    /// <summary>
	    /// Returns the value last stored by GetCertificate or _processValidationErrorFlag; it is 0
	    /// before either has run.
	    /// </summary>
	    public int GetValidationFlag()
	    {
            return this.m_validationFlag;
	    }

	    /// <summary>
	    /// True once GetCertificate has recorded a signer certificate that is not null.
	    /// </summary>
	    public bool CheckCertificateExists()
	    {
            return m_Certificate != null;
	    }


	    /// <summary>
	    /// Verdict from the last ValidatePackageSignature or GetCertificate run, or the value last
	    /// given to SetSignatureValid.
	    /// </summary>
	    public bool GetSignatureValid()
	    {
		    return this.m_signatureValid;
	    }

	    /// <summary>
	    /// Overwrites the stored verdict with no check; the next validation run replaces it again.
	    /// </summary>
	    public void SetSignatureValid(bool bSignatureValid)
	    {
		    this.m_signatureValid = bSignatureValid;

	    }



	    /// <summary>
	    /// Opens the package read-only and shows one certificate dialog for each signature's
	    /// signer, in order, each modal to the caller's window. It returns 0 after all dialogs
	    /// close, -3 when there are no signatures, -4 when the package cannot be opened, and -5 on
	    /// an exception.
	    /// </summary>
	    public unsafe int DisplayPackageCertificate(char * zfilename, HWND__ * parentHwnd)
	    {

            String filename = new string(zfilename);

            ZipPackage package = null;

            try
            {
                Trace.WriteLine("DisplayPackageCertificate, opening package");
                package = (ZipPackage)Package.Open(filename, FileMode.Open, FileAccess.Read);
                if (package == null)
                {
                    Trace.WriteLine("ZipPackage returned -1");
                    return -4;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("ZipPackage exception {0}", e.Message);
                return -4;
            }

            try
            {
                PackageDigitalSignatureManager dsManager = new PackageDigitalSignatureManager(package);

                ReadOnlyCollection<PackageDigitalSignature> signatures = dsManager.Signatures;

                // Unlike the methods above, this does not check IsSigned first; an unsigned
                // package gives an empty list and returns -3.
                if (signatures != null && signatures.Count > 0)
                {
                    Trace.WriteLine("Iterating signatures (should be only 1)");
                    // Each dialog blocks until the user closes it, so a package with two
                    // signatures shows two dialogs one after the other.
                    foreach (PackageDigitalSignature signature in signatures)
                    {
                        Trace.WriteLine("Displaying certificate");

                        // A signer that is not an X509Certificate2 comes through as null here, and
                        // the call below then throws; the catch returns -5.
                        X509Certificate2 certificate = signature.Signer as X509Certificate2;

                        IntPtr handle = new IntPtr((void*)parentHwnd);

                        X509Certificate2UI.DisplayCertificate(certificate, handle);

                     } // foreach (PackageDigitalSignature signature in signatures)

                    Trace.WriteLine("Done, closing package");
                    package.Close();

                    Trace.WriteLine("Returning");
                    GC.KeepAlive(this);
                    return 0;
	            } // if (signatures != null && signatures.Count > 0)
                else
                {
                    package.Close();
                    GC.KeepAlive(this);
                    return -3;
                }
	        } // try
	        catch(Exception)
	        {
                package.Close();
                Trace.WriteLine("Error");
                GC.KeepAlive(this);
                return -5;
	        }
	    }

	    /// <summary>
	    /// Lets the user pick a signing certificate and returns it, storing it as the signing
	    /// certificate as well. The status goes through pError: 0 when one is picked, -1 when the
	    /// dialog returns nothing, -3 when no certificate qualifies, -4 when the store cannot be
	    /// opened, and -5 on an exception. pError must point to writable memory.
	    /// </summary>
	    public unsafe X509Certificate2 CertSelect(int *pError, HWND__ * parentHwnd)
	    {


            X509Certificate2 certSelected = null;


            // The current user's personal store holds the certificates that may have private keys
            // for signing.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            try
            {
                // OpenExistingOnly keeps a missing store from being created; failing to open it
                // returns -4.
                store.Open(OpenFlags.OpenExistingOnly);
            }
            catch(Exception)
            {
                Console.WriteLine("Could not open MY certificate store.");
                *pError = -4;
                return null;
            }
	        try
	        {

                X509Certificate2Collection certCollection = store.Certificates;
                if (certCollection != null && certCollection.Count > 0) {
                   DateTime dt = DateTime.Now;
                   // FindByTimeValid keeps only certificates valid at this moment; validOnly false
                   // skips chain trust checks at this step.
                   X509Certificate2Collection timeValidCollection = certCollection.Find(X509FindType.FindByTimeValid, dt, false);

                   if (timeValidCollection != null && timeValidCollection.Count > 0) {

                    Trace.WriteLine("Checking certificates for private key");
                    X509Certificate2Collection checkedCollection = new X509Certificate2Collection();
                    // Only certificates with a private key can sign, so all others are left out of
                    // the picker.
                    foreach(X509Certificate2 cert in timeValidCollection)
                    {
                        if(cert.HasPrivateKey == true)
                        {
                            Trace.WriteLine("Adding certificate to checkedCollection");
                            checkedCollection.Add(cert);
                        }

                    }//for each(X509Certificate2 cert in timeValidCollection)

                    // If nothing is left after both filters, the result is -3, the same as an
                    // empty store.
                    if (checkedCollection.Count == 0)
                    {
                        Trace.WriteLine("No valid checked certificates");
                        *pError = -3;
                        store.Close();
                        GC.KeepAlive(this);
                        return null;
                    }

		            IntPtr handle = new IntPtr((void*)parentHwnd);

		                // The single-select picker uses the title and message from the constructor
		                // or Init, and its owner is the caller's window.
		                X509Certificate2Collection selectedCollection = X509Certificate2UI.SelectFromCollection(checkedCollection, m_title, m_msg, X509SelectionFlag.SingleSelection, handle);

		                // Only the first certificate in the returned collection is used; with
		                // SingleSelection there is at most one.
		                if (selectedCollection != null && selectedCollection.Count > 0) 
		                {
                       Console.WriteLine("Number of certificates: {0}{1}",
                        selectedCollection.Count, Environment.NewLine);
                       // The loop stops after one item, so both the return value and
                       // m_SigningCertificate get the same certificate.
                       foreach(X509Certificate2 x509 in selectedCollection)
                           {
                           certSelected = x509;
                           m_SigningCertificate = certSelected;
                           break;
                           }
		               store.Close();
                        *pError = 0;
                        GC.KeepAlive(this);
		               return certSelected;
		               }
                        *pError = -1;
                        store.Close();
                        GC.KeepAlive(this);
                        return null;
               } // if (timeValidCollection != null && timeValidCollection.Count > 0)
               else {
                        *pError = -3;
                        store.Close();
                        GC.KeepAlive(this);
                        return null;
            }//else
            } // if (certCollection != null && certCollection.Count > 0)
            else {
                    *pError = -3;
                    store.Close();
                    GC.KeepAlive(this);
                    return null;
            }//else
            } // try
            catch(Exception)
            {
                store.Close();
                Trace.WriteLine("Error");
                *pError = -5;
                GC.KeepAlive(this);
                return null;
            }
	    }


	    /// <summary>
	    /// Uses the same filters and picker as CertSelect, but only stores the choice in
	    /// m_SigningCertificate and returns a status: 0 when one is picked, -1 when the dialog
	    /// returns nothing, -3 when none qualify, -4 when the store cannot be opened, -5 on an
	    /// exception. SignAllParts calls it when no signing certificate is set yet.
	    /// </summary>
	    public unsafe int CertSelectAndStore(HWND__ * parentHwnd)
	    {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            try
            {
                store.Open(OpenFlags.OpenExistingOnly);
            }
            catch(Exception)
            {
                Console.WriteLine("Could not open MY certificate store.");
                return -4;
            }
	        try
	        {
                X509Certificate2Collection certCollection = store.Certificates;
                if (certCollection != null && certCollection.Count > 0) {
                   DateTime dt = DateTime.Now;
                   X509Certificate2Collection timeValidCollection = certCollection.Find(X509FindType.FindByTimeValid, dt, false);

                   if (timeValidCollection != null && timeValidCollection.Count > 0) {

                    Trace.WriteLine("Checking certificates for private key");
                    X509Certificate2Collection checkedCollection = new X509Certificate2Collection();
                    foreach(X509Certificate2 cert in timeValidCollection)
                    {
                        if(cert.HasPrivateKey == true)
                        {
                            Trace.WriteLine("Adding certificate to checkedCollection");
                            checkedCollection.Add(cert);
                        }

                    }//for each(X509Certificate2 cert in timeValidCollection)

                    if (checkedCollection.Count == 0)
                    {
                        Trace.WriteLine("No valid checked certificates");
                        store.Close();
                        GC.KeepAlive(this);
                        return -3;
                    }

		            IntPtr handle = new IntPtr((void*)parentHwnd);

		            // If the dialog returns nothing, m_SigningCertificate keeps its earlier value
		            // and -1 is returned.
		            X509Certificate2Collection selectedCollection = X509Certificate2UI.SelectFromCollection(checkedCollection, m_title, m_msg, X509SelectionFlag.SingleSelection, handle);

		            if (selectedCollection != null && selectedCollection.Count > 0) 
		               {
                       Console.WriteLine("Number of certificates: {0}{1}",
                        selectedCollection.Count, Environment.NewLine);
                       // Only the first selected certificate is stored.
                       foreach(X509Certificate2 x509 in selectedCollection)
                           {
                           m_SigningCertificate = x509;
                           break;
                           }
		               store.Close();
                    GC.KeepAlive(this);
		               return 0;
		               }
                    store.Close();
                    GC.KeepAlive(this);
                    return -1;
               } // if (timeValidCollection != null && timeValidCollection.Count > 0)
               else {
                        store.Close();
                    GC.KeepAlive(this);
                        return -3;
            }//else
            } // if (certCollection != null && certCollection.Count > 0)
            else {
                        store.Close();
                    GC.KeepAlive(this);
                        return -3;
            }//else
            } // try
            catch(Exception)
            {
                store.Close();
                Trace.WriteLine("Error");
                GC.KeepAlive(this);
                return -5;
            }
	    }



	    /// <summary>
	    /// Returns the number of certificates in the current user's personal store, with no filter
	    /// on time or private key. An open failure or an exception both return 0, the same as an
	    /// empty store.
	    /// </summary>
	    public int CertCheck()
	    {

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            try
            {
                store.Open(OpenFlags.OpenExistingOnly);
            }
            catch(Exception)
            {
                Console.WriteLine("Exception opening X509Store (My store).");
                // A store that cannot be opened is reported as 0, the same result as a store with
                // no certificates.
                return 0;
            }

	        try
	        {
                X509Certificate2Collection certCollection = store.Certificates;

                int certCount;

                // A null or empty collection both count as 0.
                if (certCollection != null && certCollection.Count > 0)
                    certCount = certCollection.Count;
                else
                    certCount = 0;

    	        store.Close();
                GC.KeepAlive(this);
                return certCount;
                 } // try
                catch(Exception)
                {
                    store.Close();
                    GC.KeepAlive(this);
                    return 0;
                }

	    }










	    /// <summary>
	    /// Turns the chain status flags into a compact int mask, one bit per status, from 1 for
	    /// UntrustedRoot up to 2097152 for NoIssuanceChainPolicy. It stores the mask in
	    /// m_validationFlag and returns it. For example, UntrustedRoot with Revoked gives 1 | 16 =
	    /// 17. Status flags not tested below add nothing to the mask.
	    /// </summary>
	    public int _processValidationErrorFlag(Enum flags)
	    {

		    int validationResultFlags = 0;
		    // The cast assumes the boxed Enum is an X509ChainStatusFlags value, as
		    // VerifyCertificate returns it.
		    X509ChainStatusFlags verifiedFlags = (X509ChainStatusFlags) flags;

		    // Each test is independent, so any mix of statuses adds up bit by bit and the order of
		    // the tests does not change the result.
		    if ((verifiedFlags & X509ChainStatusFlags.UntrustedRoot)!=0)  
		    {
			    Trace.WriteLine("Untrusted root");
			    validationResultFlags |= 1;
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.PartialChain) != 0)
		    {
			    Trace.WriteLine("Partial chain");
			    validationResultFlags |= 2;
		    }
		    if((verifiedFlags & X509ChainStatusFlags.NotTimeValid) != 0)
		    {
			    validationResultFlags |= 4;
			    Trace.WriteLine("NotTimeValid");
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.NotTimeNested) !=0 )
		    {
			    validationResultFlags |= 8;
			    Trace.WriteLine("NotTimeNested");
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.Revoked) != 0)
		    {
			    validationResultFlags |= 16;
			    Trace.WriteLine("Revoked");
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.NotSignatureValid) != 0)
		    {
			    validationResultFlags |= 32;
			    Trace.WriteLine("NotSignatureValid");
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.NotValidForUsage) != 0)
		    {
			    validationResultFlags |= 64;
			    Trace.WriteLine("NotValidForUsage");
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.RevocationStatusUnknown) != 0)
		    {
			    validationResultFlags |= 128;
			    Trace.WriteLine("RevocationStatusUnknown");
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.Cyclic) != 0)
		    {
			    validationResultFlags |= 256;
			    Trace.WriteLine("Cyclic");
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.InvalidExtension) != 0)
		    {
			    validationResultFlags |= 512;
			    Trace.WriteLine("InvalidExtension");
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.InvalidPolicyConstraints) != 0)
		    {
			    validationResultFlags |= 1024;
			    Trace.WriteLine("InvalidPolicyConstraints");
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.InvalidBasicConstraints) != 0)
		    {
			    validationResultFlags |= 2048;
			    Trace.WriteLine("InvalidBasicConstraints");
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.InvalidNameConstraints) != 0)
		    {
			    validationResultFlags |= 4096;
			    Trace.WriteLine("InvalidNameConstraints");
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.HasNotSupportedNameConstraint) != 0)
		    {
			    validationResultFlags |= 8192;
			    Trace.WriteLine("HasNotSupportedNameConstraint");
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.HasNotDefinedNameConstraint) != 0)
		    {
			    validationResultFlags |= 16384;
			    Trace.WriteLine("HasNotDefinedNameConstraint");
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.HasNotPermittedNameConstraint) != 0)
		    {
			    validationResultFlags |= 32768;
			    Trace.WriteLine("HasNotPermittedNameConstraint");
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.HasExcludedNameConstraint) != 0)
		    {
			    validationResultFlags |= 65536;
			    Trace.WriteLine("HasExcludedNameConstraint");
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.CtlNotTimeValid) != 0)
		    {
			    validationResultFlags |= 131072;
			    Trace.WriteLine("CtlNotTimeValid");
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.CtlNotSignatureValid) != 0)
		    {
			    validationResultFlags |= 262144;
			    Trace.WriteLine("CtlNotSignatureValid");
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.CtlNotValidForUsage) != 0)
		    {
			    validationResultFlags |= 524288;
			    Trace.WriteLine("CtlNotValidForUsage");
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.OfflineRevocation) != 0)
		    {
			    validationResultFlags |= 1048576;
			    Trace.WriteLine("OfflineRevocation");
		    }
		    if ((verifiedFlags & X509ChainStatusFlags.NoIssuanceChainPolicy) != 0)
		    {
			    validationResultFlags |= 2097152;
			    Trace.WriteLine("NoIssuanceChainPolicy");
		    }

            // This stores the same value the caller assigns, so the mask is kept even if the
            // return value is ignored.
            this.m_validationFlag = validationResultFlags;
            return validationResultFlags;

	    }

        /// <summary>
        /// The trace listener is removed only on the explicit Dispose path; the flag false does
        /// nothing here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
	     {
	     if (disposing) {
			Trace.WriteLine("Disposing ...");
			RemoveTraceListener();
		        }
	     }

     /// <summary>
     /// Removes this instance's trace listener and tells the GC that no finalizer needs to run.
     /// </summary>
     public void Dispose() {
		    Dispose(true);
		    // SuppressFinalize has an effect only if a finalizer is declared for this type.
		    System.GC.SuppressFinalize(this);
		   GC.KeepAlive(this);	   
		    }


        }



namespace DigitalSignatureWrapper
{
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

    /// <summary>
    /// Serializable, so the exception can cross remoting or application domain boundaries; that is
    /// why it has the protected deserialization constructor below.
    /// </summary>
    [Serializable()]
    internal class ModuleLoadException : System.Exception
	{
        /// <summary>
        /// Message text for a failure that happens while an earlier load failure is being handled.
        /// </summary>
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

        protected ModuleLoadException 
          (SerializationInfo info, StreamingContext context) 
          : base(info, context)
        { }

        public ModuleLoadException(string message, 
                                    Exception innerException) : base(message, innerException)
        {
        }
        public ModuleLoadException(string message) : base(message)
        {
        }
    }
}


namespace DigitalSignatureWrapper
{
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

    [Serializable()]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// A second exception, raised while handling the primary one, kept apart from
        /// InnerException; it is serialized under the key NestedException.
        /// </summary>
        private Exception _nestedException;


        /// <summary>
        /// Verbatim template filled by ToString: type name, message, then the primary and nested
        /// exceptions in their own marked blocks.
        /// </summary>
        private const string formatString = @"
{0}: {1}
--- Start of primary exception ---
{2}
--- End of primary exception ---

--- Start of nested exception ---
{3}
--- End of nested exception ---
";

        protected ModuleLoadExceptionHandlerException
          (SerializationInfo info, StreamingContext context)
          : base(info, context)
        {
            // Restores the nested exception saved by GetObjectData under the same key; the key
            // strings in both methods must stay the same.
            _nestedException 
                      = (Exception) info.GetValue("NestedException", typeof(Exception));
        }

        /// <summary>
        /// innerException is the primary failure and goes to the base class; nestedException is the
        /// later one and is kept only here.
        /// </summary>
        public ModuleLoadExceptionHandlerException(string message, 
                                                   Exception innerException, 
                                                   Exception nestedException)
          : base(message, innerException)
        {
            this._nestedException = nestedException;
        }
        
        
        /// <summary>
        /// Read/write, so a handler can attach the nested failure after the exception is built.
        /// </summary>
        public Exception NestedException
        {
            get
            {
                return this._nestedException;
            }
            set
            {
                this._nestedException = value;
            }
        }


        // Summary:
        //     Returns a string representation of the current exception.
        //
        // Returns:
        //     A string representation of the current exception.
        public override string ToString()
        {
            // Null inner or nested exceptions become empty blocks in the output, so formatting
            // never needs a null check.
            string deeperMsg;
            string nestedStack;

            if (this.InnerException != null)
                deeperMsg = this.InnerException.ToString();
            else
                deeperMsg = String.Empty;

            if (this._nestedException != null)
                nestedStack = this._nestedException.ToString();
            else
                nestedStack = String.Empty;

            // The type, the message (empty when null), and the full ToString of both exceptions,
            // stack traces included, fill placeholders 0 to 3.
            return String.Format(formatString, GetType(), 
                                               Message ?? String.Empty,
                                               deeperMsg ?? String.Empty,
                                               nestedStack ?? String.Empty);
        }


        /// <summary>
        /// The link demand requires the serialization formatter permission from direct callers that
        /// ask for the object's data.
        /// </summary>
        [System.Security.SecurityCritical]
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // The base fields are written first, then the nested exception under the key the
            // deserialization constructor reads.
            info.AddValue("NestedException", _nestedException, typeof(Exception));
        }
    }  // class ModuleLoadExceptionHandlerException
} // namespace DigitalSignatureWrapper
