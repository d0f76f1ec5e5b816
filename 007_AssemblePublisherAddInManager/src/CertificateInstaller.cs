using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace Assemble.Publisher.AddInManager
{
    /// <summary>
    /// Adds the embedded code-signing certificate to the local machine's Trusted Publishers store
    /// so the host can load the signed add-in without prompting.
    /// </summary>
    public class CertificateInstaller
    {
        /// <summary>
        /// Any failure is swallowed, so a missing resource, missing rights or a store error leaves
        /// the machine unchanged and the caller sees no error.
        /// </summary>
        public static void Install()
        {
            try
            {
                // This temp path is only deleted here and never written, so the step just clears a
                // stale file of that name.
                var path = Path.GetTempPath() + Path.DirectorySeparatorChar + "IxviLinSha256.cer";

                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                X509Certificate2 cert = null;

                // Get the name for the embedded certificate.
                var resourceName = "Assemble.Publisher.AddInManager.Content.IxviLinSha256.cer";

                // Read the embedded resource stream.
                using (var certificateResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    // Read all of the bytes to an array.
                    using (var memoryStream = new MemoryStream())
                    {
                        // A missing resource gives a null stream, which throws here and ends in
                        // the silent catch.
                        certificateResourceStream.CopyTo(memoryStream);

                        // Initialize the X509 certificate using the array of bytes.
                        cert = new X509Certificate2(memoryStream.ToArray());
                    }
                }

                // Accesses the Trusted Publisher certificate store in the local machine.
                var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);

                // Opens the certificate store with the flag to allow us to write to the store.
                store.Open(OpenFlags.ReadWrite);

                // Determined if a cert with the same thumbprint exist, we don't want to overwrite it.
                var certCollection = store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, true);

                // If the certificate does not exist, it adds the certificate to the certificate store.
                if (certCollection.Count == 0)
                {
                    // Only added when no certificate with the same thumbprint is already present,
                    // so running this again never creates a duplicate.
                    store.Add(cert);
                }

                // Closes the certificate store.
                store.Close();
            }
            catch
            {
                // Don't want to block the install up.
            }
        }
    }
}
