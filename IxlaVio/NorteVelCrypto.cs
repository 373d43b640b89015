namespace IxlaVio
{
  using System.Text;
  using System.IO;
  using System;
  using System.Security.Cryptography;
  using System.Security.Cryptography.X509Certificates;
  using Subsembly.SmartCard;

  /// <summary>
  /// Signs and verifies with SHA1 hashes, passing the SHA1 OID in m_oidHash. A signature from Sign
  /// verifies only through the Verify overloads, which hash the text the same way; VerifySignature
  /// hashes file bytes instead.
  /// </summary>
  public class NorteVelCrypto
  {
    /// <summary>
    /// LoadCertificate resets this to false and does not set it to true.
    /// </summary>
    public bool m_isReady;

    /// <summary>
    /// Searches the current user's personal store. The subject match is a substring test, and the
    /// serial number must equal SerialNumber exactly, as a case-sensitive hex string. With no
    /// match, the result is null and GENERAL_ERROR is set.
    /// </summary>
    public RSACryptoServiceProvider LoadCertificate(
      string certSubject, string certSerialNumber)
    {
      int index = 0;
      m_isReady = false;

      RSACryptoServiceProvider RSA = null;

      // Get certificate for digital signature.
      X509Store certStore = new X509Store(
        StoreName.My, StoreLocation.CurrentUser);
      certStore.Open(OpenFlags.ReadOnly);

      plsDebug.WriteLine("Current user cert store:");
      {
        X509Certificate2 x509;
        X509Certificate2Enumerator x509Collection =
          certStore.Certificates.GetEnumerator();
        while (x509Collection.MoveNext())
        {
          x509 = x509Collection.Current;
          // Counts every certificate examined, starting at 1, and is used only in the log line.
          index++;
          Console.WriteLine("processing cert, serial number " + x509.SerialNumber);

          if (x509.Subject.Contains(certSubject) 
            && certSerialNumber == x509.SerialNumber)
          {
            Console.WriteLine(
              $"found cert #{index}: {x509.Subject}");

            Console.WriteLine("cert serial #: " + x509.SerialNumber);
            Console.WriteLine("algo parameter :" + x509.GetKeyAlgorithmParametersString());
            plsDebug.WriteLine("raw cert data: " + CardHex.FromByteArray(
              x509.GetRawCertData()));

            // A matching certificate without a private key gives null here, yet the loop still
            // stops, so later certificates are not tried. A key that is not an
            // RSACryptoServiceProvider makes the cast throw.
            RSA = (RSACryptoServiceProvider)x509.PrivateKey;
            break;
          }
        }  // while certs
      }
      certStore.Close();

      if (RSA == null)
      {
        plsError.Set(PLS_ERROR.GENERAL_ERROR, "Host certificate container: No matching cert was found");
      }

      return RSA;
    }  // end funct LoadCertificate()

    public byte[] HashFromByteArray(byte[] data)
    {
      SHA1Managed sha = new SHA1Managed();
      byte[] hash = sha.ComputeHash(data);
      return hash;
    }

    public byte[] HashFromFile(string file)
    {
      using (var stream = File.OpenRead(file))
      {
        SHA1Managed sha = new SHA1Managed();
        var hash = sha.ComputeHash(stream);
        plsDebug.WriteLine(
          $"HashFromFile(): hash: {CardHex.FromByteArray(hash)} file: {file}");
        return hash;
      }
    } // end HashFromFile

    public byte[] HashFromString(string data)
    {
      byte[] plainText = Encoding.UTF8.GetBytes(data);

      SHA1 sha1 = SHA1.Create();
      byte[] hashValue = sha1.ComputeHash(plainText);
      return hashValue;
    } // end HashFromString

    /// <summary>
    /// A null provider returns null without setting plsError. The signed value is the SHA1 of the
    /// text's UTF-8 bytes.
    /// </summary>
    public byte[] Sign(RSACryptoServiceProvider csp, string text)
    {
      if (csp == null) return null;

      plsDebug.WriteLine(
        "Input data: " + text);
      byte[] hash = HashFromString(text);
      plsDebug.WriteLine(
        "Sha1 Hash: " + CardHex.FromByteArray(hash));
      // SignHash expects a hash whose length fits the OID, which is 20 bytes for SHA1.
      byte[] signature = csp.SignHash(hash, m_oidHash);
      plsDebug.WriteLine(
        "Digital Signature: " + CardHex.FromByteArray(signature));
      return signature;
    }  // end funct Sign


    /// <summary>
    /// In all three overloads any exception, such as an unreadable certificate, a non-RSA key or a
    /// malformed signature, returns false. It is logged only, and plsError is left as it was. No
    /// chain is built here.
    /// </summary>
    public bool Verify(string text, byte[] signature, string certPath)
    {
      bool valid = false;
      try
      {
        X509Certificate2 xdigCertificate = new X509Certificate2(certPath);
        RSACryptoServiceProvider cspPublicKey = (RSACryptoServiceProvider)
          xdigCertificate.PublicKey.Key;

        plsDebug.WriteLine("serialnumber: " + xdigCertificate.SerialNumber);
        plsDebug.WriteLine("  raw data: " + CardHex.FromByteArray(xdigCertificate.RawData));

        byte[] hash = HashFromString(text);

        valid = cspPublicKey.VerifyHash(hash, m_oidHash, signature);
      }
      catch (Exception ex)
      {
        plsDebug.WriteLine("ERROR: Verify failed: " + ex.Message);
        return false;
      }
      return valid;
    } // end Verify(text, hexsig, certpath)

    public bool Verify(string text, byte[] signature, X509Certificate2 cert)
    {
      bool valid = false;
      try
      {
        RSACryptoServiceProvider cspPublicKey = (RSACryptoServiceProvider)
          cert.PublicKey.Key;
        byte[] hash = HashFromString(text);

        valid = cspPublicKey.VerifyHash(hash, m_oidHash, signature);
      }
      catch (Exception ex)
      {
        plsDebug.WriteLine("ERROR: Verify failed: " + ex.Message);
        return false;
      }
      return valid;
    } // end Verify(text, hexsig, cert as object)

    public bool Verify(string text, byte[] signature, byte[] certificate)
    {
      bool valid = false;
      try
      {
        X509Certificate2 xdigCertificate = new X509Certificate2(certificate);
        RSACryptoServiceProvider cspPublicKey = (RSACryptoServiceProvider)
          xdigCertificate.PublicKey.Key;
        byte[] hash = HashFromString(text);

        valid = cspPublicKey.VerifyHash(hash, m_oidHash, signature);
      }
      catch (Exception ex)
      {
        plsDebug.WriteLine("ERROR: Verify failed: " + ex.Message);
        return false;
      }
      return valid;
    } // end Verify(text, hexsig, certificate as byte-array)

    public bool VerifySignature(string fileName, byte[] signature, byte[] certificate)
    {
      // Clearing first means a false result always leaves a code saying why:
      // CERT_VERIFICATION_FAILED for the chain, SIGNATURE_VERIFICATION for a mismatch or an
      // exception.
      plsError.Clear();

      bool valid = false;
      try
      {
        X509Certificate2 xdigCertificate = new X509Certificate2(certificate);
        // The certificate comes with the signature, so it must chain to a trusted authority
        // within its validity period, unless certificate failures are ignored.
        if (!NorteVel.IGNORE_CERTIFICATE_FAILURES)
        {
          X509Chain chain = new X509Chain();
          // Revocation is not checked, so a revoked certificate passes as long as its chain
          // builds.
          chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
          if (!chain.Build(xdigCertificate))
          {
            plsError.Set(PLS_ERROR.CERT_VERIFICATION_FAILED, "signing certificate is not valid");
            return false;
          }
        }
        RSACryptoServiceProvider cspPublicKey = (RSACryptoServiceProvider)
          xdigCertificate.PublicKey.Key;
        byte[] hash = HashFromFile(fileName);

        valid = cspPublicKey.VerifyHash(hash, m_oidHash, signature);

        if (!valid)
        {
          plsError.Set(PLS_ERROR.SIGNATURE_VERIFICATION, "hash/signature mismatch");
          return false;
        }

      }
      catch (Exception ex)
      {
        plsError.Set(PLS_ERROR.SIGNATURE_VERIFICATION,"Verify failed: " + ex.Message);
        return false;
      }

      plsDebug.WriteLine("OK-matching signature");
      return valid;
    } // end Verify(file, bytes[] signature, bytes[] certificate)

    /// <summary>
    /// A field initializer, so the OID is set before any method can run.
    /// </summary>
    private string m_oidHash = CryptoConfig.MapNameToOID("SHA1");

  }  // end class NorteVelCrypto
} // end namespace IxlaVio
