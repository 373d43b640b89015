/*
 * Signs a file with a PIV smart card and verifies the resulting detached signature file without
 * the card, for callers that read returned strings as wide strings. SignWithCard and
 * FindReadersWithPiv first call BuildBridge so that dependent assemblies resolve from libPath,
 * then use one shared NorteVelCardBridge. Signing runs a fixed chain of card checks inside a card
 * transaction and hands the signature, GUID and certificate to NorteVelFile, which builds the
 * tagged block that VerifyDetached later parses. Failures are recorded in the static plsError
 * state, which getLastError formats for the caller.
 */
namespace IxlaVio
{
    using System;
    using Subsembly.SmartCard;
    using X509Cert2 = System.Security.Cryptography.X509Certificates.X509Certificate2;
    using CSP = System.Security.Cryptography;
    using System.Runtime.InteropServices;
    using System.Reflection;


    /// <summary>
    /// Result codes kept in plsError; SUCCESS is 0 and every failure code falls between 1000 and
    /// 1013.
    /// </summary>
    public enum PLS_ERROR
    {
        SUCCESS = 0,
        GENERAL_ERROR = 1000,
        NO_SMARTCARD_API = 1001,
        NO_CONNECTION = 1002,
        NO_READER = 1003,
        NO_CARD = 1004,
        WARNING = 1005,
        WRONG_CARD = 1006,
        WRONG_CARD_DATA = 1007,
        WRONG_PARAMETER = 1008,
        WRONG_PIN = 1009,
        WRONG_READER = 1010,
        FILE_ACCESS = 1011,
        SIGNATURE_GENERATION = 1012,
        SIGNATURE_VERIFICATION = 1013
    };

    public class NorteVel
    {
        /// <summary>
        /// Holds the last reader list produced by FindReadersWithPiv, which is also its return
        /// value.
        /// </summary>
        static string readers = "";
        /// <summary>
        /// VerifyDetached rejects any signature block whose VERSION item is not exactly this
        /// string.
        /// </summary>
        public static string FILE_VERSION = "100";
        public static string BELRETIX = "1.0.19.701 (Win32)";
        private static bool isInitialized = false;
        private static string libPath = "";
        /// <summary>
        /// The two-character string made of two double quotes, returned in place of an empty reader
        /// list.
        /// </summary>
        private static string EMPTY_READER_LIST = "\"\"";

        /// <summary>
        /// Created on first use and then shared, so the preferred reader and any open transaction
        /// carry over between calls.
        /// </summary>
        private static NorteVelCardBridge cardBridge = null;

        private static NorteVelCardBridge GetBridge()
        {
            if (cardBridge == null)
            {
                cardBridge = new NorteVelCardBridge();
            }
            return cardBridge;
        }

        /*
         * @return string   guid of signer
         */
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static string SignWithCard(string readerName, string pin, string inputFilePath, string outputFilePath, Boolean encapsulateData)
        {
            plsDebug.WriteLine("SignWithCard: START");
            // The error state is reset first, so a code left from an earlier call cannot reach
            // this call's catch block and be reported again.
            plsError.Clear();
            string cardGUID = "";

            // Must come before GetBridge, so the assembly resolver is registered before the card
            // bridge is built.
            BuildBridge();
            NorteVelCardBridge cardBridge = GetBridge();
            cardBridge.SetPreferredReader(readerName);
            plsDebug.WriteLine("Set preferredreader to " + readerName);

            string strSignature = "";
            string strPkCertificate = "";
            try 
            {
                if (cardBridge.IsCardConnected() == false)
                {
                    plsError.Set(PLS_ERROR.NO_CARD, "no card inserted");
                    throw new Exception(plsError.GetMessage());
                }

                plsDebug.WriteLine("OK-found card in reader");

                // The bridge may be connected to a different reader than the one asked for, and
                // signing on that card is refused.
                if (cardBridge.GetReaderName() != readerName)
                {
                    plsError.Set(PLS_ERROR.WRONG_READER, "preferred reader does not match current reader");
                    throw new Exception(plsError.GetMessage());
                }

                plsDebug.WriteLine("OK-reader name match");

                if (cardBridge.SelectPiv(true) == false)
                {
                    plsError.Set(PLS_ERROR.WRONG_CARD, "can't select PIV applet");
                    throw new Exception(plsError.GetMessage());
                }

                plsDebug.WriteLine("OK-PIV applet setected");

                // Every step from here to the file write runs inside this transaction; the finally
                // block closes it.
                if (cardBridge.BeginTransaction() == false)
                {
                    plsError.Set(PLS_ERROR.GENERAL_ERROR, "can't start card transction");
                    throw new Exception(plsError.GetMessage());
                }

                plsDebug.WriteLine("OK-begin card transaction (starts exclusive card access sequence)");

                // The GUID is both the success result and a field of the signature block, so an
                // empty one ends signing.
                cardGUID = cardBridge.GetGuid();
                if (cardGUID == null || cardGUID == "")
                {
                    plsError.Set(PLS_ERROR.WRONG_CARD_DATA, "GUID can't be read");
                    throw new Exception(plsError.GetMessage());
                }
                plsDebug.WriteLine("OK-read card ID data " + cardGUID);


                if (cardBridge.VerifyPIN(pin) == false)
                {
                    // keeps the code VerifyPIN set (WRONG_PIN, WRONG_PARAMETER, ...)
                    plsError.Set(plsError.GetCode(), "invalid PIN");
                    throw new Exception(plsError.GetMessage());
                }
                plsDebug.WriteLine("OK-PIN verified");

                // Sign receives the input path rather than file contents, and an empty result
                // means no signature was produced.
                strSignature = cardBridge.Sign(inputFilePath);
                if (strSignature == "")
                {
                    plsError.Set(PLS_ERROR.SIGNATURE_GENERATION, "empty signature field");
                    throw new Exception(plsError.GetMessage());
                }
                plsDebug.WriteLine("OK-card signed data with private key");

                // The certificate is stored in the block as PUBSK, and VerifyDetached later checks
                // the signature against it.
                strPkCertificate = cardBridge.GetDigitalSignatureCertificate();
                if (strPkCertificate == "")
                {
                    plsError.Set(PLS_ERROR.SIGNATURE_GENERATION, "can't extract X509 digital signature key ");
                    throw new Exception(plsError.GetMessage());
                }
                plsDebug.WriteLine("OK-read certificate stored on card");

                NorteVelFile plsFile = new NorteVelFile();
                // WriteSignatureBlockToFile sets FILE_ACCESS when it fails, so the generic message
                // below is used only if no message was recorded.
                if (plsFile.WriteSignatureBlockToFile(outputFilePath, plsFile.GenerateSignatureBlock(strSignature, cardGUID, strPkCertificate)) == false)
                {
                    if (plsError.GetMessage().Length == 0)
                    {
                        plsError.Set(PLS_ERROR.SIGNATURE_GENERATION, "SignWithCard() - can't sign file.");
                    }
                    throw new Exception(plsError.GetMessage());
                }
                plsDebug.WriteLine("OK-created signature file. " + outputFilePath);
            }
            catch (Exception ex)
            {
                // Exceptions thrown above already carry a code; only unexpected exceptions from
                // the bridge or file code are mapped to GENERAL_ERROR.
                if (plsError.GetCode() == PLS_ERROR.SUCCESS)
                {
                    plsError.Set(PLS_ERROR.GENERAL_ERROR, ex.Message);
                }
                // Any failure returns an empty GUID, and the cause is read through getLastError;
                // no exception leaves this method.
                cardGUID = "";
            }
            finally
            {
                // Runs whether signing succeeded or not, so a failed step never leaves the card
                // held by an open transaction.
                if (cardBridge.IsPendingTransaction())
                {
                    plsDebug.WriteLine("OK-ending card transaction (end of starts exclusive card access sequence)");
                    cardBridge.EndTransaction();
                }
            }

            plsDebug.WriteLine("SignWithCard: END");
            return cardGUID;
        }

        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static string FindReadersWithPiv()
        {
            plsError.Clear();
            plsDebug.WriteLine("FindReadersWithPiv: START");

            BuildBridge();
            NorteVelCardBridge cardBridge = GetBridge();
            // An empty string means no reader holding a card was found.
            readers = cardBridge.GetAllReadersWithCard();
            if (readers == "")
            {
                readers = EMPTY_READER_LIST;
                plsError.Set(PLS_ERROR.NO_READER, "no reader");
                return readers;
            }
            plsDebug.WriteLine("OK-found readers: " + readers);

            // The card check uses the bridge's current connection, so a found reader list is still
            // replaced by the empty list when that card is missing or not valid.
            if (cardBridge.IsCardConnected())
            {
                if (cardBridge.IsValidCard())
                {
                    plsDebug.WriteLine("PIV card inserted");

                }
                else
                {
                    readers = EMPTY_READER_LIST;
                    plsError.Set(PLS_ERROR.NO_READER, "no reader, no or wrong card");
                }

            }
            else
            {
                readers = EMPTY_READER_LIST;
                plsError.Set(PLS_ERROR.NO_CARD, "no card inserted");
            }

            plsDebug.WriteLine("FindReadersWithPiv: END");
            return readers;
        }

        /// <summary>
        /// Unlike SignWithCard, this method reports every failure by throwing after setting
        /// plsError, and returns nothing on success.
        /// </summary>
        public static void VerifyDetached(string cmsSignatureFilePath, string contentFilePath)
        {
            plsError.Clear();

            NorteVelFile plsFile = new NorteVelFile();
            string signatureData = plsFile.GetSignatureBlockFromFile(cmsSignatureFilePath);

            if (signatureData == "")
            {
                plsError.Set(PLS_ERROR.SIGNATURE_VERIFICATION, "can't read signature from signature file");
                throw new Exception(plsError.GetMessage());
            }

            // For example, a block containing [VERSION]100[/VERSION] passes, while a missing tag
            // gives "" and fails.
            string fileVersion = plsFile.ExtractDataItem(signatureData, "VERSION");
            if (fileVersion != FILE_VERSION)
            {
                plsError.Set(PLS_ERROR.SIGNATURE_VERIFICATION, "unsupported version");
                throw new Exception(plsError.GetMessage());
            }

            string signature = plsFile.ExtractDataItem(signatureData, "SIGNATURE");
            string guid = plsFile.ExtractDataItem(signatureData, "GUID");
            string publicKeyCertificate = plsFile.ExtractDataItem(signatureData, "PUBSK");
            // A missing tag makes ExtractDataItem return "", so any absent field is treated as an
            // incomplete block.
            if (signature == "" || guid == "" || publicKeyCertificate == "")
            {
                plsError.Set(PLS_ERROR.SIGNATURE_VERIFICATION, "incomplete signature block");
                throw new Exception(plsError.GetMessage());
            }

            if (plsFile.VerifySignatureOffCard(contentFilePath, signature, publicKeyCertificate) == false)
            {
                // VerifySignatureOffCard normally records its own message, and this default covers
                // a false result without one.
                if (plsError.GetMessage() == "")
                {
                    plsError.Set(PLS_ERROR.SIGNATURE_VERIFICATION, "invalid input parameters or wrong signature");
                }
                throw new Exception(plsError.GetMessage());
            }

            plsDebug.WriteLine("GUID=" + guid);
            plsDebug.WriteLine("OK-signature verified");
        }

        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static string getLastError()
        {
            // Returns "" when nothing failed; otherwise, for example, "Error: WRONG_PIN - invalid
            // PIN".
            PLS_ERROR errNumber = plsError.GetCode();
            if (errNumber == PLS_ERROR.SUCCESS)
            {
                return "";
            }

            return string.Format("Error: {0} - {1}", errNumber.ToString(), plsError.GetMessage());
        }

        /// <summary>
        /// Serves AssemblyResolve by loading a missing dependency from libPath, but only when the
        /// executing assembly references it by that simple name.
        /// </summary>
        static Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            plsDebug.WriteLine("MyResolveEventHandler - START");
            Assembly MyAssembly, objExecutingAssembly;
            string strTempAssmbPath = "";

            objExecutingAssembly = Assembly.GetExecutingAssembly();

            AssemblyName[] arrReferencedAssmbNames = objExecutingAssembly.GetReferencedAssemblies();

            foreach (AssemblyName strAssmbName in arrReferencedAssmbNames)
            {
                if (strAssmbName.FullName.Substring(0, strAssmbName.FullName.IndexOf(",")) == args.Name.Substring(0, args.Name.IndexOf(",")))
                {
                    // With libPath "C:\app\bin\" and request "Foo, ...", this yields
                    // "C:\app\bin\Foo.dll".
                    strTempAssmbPath = libPath + args.Name.Substring(0, args.Name.IndexOf(",")) + ".dll";
                    plsDebug.WriteLine("libpath: " + strTempAssmbPath);
                    break;
                }

            }

            if (strTempAssmbPath == "")
            {
                // Returning null leaves resolution of unreferenced assemblies to the runtime's
                // normal failure.
                return null;
            }

            MyAssembly = Assembly.LoadFrom(strTempAssmbPath);
            plsDebug.WriteLine("MyResolveEventHandler loaded from " + strTempAssmbPath + " - END");
            return MyAssembly;
        }

        static void ExtendApplicationProbingPath()
        {

            // Creates a temporary domain whose base is a subfolder of the current base, logs both
            // bases and unloads it again.
            AppDomain current = AppDomain.CurrentDomain;
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = current.SetupInformation.ApplicationBase + @"MyAppSubfolder\";
            AppDomain domain = AppDomain.CreateDomain(@"MyDomain", null, setup);
            plsDebug.WriteLine(string.Format("Application base of {0}:\r\n\t{1}", current.FriendlyName, current.SetupInformation.ApplicationBase));
            plsDebug.WriteLine(string.Format("Application base of {0}:\r\n\t{1}", domain.FriendlyName, domain.SetupInformation.ApplicationBase));
            AppDomain.Unload(domain);
        }

        /// <summary>
        /// With the default libDir "bin" and base directory "C:\app\", libPath becomes
        /// "C:\app\bin\".
        /// </summary>
        static void BuildBridge(string libDir = "bin")
        {
            plsDebug.WriteLine("BuildBridge - START" );
            try
            {
                // The guard ensures the resolver is added and libPath set only once per process,
                // so later calls with another libDir have no effect.
                if (isInitialized == false)
                {
                    plsDebug.SetTrace(true);


                    AppDomain currentDomain = AppDomain.CurrentDomain;
                    string currentBaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

                    plsDebug.WriteLine("base dir: " + currentBaseDirectory );

                    plsDebug.WriteLine(currentBaseDirectory);
                    // A libDir containing a colon is taken as an absolute path and used as given,
                    // so it needs its own trailing backslash for the file names built in
                    // MyResolveEventHandler.
                    if ((libDir == null) || (libDir == ""))
                    {
                        // use default directory, if "" or null
                        libPath = currentBaseDirectory;
                    }
                    else if (libDir.Contains(@":"))
                    {
                        // use absolute path, if colon is found
                        libPath = libDir; 
                    }
                    else
                    {
                        // use relative path
                        libPath = currentBaseDirectory + libDir + @"\";
                    }
                    plsDebug.WriteLine("Will also load assemblies from " + libPath);

                    currentDomain.AssemblyResolve += new ResolveEventHandler(MyResolveEventHandler);  // add handler

                    // Set only after the handler is attached, so an exception before this point
                    // lets the next call try again.
                    isInitialized = true;
                }
            }
            catch(Exception ex)
            {
                // Registration failure is only logged, and callers go on to use the bridge anyway.
                plsDebug.WriteLine("ERROR: can't register AssemblyRessolve. " + ex.Message);
            }

            plsDebug.WriteLine("using smartcard.dll SmartCard API (professional) rev. 30AUG2018");
            plsDebug.WriteLine("using cardModule.piv.dll FendaTra.CardModule.PIV rev. 18NOV2016");
            plsDebug.WriteLine("BuildBridge - END");
        }
    }

}
