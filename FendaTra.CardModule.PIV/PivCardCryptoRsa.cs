/*
 * Encrypts a message with an RSA public key given as a modulus, through a named key container in
 * the Windows CSP. Encrypt creates the container, imports the modulus with a fixed exponent,
 * encrypts, and then deletes the container.
 */
using System;
using System.Security.Cryptography;


namespace FendaTra.CardModule.PIV
{
    class PivCardCryptoRsa
    {
        public byte[] Encrypt(byte[] message, byte[] publicKey)
        {
            byte[] finalData = null;
            try
            {
                // The container is created just before encryption and removed just after it.
                string containerName = "FendaTra_KeyContainer_PIV";
                RSAPersistKeyInCSP(containerName);
                finalData = RSAEncrypt(message, containerName, publicKey, false);
                RSADeleteKeyInCSP(containerName);
            }
            catch (System.ArgumentNullException)
            {
            }

            return finalData;
        }

        /// <summary>
        /// With DoOAEPPadding false, the .NET provider applies PKCS#1 v1.5 padding. An import or
        /// encryption failure returns null.
        /// </summary>
        public byte[] RSAEncrypt(byte[] DataToEncrypt, string ContainerName, byte[] publicKey, bool DoOAEPPadding)
        {
            try
            {
                CspParameters cp = new CspParameters();
                cp.KeyContainerName = ContainerName;
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cp);

                byte[] exponent = { 0x01, 0x00, 0x01 };

                RSAParameters rsaKeyInfo = new RSAParameters();

                // RSAParameters takes the modulus as big-endian bytes, and importing replaces the
                // container's key for this provider.
                rsaKeyInfo.Modulus = publicKey;
                rsaKeyInfo.Exponent = exponent;
                rsa.ImportParameters(rsaKeyInfo);

                byte[] encryptedData = rsa.Encrypt(DataToEncrypt, DoOAEPPadding);

                if (encryptedData == null)
                {
                    return null;
                }

                return encryptedData;
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// Constructing the provider with a container name opens that container, or creates it if
        /// it does not exist.
        /// </summary>
        public void RSAPersistKeyInCSP(string ContainerName)
        {
            try
            {
                CspParameters cp = new CspParameters();
                cp.KeyContainerName = ContainerName;
                cp.ProviderType = 1;
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cp);
            }
            catch (CryptographicException)
            {
            }

        }

        public void RSADeleteKeyInCSP(string ContainerName)
        {
            try
            {
                CspParameters cp = new CspParameters();
                cp.KeyContainerName = ContainerName;
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cp);
                // Turning off persistence before calling Clear removes the key container from the
                // CSP.
                rsa.PersistKeyInCsp = false;
                
                rsa.Clear();
            }
            catch (CryptographicException)
            {
            }

        }
    }

   
}
