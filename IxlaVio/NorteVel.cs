using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json;
using Subsembly.SmartCard;
using IxlaVio.Logic;
using IxlaVio.Model;
using IxlaVio.Util;

namespace IxlaVio
{
    // WARNING: Make sure to update the BELRETIX string before each release build.
    public class NorteVel
    {
        /***********************************************************************
         * CONSTANTS
         ***********************************************************************/
        public static int VERSION = 1;
        public static string BELRETIX = "1.0.20.521 (Win32)";

        /***********************************************************************
         * Public variables
         ***********************************************************************/
        public static bool MAKE_ALL_PCSC_READERS_AVAILABLE = true;
        /// <summary>
        /// These public fields are mutable statics shared by every caller in the process; a change
        /// applies to all later operations.
        /// </summary>
        public static int CARD_NOT_READY_RETRIES = 5;
        public static bool TRACING = true;
        public static int TRANSACTION_WAIT_TIMEOUT = 5000;
        /// <summary>
        /// Changed at run time through SetIgnoreCertificateFailures().
        /// </summary>
        public static bool IGNORE_CERTIFICATE_FAILURES = false;

        /***********************************************************************
         * Member variables
         ***********************************************************************/
        private static CardStatusChangedCallback _pfnCardStatusChanged = null;
        private static PLLogWriterCallback _pfnLogWriterCallback = null;

        /***********************************************************************
         * Constructor
         ***********************************************************************/
        static NorteVel()
        {
            // Registered in the static constructor, so the resolver is hooked before the first
            // public method of NorteVel runs.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.AppDomain_AssemblyResolve);
        }


        /***********************************************************************
         * PUBLIC METHODS
         **********************************************************************/

        /// <summary>
        /// Synchronous operation that will attempt to sign the provided print
        /// job using the specified reader.  Details about the reader are 
        /// available by scanning the readers.
        ///    
        /// Calling applications SHOULD wrap this call in a Barrier; a nice option
        /// is shown below, using BarrierCapsule:
        /// 
        ///     var capsule = BarrierCapsule.CreateInstance();
        ///     capsule.Add(4);
        ///     Thread th = new Thread(() =>
        ///     {
        ///         capsule.Run<string>(delegate ()
        ///         {
        ///             ...NorteVel method call...               
        ///         });
        ///     });
        ///     th.Start();
        /// 
        ///     while (capsule.HasTimeoutExpired() == false)
        ///     {
        ///         Thread.Sleep(100);
        ///
        ///         if (capsule.Result is string)
        ///         {
        ///             Console.WriteLine("Result: " + (string)capsule.Result);
        ///             break;
        ///         }
        /// 
        /// </summary>
        /// <param name="readerName">Will sign using a smart card in this specific reader (as returned by FindReadersWithPiv())</param>
        /// <param name="pin">The user's PIN code is required.  It is not stored by the runtimes and is never persisted to disk.</param>
        /// <param name="inputFilePath">The full path to the print job file that is to be signed (input).</param>
        /// <param name="outputFilePath">The signature file that is produced.  Make sure the application has privileges to write to this file.</param>
        /// <param name="encapsulateData">Not used; the signature file always holds only the signature block.</param>
        /// <returns>The GUID of the card used for signing, which is also written into the signature file.  If this method fails this method returns an empty string.  Call getLastError() to get the latest error description.</returns>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static string SignWithCard(
            [MarshalAs(UnmanagedType.LPWStr)] string readerName, 
            [MarshalAs(UnmanagedType.LPWStr)] string pin, 
            [MarshalAs(UnmanagedType.LPWStr)] string inputFilePath, 
            [MarshalAs(UnmanagedType.LPWStr)] string outputFilePath, 
            bool encapsulateData)
        {
            // The trace scope logs entry on construction and exit on Dispose. The using block
            // covers every return path, including the error paths.
            using (new plsTrace())
            {
                // Initial checks
                plsError.Clear();

                // Default return values
                string inputFileGuid = string.Empty;
                // Stays empty unless SignFile() returns. Any exception before that goes to a catch
                // block, which discards it.
                string signature = string.Empty;

                // No exception leaves this method. Every failure becomes an empty return value,
                // and the code and message are stored for getLastError().
                try
                {
                    plsDebug.Debug($"Starting to sign job '{inputFilePath}'...");

                    // Retrieve the info for the specified reader
                    ReaderInfo readerInfo = NorteVelRuntime.Instance.ReaderStateManager.GetReader(readerName);
                    // An unknown reader name fails here, before any lock or card access, with
                    // NO_READER.
                    if (readerInfo == null)
                        throw new plsException(PLS_ERROR.NO_READER, Properties.Resources.IDS_READER_NOT_FOUND);

                    // Abort if a cancellation was requested
                    NorteVelRuntime.Instance.GetReaderCancellationToken(readerName).ThrowIfCancellationRequested();

                    // Lock this reader...
                    lock (NorteVelRuntime.Instance.GetReaderLock(readerName))
                    {
                        // Abort if a cancellation was requested
                        NorteVelRuntime.Instance.GetReaderCancellationToken(readerName).ThrowIfCancellationRequested();

                        // Get the needed CardTerminalSlot object, which comes from SmartCard.dll...
                        plsDebug.Trace($"Retrieving CardTerminalSlot for reader '{readerName}'...");
                        // The slot is fetched inside the reader lock, so no refresh of the same
                        // reader can run while it is in use.
                        CardTerminalSlot slot = NorteVelRuntime.Instance.CardBridge.GetCardTerminalSlot(readerName);

                        // Abort if a cancellation was requested
                        NorteVelRuntime.Instance.GetReaderCancellationToken(readerName).ThrowIfCancellationRequested();

                        // ...and create the ReaderOperations object using the CardTerminalSlot
                        plsDebug.Trace($"Creating ReaderOperations for reader '{readerName}'...");
                        // The cancellation token is checked again between every card step below. A
                        // cancel stops the sequence at the next step boundary, as an
                        // OperationCanceledException that the general catch reports as
                        // SIGNATURE_GENERATION.
                        using (ReaderOperations operations = new ReaderOperations(
                            slot, readerInfo.Card, 
                            NorteVelRuntime.Instance.GetReaderCancellationToken(readerName)))
                        {
                            // The GUID comes from the ReaderInfo held by the state manager, not
                            // from the card during this call. It is reset to empty on any failure
                            // below.
                            inputFileGuid = readerInfo.Card.Guid;

                            // Abort if a cancellation was requested
                            NorteVelRuntime.Instance.GetReaderCancellationToken(readerName).ThrowIfCancellationRequested();

                            // The applet is selected before the transaction begins. Keep this
                            // order when changing the card steps.
                            operations.SelectPivApplet(true);

                            // Abort if a cancellation was requested
                            NorteVelRuntime.Instance.GetReaderCancellationToken(readerName).ThrowIfCancellationRequested();

                            // Every step after BeginTransaction() sits in the try, so the finally
                            // always ends the transaction, even when the PIN is rejected or
                            // signing throws.
                            operations.BeginTransaction();
                            try
                            {
                                // Abort if a cancellation was requested
                                NorteVelRuntime.Instance.GetReaderCancellationToken(readerName).ThrowIfCancellationRequested();

                                // PIN verification and signing run in the same transaction, one
                                // after the other. Moving either out of it, or reordering them,
                                // changes what the card sees.
                                operations.VerifyPIN(pin);

                                // Abort if a cancellation was requested
                                NorteVelRuntime.Instance.GetReaderCancellationToken(readerName).ThrowIfCancellationRequested();

                                // ****************************************************************************
                                // WARNING : Changes to the following line MUST be sync'ed with Android source 
                                //           where the user's PIN is handled.  Do not allow a user's PIN to 
                                //           stay in memory any longer than how absolutely needed.  Our Android 
                                //           work makes sure to zero out the PIN as soon as it is no longer needed.
                                signature = operations.SignFile(inputFilePath);
                                // ****************************************************************************
                            }
                            finally
                            {
                                // Runs after both success and failure. Any exception from
                                // VerifyPIN or SignFile still propagates after this call.
                                operations.EndTransaction();
                            }   // perform a pure endTransaction() no matter what
                        }   // using()
                    } // lock()

                    // Now write the detached signature file and additional metadata
                    string signaturePublicKeyHex = CardHex.FromByteArray(readerInfo.Card.SignatureCert.RawData);
                    // The signature file is written after the lock is released and the transaction
                    // has ended, so slow disk I/O does not hold the reader. A missing signature
                    // certificate fails here and is reported as SIGNATURE_GENERATION.
                    NorteVelFile signerFile = new NorteVelFile();
                    var newContent = signerFile.GenerateSignatureBlock(signature, inputFileGuid, signaturePublicKeyHex);
                    // A failure writing the output file still counts as a failed signing. The GUID
                    // is cleared even though the card already produced a signature.
                    signerFile.WriteSignatureBlockToFile(outputFilePath, newContent);
                    plsDebug.Debug($"OK-created signature file. {outputFilePath}");

                    plsDebug.Info($"Successfully signed job '{inputFilePath}' with '{readerName}'");
                }
                catch (plsException ex)
                {
                    plsDebug.Error(ex.Message);

                    // A plsException keeps its own error code. Any other exception falls into the
                    // next catch and is reported as SIGNATURE_GENERATION.
                    plsError.Set(ex.ErrorCode, ex.Message);
                    inputFileGuid = string.Empty;
                }
                catch (Exception ex)
                {
                    plsDebug.Error($"SignWithCard(): Unexpected exception: {ex.Message}");

                    plsError.Set(PLS_ERROR.SIGNATURE_GENERATION, ex.Message);
                    inputFileGuid = string.Empty;
                }

                plsDebug.Debug($"SignWithCard() returning '{inputFileGuid}'");
                return inputFileGuid;
            }   // Trace
        }


        /// <summary>
        /// Synchronous call that returns a serialized array of the ReaderInfo objects for the known readers/cards on this computer.
        /// </summary>
        /// <returns>JSON string of readers or empty string if an error occurred; call getLastError() to pull latest error details. Use the 'name' value with the SignWithCard command to submit jobs for signing.</returns>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static string FindReadersWithPiv()
        {
            using (new plsTrace())
            {
                // Initial checks
                plsError.Clear();

                // Default return values
                string retVal = string.Empty;

                // An empty string means failure. A successful call with no readers returns "[]",
                // so callers can tell the two cases apart.
                try
                {
                    // Using ReaderInfo objects for better coding/reporting.
                    var readers = NorteVelRuntime.Instance.ReaderStateManager.GetReaders();

                    // ...and then serialize the list to pass back to the caller
                    retVal = JsonConvert.SerializeObject(readers);
                    // The full reader list, including each card's details, is written to the debug
                    // log.
                    plsDebug.Debug($"OK-Found readers: {retVal}");
                }
                catch (plsException ex)
                {
                    plsDebug.Error(ex.Message);
                    plsError.Set(ex.ErrorCode, ex.Message);
                    retVal = string.Empty;
                }
                catch (Exception ex)
                {
                    plsDebug.Error($"FindReadersWithPiv(): Unexpected exception: {ex.Message}");

                    // Failures other than plsException are reported as GENERAL_ERROR.
                    plsError.Set(PLS_ERROR.GENERAL_ERROR, ex.Message);
                    retVal = string.Empty;
                }

                plsDebug.Debug($"FindReadersWithPiv() returning '{retVal}'");
                return retVal;
            }   // Trace
        }


        /// <summary>
        /// Synchronous call that asks the underlying NorteVelRuntime to rescan all readers to see if any are new, offline, or are now online.
        /// </summary>
        /// <param name="onlyReadersWithError">If true then only readers that had previous maintenance/lookup errors will be retried.</param>
        /// <returns>Returns no values as this is just a prod to the runtime to rescan readers.</returns>
        public static void RefreshReadersWithPiv([MarshalAs(UnmanagedType.Bool)] bool onlyReadersWithError)
        {
            using (new plsTrace())
            {
                plsError.Clear();

                try
                {
                    // See if the caller wants to refresh all readers or only readers that had defects
                    if (onlyReadersWithError)
                    {
                        // Only readers whose Error text is non-empty are selected. A reader that
                        // fails again keeps a non-empty Error, so it is picked up by the next call
                        // too.
                        var readersInError = NorteVelRuntime.Instance.ReaderStateManager.GetReaders(x => !(string.IsNullOrEmpty(x.Error)));
                        foreach (ReaderInfo readerInfo in readersInError)
                        {
                            // Lock this reader...
                            lock (NorteVelRuntime.Instance.GetReaderLock(readerInfo.Name))
                            {
                                // Each reader has its own try block, so one failing card does not
                                // stop the refresh of the others. Failures go only into that
                                // reader's Error, not into getLastError().
                                try
                                {
                                    // Abort if a cancellation was requested
                                    NorteVelRuntime.Instance.GetReaderCancellationToken(readerInfo.Name).ThrowIfCancellationRequested();

                                    // Update state to "in refresh" and fire event
                                    readerInfo.Error = Properties.Resources.IDS_CARD_INITIALIZATION_IN_PROGRESS;
                                    // The in-progress marker is stored and announced before the
                                    // slow card read, so listeners can show it while the refresh
                                    // runs. The callback is queued on the thread pool, so it does
                                    // not run while this lock is held.
                                    NorteVelRuntime.Instance.ReaderStateManager.AddOrUpdateReader(readerInfo);
                                    NorteVel.InvokeCardStatusChangedCallbackOnThreadPool();

                                    // Abort if a cancellation was requested
                                    NorteVelRuntime.Instance.GetReaderCancellationToken(readerInfo.Name).ThrowIfCancellationRequested();

                                    // Discover the card's properties
                                    NorteVelRuntime.Instance.CardBridge.RetrieveCardInfo(readerInfo.Name, false);
                                }
                                catch (plsException ex)
                                {
                                    plsDebug.Error($"Unable to refresh card: {ex.Message}");

                                    // The failure message replaces the in-progress marker. A
                                    // failed reader must never be left looking busy.
                                    readerInfo.Error = ex.Message;
                                    NorteVelRuntime.Instance.ReaderStateManager.AddOrUpdateReader(readerInfo);
                                }
                                catch (Exception ex)
                                {
                                    plsDebug.Error($"Unable to refresh card: {ex.Message}");

                                    readerInfo.Error = ex.Message;
                                    NorteVelRuntime.Instance.ReaderStateManager.AddOrUpdateReader(readerInfo);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Touch the main list to make the guts start rescanning all readers in the system
                        NorteVelRuntime.Reinitialize();
                    }
                }
                catch (Exception ex)
                {
                    plsDebug.Error($"RefreshReadersWithPiv(): Unexpected exception: {ex.Message}");

                    plsError.Set(PLS_ERROR.GENERAL_ERROR, ex.Message);
                }
            }   // Trace
        }


        /// <summary>
        /// Synchronous call that asks the underlying NorteVelRuntime to rescan user information from actively-known cards.
        /// </summary>
        /// <param name="readerName">If empty string then this method will rescan user's info from ALL cards.  Otherwise just rescan that specific reader/card.</param>
        /// <returns>Returns no values as this is just a prod to the runtime to rescan readers.</returns>
        public static void RefreshUserInfo([MarshalAs(UnmanagedType.LPWStr)] string readerName)
        {
            using (new plsTrace())
            {
                plsError.Clear();

                try
                {
                    // See if the caller is asking for a specific reader or all readers
                    List<ReaderInfo> readers = new List<ReaderInfo>();
                    // A null or empty name refreshes every reader. An unknown name refreshes
                    // nothing and sets no error.
                    if (!(string.IsNullOrEmpty(readerName)))
                    {
                        plsDebug.Trace($"Retrieving ReaderInfo for reader '{readerName}'...");
                        ReaderInfo readerInfo = NorteVelRuntime.Instance.ReaderStateManager.GetReader(readerName);
                        if (readerInfo != null)
                            readers.Add(readerInfo);
                    }
                    else
                    {
                        readers.AddRange(NorteVelRuntime.Instance.ReaderStateManager.GetReaders());
                    }

                    foreach (var readerInfo in readers)
                    {
                        // Lock this reader...
                        lock (NorteVelRuntime.Instance.GetReaderLock(readerInfo.Name))
                        {
                            // Each reader has its own try block, so one failure does not stop the
                            // loop. The error is stored on that reader, not in getLastError().
                            try
                            {
                                // Abort if a cancellation was requested
                                NorteVelRuntime.Instance.GetReaderCancellationToken(readerInfo.Name).ThrowIfCancellationRequested();

                                // Re-extract user info from the PIV authentication cert
                                readerInfo.Card.Users = ReaderOperations.RetrieveUserInfo(readerInfo.Card.PivAuthCert, NorteVelRuntime.Instance.GetReaderCancellationToken(readerInfo.Name));

                                // Abort if a cancellation was requested
                                NorteVelRuntime.Instance.GetReaderCancellationToken(readerInfo.Name).ThrowIfCancellationRequested();

                                // Success clears any earlier error, which also removes the reader
                                // from the onlyReadersWithError refresh set.
                                readerInfo.Error = string.Empty;

                                // Update the reader manager
                                plsDebug.Trace($"Updating ReaderInfo object for reader '{readerInfo.Name}'...");
                                NorteVelRuntime.Instance.ReaderStateManager.AddOrUpdateReader(readerInfo);
                            }
                            catch (plsException ex)
                            {
                                plsDebug.Error($"Unable to refresh user info for reader '{readerInfo.Name}': {ex.Message}");
                                readerInfo.Error = ex.Message;
                                NorteVelRuntime.Instance.ReaderStateManager.AddOrUpdateReader(readerInfo);
                            }
                            catch (Exception ex)
                            {
                                plsDebug.Error($"Unable to refresh user info for reader '{readerInfo.Name}': {ex.Message}");
                                readerInfo.Error = ex.Message;
                                NorteVelRuntime.Instance.ReaderStateManager.AddOrUpdateReader(readerInfo);
                            }
                        }
                    }   // foreach
                }
                catch (plsException ex)
                {
                    plsDebug.Error(ex.Message);
                    plsError.Set(ex.ErrorCode, ex.Message);
                }
                catch (Exception ex)
                {
                    plsDebug.Error($"RefreshUserInfo(): Unexpected exception: {ex.Message}");

                    plsError.Set(PLS_ERROR.GENERAL_ERROR, ex.Message);
                }
                finally
                {
                    // The status callback fires on every call, including failures and cases where
                    // no reader was refreshed.
                    NorteVel.InvokeCardStatusChangedCallbackOnThreadPool();
                }
            }   // Trace
        }


        /// <summary>
        /// Synchronous method that will evaluate the signature block found in the
        /// cmsSignatureFilePath and check it against contentFilePath using the
        /// public key stored in that block.
        ///    
        /// This method is deprecated; use VerifySignature() instead.
        ///    
        /// Calling applications SHOULD wrap this call in a Barrier; a nice option
        /// is shown below, using BarrierCapsule:
        /// 
        ///     var capsule = BarrierCapsule.CreateInstance();
        ///     capsule.Add(4);
        ///     Thread th = new Thread(() =>
        ///     {
        ///         capsule.Run<string>(delegate ()
        ///         {
        ///             ...NorteVel method call...               
        ///         });
        ///     });
        ///     th.Start();
        /// 
        ///     while (capsule.HasTimeoutExpired() == false)
        ///     {
        ///         Thread.Sleep(100);
        ///
        ///         if (capsule.Result is string)
        ///         {
        ///             Console.WriteLine("Result: " + (string)capsule.Result);
        ///             break;
        ///         }
        /// 
        /// </summary>
        /// <param name="cmsSignatureFilePath">Full path to the signature file</param>
        /// <param name="contentFilePath">Full path to original content that was signed</param>
        [Obsolete("New applications should use VerifySignature() instead")]
        public static void VerifyDetached([MarshalAs(UnmanagedType.LPWStr)] string cmsSignatureFilePath, [MarshalAs(UnmanagedType.LPWStr)] string contentFilePath)
        {
            // The int result is discarded here. Callers of this method must read
            // GetLastErrorCode() to learn whether the signature is valid.
            VerifySignature(cmsSignatureFilePath, contentFilePath);
        }


        /// <summary>
        /// Synchronous method that will evaluate the signature block found in the
        /// cmsSignatureFilePath and check it against contentFilePath using the
        /// public key stored in that block.
        ///    
        /// Calling applications SHOULD wrap this call in a Barrier; a nice option
        /// is shown below, using BarrierCapsule:
        /// 
        ///     var capsule = BarrierCapsule.CreateInstance();
        ///     capsule.Add(4);
        ///     Thread th = new Thread(() =>
        ///     {
        ///         capsule.Run<string>(delegate ()
        ///         {
        ///             ...NorteVel method call...               
        ///         });
        ///     });
        ///     th.Start();
        /// 
        ///     while (capsule.HasTimeoutExpired() == false)
        ///     {
        ///         Thread.Sleep(100);
        ///
        ///         if (capsule.Result is string)
        ///         {
        ///             Console.WriteLine("Result: " + (string)capsule.Result);
        ///             break;
        ///         }
        /// 
        /// </summary>
        /// <param name="cmsSignatureFilePath">Full path to the signature file</param>
        /// <param name="contentFilePath">Full path to original content that was signed</param>
        /// <returns>0 if the signature is valid, otherwise the error code</returns>
        public static int VerifySignature([MarshalAs(UnmanagedType.LPWStr)] string cmsSignatureFilePath, [MarshalAs(UnmanagedType.LPWStr)] string contentFilePath)
        {
            using (new plsTrace())
            {
                // Initial checks
                plsError.Clear();

                // Default return values
                int retVal = 0;
                // Created before the try so that every step below uses the same instance.
                NorteVelFile signerFile = new NorteVelFile();

                try
                {
                    // Attempt to recognize an embedded file that was supplied as a decorated block
                    // of text at the end of the file
                    string contents = signerFile.GetSignatureBlockFromFile(cmsSignatureFilePath);
                    if (string.IsNullOrEmpty(contents))
                        throw new plsException(PLS_ERROR.SIGNATURE_VERIFICATION, "Can't read signature from signature file");

                    // The version must parse as an int equal to VERSION. With VERSION = 1, the
                    // values "2", "1.0" and a missing item are all rejected.
                    string version = signerFile.ExtractDataItem(contents, "VERSION");
                    int val;
                    if ((int.TryParse(version, out val) == false) || val != VERSION)
                        throw new plsException(PLS_ERROR.SIGNATURE_VERIFICATION, "unsupported version");

                    string signature = signerFile.ExtractDataItem(contents, "SIGNATURE");
                    string guidText = signerFile.ExtractDataItem(contents, "GUID");
                    string pubSK = signerFile.ExtractDataItem(contents, "PUBSK");
                    // All three items are required. A block missing any one of them is rejected
                    // before any cryptographic check.
                    if ((string.IsNullOrEmpty(signature)) || (string.IsNullOrEmpty(guidText)) || (string.IsNullOrEmpty(pubSK)))
                        throw new plsException(PLS_ERROR.SIGNATURE_VERIFICATION, "incomplete signature block");

                    // verify signature
                    if (signerFile.VerifySignatureOffCard(contentFilePath, signature, pubSK) == false)
                        throw new plsException(PLS_ERROR.SIGNATURE_VERIFICATION, "Signature verification failed");

                    // The GUID is only logged. It is not compared with anything during
                    // verification.
                    plsDebug.Debug($"GUID={guidText}");
                    plsDebug.Debug("OK-signature verified");
                    plsDebug.Info($"Successfully verified job '{contentFilePath}'");
                }
                catch (plsException ex)
                {
                    plsDebug.Error(ex.Message);

                    plsError.Set(ex.ErrorCode, ex.Message);
                    // Returns the plsException code as an int. Success returns the initial 0.
                    retVal = (int)ex.ErrorCode;
                }
                catch (Exception ex)
                {
                    plsDebug.Error($"VerifySignature(): Unexpected exception: {ex.Message}");

                    plsError.Set(PLS_ERROR.SIGNATURE_VERIFICATION, ex.Message);
                    retVal = (int)PLS_ERROR.SIGNATURE_VERIFICATION;
                }

                plsDebug.Debug($"VerifySignature() returning '{retVal}'");
                return retVal;
            }   // Trace
        }


        /// <summary>
        /// CAUTION: This should be used as a last-ditch effort to debug an issue. If another call to NorteVel
        /// occurs in another thread, this value will potentially contain false positive information.
        /// 
        /// That said, synchronous call that returns the latest error encountered in the runtime, if any, in the
        /// calling thread (so if a call has two failures the most recent one is returned).
        /// </summary>
        /// <returns>Returns an empty string if no error encountered or the error message</returns>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static string getLastError()
        {
            // Formats as "Error: <enum name> - <message>". Returns empty only when the stored code
            // is NO_ERROR.
            var e = plsError.GetCode();
            if (e == PLS_ERROR.NO_ERROR)
                return string.Empty;

            return $"Error: {e} - {plsError.GetMessage()}";
        }


        /// <summary>
        /// synchronous call that returns the latest error encountered in the runtime, if any, in the
        /// calling thread (so if a call has two failures the most recent one is returned).
        /// </summary>
        /// <returns></returns>
        public static int GetLastErrorCode()
        {
            return (int)plsError.GetCode();
        }


        /// <summary>
        /// synchronous call that returns the latest error encountered in the runtime, if any, in the
        /// calling thread (so if a call has two failures the most recent one is returned).
        /// </summary>
        /// <returns>Returns an empty string if no error encountered or the error message</returns>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static string GetLastErrorMessage()
        {
            return plsError.GetMessage();
        }


        /// <summary>
        /// synchronous call that returns the version of the runtime being called.
        /// </summary>
        /// <returns></returns>
        public static int Version()
        {
            return VERSION;
        }


        /// <summary>
        /// Provide an optional callback function that will be called if any system smart card readers have a state-change
        /// such as a new smart card being inserted or removed.
        /// </summary>
        /// <param name="pfn">Address to function that will need to have a stdcall signature as defined by the CardStatusChangedCallback type.</param>
        public static void RegisterCardStatusChangedCallback(CardStatusChangedCallback pfn)
        {
            if (pfn != null)
            {
                plsDebug.Trace("Registering CardStatusChangedCallback function");
                // The delegate is kept in a static field and called later from the thread pool, so
                // it must stay callable until it is unregistered with null.
                _pfnCardStatusChanged = pfn;
            }
            else
            {
                plsDebug.Trace("Unregistering CardStatusChangedCallback function");
                _pfnCardStatusChanged = null;
            }
        }


        /// <summary>
        /// Provide an optional callback function that will be called when the runtime needs to send internal log/trace messages.
        /// </summary>
        /// <param name="pfn">Address to function that will need to have a cdecl signature as defined by the PLLogWriterCallback type.</param>
        public static void RegisterLogWriterCallback(PLLogWriterCallback pfn, int minLevel)
        {
            if (pfn != null)
            {
                plsDebug.Trace("Registering PLLogWriterCallback function");
                _pfnLogWriterCallback = pfn;
                // The minimum level is applied only together with a non-null callback.
                plsDebug.MinLevel = minLevel;
            }
            else
            {
                plsDebug.Trace("Unregistering PLLogWriterCallback function");
                // Here pfn is always null, so this clears the callback.
                _pfnLogWriterCallback = pfn;
                // Unregistering resets the minimum log level to Info, whatever level was set before.
                plsDebug.MinLevel = (int)PL_LOG_LEVEL.Info;
            }
        }


        /// <summary>
        /// If there are issues with certificate validation (typically during development) then
        /// callers can optionally call this function to not run PKI validation logic.  This is not
        /// recommended and should only be considered during development.
        /// </summary>
        /// <param name="value"></param>
        public static void SetIgnoreCertificateFailures(bool value)
        {
            IGNORE_CERTIFICATE_FAILURES = value;
        }


        /// <summary>
        /// Explicit initializer for smart card support; starts the NorteVelRuntime.
        /// </summary>
        /// <returns>True if the runtime started, otherwise false</returns>
        public static bool InitializeSCard()
        {
            using (new plsTrace())
            {
                bool retVal = false;

                try
                {
                    plsDebug.Trace("Starting NorteVelRuntime...");
                    // Reading Instance is what starts the runtime. Failures return false but are
                    // not recorded for getLastError().
                    _ = NorteVelRuntime.Instance;
                    plsDebug.Debug("NorteVelRuntime started");
                    retVal = true;
                }
                catch (Exception ex)
                {
                    plsDebug.Error($"Error initializing SCard: {ex.Message}");
                }
                return retVal;
            }
        }


        /***********************************************************************
         * INTERNAL CODE
         **********************************************************************/

        internal static void InvokeCardStatusChangedCallbackOnThreadPool()
        {
            // Enter and exit tracing is suppressed here because this method is called from many
            // places.
            using (new plsTrace(true))
            {
                if (NorteVel._pfnCardStatusChanged != null)
                {
                    // Queued so the application's callback never runs on a thread holding a reader
                    // lock, and never blocks the operation that triggered it.
                    ThreadPool.QueueUserWorkItem(delegate (object s)
                    {
                        // Checked again when the work item runs, so a callback unregistered after
                        // queueing is skipped.
                        if (NorteVel._pfnCardStatusChanged != null)
                        {
                            try
                            {
                                plsDebug.Trace("Invoking callback method...");
                                NorteVel._pfnCardStatusChanged();
                            }
                            catch
                            {
                                // ignore exceptions from caller
                            }
                        }
                    });
                }
            }
        }


        /// <summary>
        /// This runs synchronously on the logging thread. Exceptions from the application's log
        /// sink are swallowed so they cannot break the operation being logged.
        /// </summary>
        internal static void InvokeLogWriterCallback(int level, string msg)
        {
            if (NorteVel._pfnLogWriterCallback != null)
            {
                try
                {
                    NorteVel._pfnLogWriterCallback(level, msg);
                }
                catch
                {
                    // ignore exceptions from caller
                }
            }
        }

    }   // class NorteVel
}
