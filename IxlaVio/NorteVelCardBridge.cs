namespace IxlaVio
{
  using Subsembly.SmartCard;
  using System;
  using System.Globalization;
  using System.IO;
  using System.Security.Cryptography;
  using System.Security.Cryptography.X509Certificates;
  using FendaTra.CardModule.PIV;

  /// <summary>
  /// Provides bridge for PL signer program  (full trust)
  /// to Subsembly and Giesecke & Devrient APIs  (partial trust)
  /// </summary>
  internal class NorteVelCardBridge
  {
    #region - constants and private data members

    /// <summary>
    /// These fields are static, so every instance shares one card state and one SCAPI object.
    /// </summary>
    static int m_cardInsertions = 0;
    static string programInfo = string.Format("NorteVelCardBridge rev.20MAY2019");

    static bool m_isPivCard = false;
    static string m_preferredReader = "";
    static string X509RawData = null;

    const int ERR_SUCCESS = 0;

    static bool m_isInitialized = false;
    static string m_currentReaderName = "";

    static SCAPI plsGlobal = new SCAPI();

    #endregion

    private bool Initialize()
    {
      plsDebug.WriteLine("NorteVelCardBridge init - START");
      // The flag is static, so the handlers are attached only once per process, and only to the
      // first instance constructed.
      if (!m_isInitialized)
      {
        plsDebug.WriteLine("registering smart card events");
        Reset();
        CardTerminalManager.Singleton.CardInsertedEvent += CardInsertedEvent;
        CardTerminalManager.Singleton.CardRemovedEvent += CardRemovedEvent;
        CardTerminalManager.Singleton.CardTerminalLostEvent += TerminalLostEvent;
        CardTerminalManager.Singleton.CardTerminalFoundEvent += TerminalFoundEvent;
        m_isInitialized = true;
      }
      plsDebug.WriteLine("NorteVelCardBridge init END");
      return m_isInitialized;
    }

    private void Reset()
    {
      plsDebug.WriteLine("CardBridge.Reset() - START");
      plsError.Clear();
      X509RawData = null;
      if (plsGlobal.pivCardEdge != null)
      {
        plsGlobal.pivCardEdge = null;
      }
      // The transaction is ended whenever a card handle exists, but the handle itself is kept.
      if (plsGlobal.cardHandle != null)
      {
        plsGlobal.EndTransaction();
      }

      m_isPivCard = false;
      plsDebug.WriteLine("CardBridge.Reset() - END");
    }  // end funct Reset

    public NorteVelCardBridge()
    {
      plsDebug.WriteLine("CardBridge constructor: START");
      try
      {
        plsDebug.WriteLine(
          string.Format("CardBridge: {0}\nusing: {1}",
          programInfo, Subsembly.SmartCard.FENDATRA.ApiVersionInfo));

        // attach resource manager event handlers
        Initialize();

        bool ignorePCSC = true;

        // connect to the resource manager to access cards
        if (!CardTerminalManager.Singleton.StartedUp)
        {
          // Initialize has already attached the handlers, so any event raised once the manager has
          // started finds them in place.
          CardTerminalManager.Singleton.Startup(ignorePCSC);

          Debug_showReaders();
        }
      }
      catch (Exception ex)
      {
        if (CardTerminalManager.Singleton.StartedUp)
        {
          CardTerminalManager.Singleton.Shutdown();
        }
        plsError.Set(PLS_ERROR.NO_CONNECTION,
          "can't access PC/SC resource manager" + ex.Message);
        plsDebug.WriteLine(plsError.GetMessage());
      }
      finally
      {
        if (CardTerminalManager.Singleton.StartedUp)
        {
          //Previously this was done in CardTerminalFoundEvent(), however,
          //sometimes device drivers install after the resource manager,
          //only to discover that the card reader was already counted.
          //We therefore use this default approach to reserve +1 slots.
          CardTerminalManager.Singleton.SlotCountMinimum += 1;
          plsDebug.WriteLine(
            string.Format("reader count: {0}",
            CardTerminalManager.Singleton.SlotCount));
          plsDebug.WriteLine(
          string.Format("minimum count: {0}",
          CardTerminalManager.Singleton.SlotCountMinimum));
        }
      }
      plsDebug.WriteLine("CardBridge constructor END");
    }  // end constructor

    /// <summary>
    /// The manager is process-wide, so finalizing any instance shuts it down for every instance.
    /// </summary>
    ~NorteVelCardBridge()
    {
      plsDebug.WriteLine("CardBridge release -  START");
      // disconnect from resource manager
      if (CardTerminalManager.Singleton.StartedUp)
      {
        CardTerminalManager.Singleton.Shutdown();
      }
      plsDebug.WriteLine("CardBridge release -  END");
    }  // end destructor

    public void SetPreferredReader(string readerName)
    {
      m_preferredReader = readerName;
    }  // end funct SetPreferredReader

    public bool IsValidCard()
    {
      return m_isPivCard;
    } // end funct IsValidCard

    public string GetAllReadersWithCard()
    {
      string delim = ", ";
      string reader = "";
      CardTerminalSlot[] slots = CardTerminalManager.Singleton.GetSlots();

      int index = 0;
      foreach (CardTerminalSlot slot in slots)
      {
        if (slot.State != CardTerminalSlotState.Empty)
        {
          // index counts only readers that were appended, so the delimiter falls only between
          // names. No card in any reader gives an empty string.
          if (index > 0)
          {
            reader += delim;
          }
          reader += $"\"{slot.CardTerminalName}\"";
          index++;
        }
      }
      return reader;
    }  // end funct GetAllReadersWithCard

    public bool IsCardConnected()
    {
      return plsGlobal.CardConnected();
    }  // end funct IsCardConnected()

    public void DisconnectCard()
    {
      plsGlobal.DisconnectCard();
    }  // end funct DisconnectCard()

    public bool BeginTransaction()
    {
      return plsGlobal.BeginTransaction();
    }  // end funct BeginTransaction

    public void EndTransaction()
    {
      plsGlobal.EndTransaction();
    }  // end funct EndTransaction

    public bool IsPendingTransaction()
    {
      return plsGlobal.IsPendingTransaction;
    } // end funct IsPendingTransaction

    public bool SelectPiv(bool resetCard = false)
    {
      if (!IsCardConnected())
      {
        plsError.Set(PLS_ERROR.NO_CONNECTION, "card is not connected");
        return false;
      }

      if (resetCard)
      {
        // The reset happens before the applet is selected, so the selection is made on a freshly
        // reset card.
        plsGlobal.cardHandle.Reset();
      }

      // Select the card applet

      if (plsGlobal.pivCardEdge == null || !plsGlobal.pivCardEdge.SelectApplet(PIVC.AID))
      {
        plsError.Set(PLS_ERROR.WRONG_CARD,
          "can't select NIST PIV Endpoint applet - check PIV card AID");
        return false;
      }

      plsError.Clear();
      return true;
    } // end funct SelectPiv

    public string GetGuid()
    {
      plsDebug.WriteLine("Extract ID from FASC-N: START");
      if (plsGlobal.pivCardEdge == null) return "";

      byte[] id = null;
      string guid = "";
      byte[] bytes = null;

      try
      {
        bytes = plsGlobal.pivCardEdge.GetData(PIV_OBJECTID.CHUID);
        if (bytes == null)
        {
          plsError.Set(PLS_ERROR.WRONG_CARD_DATA,
            "NO CHUID data found.");
          throw new Exception(plsError.GetMessage());
        }

        // short-circuit for test cards with empty containers
        if (bytes.Length == 2)
        {
          // A two-byte reply of tag 0x53 followed by a zero length means the CHUID container holds
          // no data.
          if (bytes[0] == 0x53 && bytes[1] == 0x00)
          {
            plsDebug.WriteLine("WARNING: empty CHUID container");
            throw new Exception(plsError.GetMessage());
          }
        }
        else
        {
          PivCardChuid chuid = new PivCardChuid(bytes);

          byte[] fascn = chuid.FASCN;
          if (fascn == null || fascn.Length < 25)
          {
            plsDebug.WriteLine("card returned invalid FASCN data");
            throw new Exception(plsError.GetMessage());
          }

          plsDebug.WriteLine($"FASCN (raw): {CardHex.FromByteArray(fascn)}");

          // fasc-n is encoded as a binary 200 bit value,
          // each position is 5-bit

          int resultLength = 40;
          byte[] fascn_expanded = new byte[resultLength];

          // apply a right to left 5-bit decode
          plsDebug.WriteLine("Applying right-to-left 5-bit decoding of 200 bit fascn");
          // The FASC-N arrives as 25 bytes (200 bits) and is read as 40 groups of 5 bits. Each
          // pass shifts fascn in place through ref and samples the low bit of the last byte, so
          // fascn must hold at least 25 bytes.
          for (int i = 0; i < resultLength; i++)
          {
            // repeat 5 times
            // MSB to LSB
            CardHex.ShiftBits(ref fascn, 1);
            // The bit read after the first shift of a group becomes bit 3 of n, so each group
            // gives a value from 0 to 15 built most significant bit first.
            int n = (fascn[24] & 1) << 3;
            CardHex.ShiftBits(ref fascn, 1);
            n |= (fascn[24] & 1) << 2;
            CardHex.ShiftBits(ref fascn, 1);
            n |= (fascn[24] & 1) << 1;
            CardHex.ShiftBits(ref fascn, 1);
            n |= (fascn[24] & 1);
            // The fifth shift of each group discards a bit without reading it, so only four of
            // every five bits reach fascn_expanded.
            CardHex.ShiftBits(ref fascn, 1);
            // Groups are stored from the end backwards: the first group read lands at index 39 and
            // the last at index 0.
            fascn_expanded[resultLength-(i+1)] = (byte)n;
          }

          // copy 16 bytes
          // mind the LSB
          id = new byte[16];
          // Length - 18 is 40 - 18 = 22, so id takes entries 22 to 37 and leaves out the last two
          // (38 and 39).
          Array.Copy(
            fascn_expanded, 
            fascn_expanded.Length - 18,
            id, 0, 16);

          // return a string equivalent to authNumId
          for (int i=0; i < 16; i++)
          {
            // Each entry is 0 to 15, so an entry of 0 to 9 adds one character and an entry above 9
            // adds two.
            guid += id[i].ToString();
          }
        }
      }
      catch (Exception)
      {
        // Every failure above throws into this catch, so the caller only ever sees an empty
        // string. plsError is set only when no CHUID data came back.
        guid = "";
      }

      plsDebug.WriteLine($"(PL)GUID: {guid} (16 digits extracted from FASCN");
      plsDebug.WriteLine("Extract ID from FASC-N: END");
      return guid;

    }   // end funct GetGuid


    public bool VerifyPIN(string pin)
    {
      plsDebug.WriteLine("VerifyPIN - START");

      if (plsGlobal.cardHandle == null)
      {
        plsError.Set(PLS_ERROR.NO_CONNECTION, "No valid card handle.");
        return false;
      }

      int retries = 0;    // zero if no card response

      byte CLA = 0x00;        // CLA
      byte INS = 0x20;        // INS
      byte P1 = 0x00;         // P1
      // INS 0x20 is VERIFY and P2 0x80 selects the PIV application PIN.
      byte P2 = 0x80;         // P2

      if (pin == null)
      {
        plsError.Set(PLS_ERROR.WRONG_PARAMETER, "PIN must not be null.");
        return false;
      }

      // This check must come before the copy loop below, because the loop writes one byte per
      // character into an 8-byte buffer.
      if (pin.Length > 8)
      {
        plsError.Set(PLS_ERROR.WRONG_PARAMETER,
                  "PIN must not exceed numeric 8 digits");
        return false;
      }

      int num = 0;
      // NumberStyles.None accepts digits only, with no sign or white space, and TryParse fails on
      // an empty string. Eight digits are at most 99999999, which fits in Int32.
      if (!Int32.TryParse(pin, NumberStyles.None, CultureInfo.InvariantCulture, out num))
      {
        plsError.Set(PLS_ERROR.WRONG_PARAMETER,
          "PIN must be a number. Only numeric digits accepted");
        return false;
      }

      char[] acPin = pin.ToCharArray();

      //Array representing possible pin is 8 chars (64bits)
      byte[] baPin = CardHex.ToByteArray("FFFFFFFFFFFFFFFF");

      //Convert of charPin to byte
      int i;
      // Each digit goes in as its character code, and unused bytes keep the 0xFF padding. Example:
      // "1234" is sent as 31 32 33 34 FF FF FF FF.
      for (i = 0; i < pin.Length; i++)
      {
        baPin[i] = Convert.ToByte(acPin[i]);
      }

      //Formating apdu package
      CardCommandAPDU command = new CardCommandAPDU(
        CLA, INS, P1, P2, baPin);

      CardResponseAPDU resp = plsGlobal.cardHandle.SendCommand(command);
      if ((resp.SW & 0xFFF0) == 0x63C0)
      {
        // A status word of 63Cx carries the remaining tries in its low nibble. For example, 0x63C2
        // means 2 tries left. This branch returns before the 0x9000 check.
        retries = resp.SW2 & 0xF;
        plsError.Set(PLS_ERROR.WRONG_PIN,
          "Wrong PIN. You have " + retries + " left before the PIN is blocked.");
        return false;
      }

      if (resp.SW != 0x9000)
      {
        plsError.Set(PLS_ERROR.GENERAL_ERROR,
          "Unexpected card response");
        return false;
      }

      plsDebug.WriteLine("VerifyPIN - END");
      return true;

    }    // end funct VerifyPIN

    public string GetReaderName()
    {
      return m_currentReaderName;
    }   // end funct GetReadeRName

    // returns hex string of signed SHA1-hashed data
    // accepts: path to data file
    public string Sign(string fileName)
    {
      byte[] signature = null;

      if (!plsGlobal.CardConnected())
      {
        plsError.Set(PLS_ERROR.NO_CONNECTION, "No valid card handle.");
        return "";
      }

      try
      {
        // Create a new PIV card crypto object for PKCS #1.
        plsDebug.WriteLine("SIGNATURE GENERATION -START");

        // Key reference 0x9C is the PIV digital signature key. Its certificate is the one
        // ReadDigitalSignatureCertificateFromCard reads for the check after signing.
        PivCardCryptoPkcs1 piv_crypto =
          new PivCardCryptoPkcs1(plsGlobal.cardHandle, (byte)0x9C);

        if (!piv_crypto.IsReady)
        {
          plsError.Set(PLS_ERROR.SIGNATURE_GENERATION,
            "PIVcard crypto error. " +
            "Can't access PIV card crypto functionality.");
          return "";
        }

        plsDebug.WriteLine(
          "Signing file (requires previous successful PIN VERIFY)");

        // Hash and sign the file
        using (FileStream file = File.OpenRead(fileName))
        {
          signature = piv_crypto.Sign(file);

          if (signature == null)
          {
            plsError.Set(PLS_ERROR.SIGNATURE_GENERATION,
              "PIVcard signer failed.");
            return "";
          }
          plsDebug.WriteLine(
            "Signature (generated by PIV card): "
              + CardHex.FromByteArray(signature));

        }  // end using file
      }  // end try
      catch (System.Exception ex)
      {
        plsDebug.WriteLine("Card access error" + ex.ToString());
        plsError.Set(PLS_ERROR.SIGNATURE_GENERATION, "Card access error: " + ex.Message);
        return "";
      }
      finally
      {
        plsDebug.WriteLine("SIGNATURE GENERATION -END");
      }  // end finally

      NorteVelCrypto crypto = new NorteVelCrypto();

      X509Certificate2 x509 = ReadDigitalSignatureCertificateFromCard();

      if (x509 == null)
      {
        plsError.Set(PLS_ERROR.SIGNATURE_GENERATION,
          "Data integrity issue with X509 digital signature certificate");
        return "";
      }

      // The file is opened again by name and checked against the card certificate. A signature
      // that does not verify is never returned, and the caller gets an empty string instead.
      if (!crypto.VerifySignature(fileName, signature, x509.RawData))
      {
        plsError.Set(PLS_ERROR.SIGNATURE_VERIFICATION,
          "Data integrity issue - verify after signing fails.");

        return "";
      }

      return CardHex.FromByteArray(signature);

    }  // end funct Sign
    /// <summary>
    /// Reads the X509 digital signature certificate from the PIV card
    /// </summary>
    public X509Certificate2 ReadDigitalSignatureCertificateFromCard()
    {
      // On failure, X509RawData ends up as an empty string. After Reset it is null until this
      // method runs again.
      X509RawData = "";
      X509Certificate2 x509cert = null;
      plsError.Clear();

      if (plsGlobal.pivCardEdge == null)
      {
        plsError.Set(PLS_ERROR.WRONG_CARD,
        "no valid PIV card handle. Internal error.");
        return null;
      }

      byte[] container = plsGlobal.pivCardEdge.
        GetData(PIV_OBJECTID.X509_DIGITAL_SIGNATURE);

      if ((container == null) || (container.Length < 10))
      {
        plsError.Set(PLS_ERROR.GENERAL_ERROR,
          "ReadDigitalSignatureCertificateFromCard: card authentication cert: not available");
        return null;
      }

      PivCardCertificate authCert = new PivCardCertificate(container, "CONTAINER");

      if (authCert == null)
      {
        plsError.Set(PLS_ERROR.GENERAL_ERROR,
          "ReadDigitalSignatureCertificateFromCard(): WARNING: authentication cert data integrity");
        return null;
      }

      plsDebug.WriteLine(authCert.ToString());

      X509Certificate2 cert = authCert.X509Certificate;
      if (cert == null)
      {
        plsError.Set(PLS_ERROR.SIGNATURE_GENERATION,
        "data integrity - can't read X509 cert from card.");
        return null;
      }

      string certificate_fingerprint = CardHex.FromByteArray(cert.RawData);

      // This holds the hex of the whole DER encoding, which is what GetDigitalSignatureCertificate
      // returns.
      X509RawData = certificate_fingerprint;
      x509cert = cert;

      return x509cert;

    }  // end funct ReadDigitalSignatureCertificateFromCard
    // returns hexstring of raw cert data if available
    // otherwise returns zero-length string

    public string GetDigitalSignatureCertificate()
    {
      // Returns null after Reset, an empty string after a failed read, and hex only after a
      // successful read.
      return X509RawData;
    } // end funct GetDigitalSignatureCertificate

    #region -- event handlers

    private void CardInsertedEvent(object aSender,
        CardTerminalEventArgs aEventArgs)
    {
      plsDebug.WriteLine("card insertion EVENT processing - START");

      // State left from a previous card is cleared before the new card is examined.
      Reset();

      // first, check if this is from a respected reader

      CardTerminalSlot slot = aEventArgs.Slot;

      plsDebug.WriteLine(programInfo);
      plsDebug.WriteLine($"  Total readers: {CardTerminalManager.Singleton.SlotCount}");
      plsDebug.WriteLine($"Card insertions: {++m_cardInsertions}");
      // The reader name is recorded even when the preferred-reader check below rejects this
      // reader.
      m_currentReaderName = slot.CardTerminalName;
      Console.WriteLine("card inserted in " + m_currentReaderName);

      // An empty preferred reader accepts a card in any reader.
      if (m_preferredReader.Length > 0)
      {
        if (m_currentReaderName != m_preferredReader)
        {
          plsError.Set(PLS_ERROR.WRONG_READER,
            "WRONG READER. Expected: " + m_preferredReader);
          return;
        }
      }
      CardActivationResult activationResult;
      plsGlobal.cardHandle =
        slot.AcquireCard(CardTypes.Memory | CardTypes.Processor,
        out activationResult);

      // Verify access to card succeeded
      if (activationResult != CardActivationResult.Success)
      {
        switch (activationResult)
        {
          case CardActivationResult.InUse:
            Console.WriteLine("Card in use.");
            break;
          case CardActivationResult.UnPowered:
            Console.WriteLine("Please insert card");
            break;
          case CardActivationResult.Unresponsive:
            Console.WriteLine("Unresponsive card.");
            break;
          default:
            Console.WriteLine("Can't power up card!");
            break;
        }
        return;
      }
      // Card successfully powered up!

      plsDebug.WriteLine("Card powered/activated");

      // Get and print the card's ATR. Watch out for errors!
      byte[] atr = plsGlobal.cardHandle.GetATR();
      if (atr.Length == 0)
      {
        throw new Exception("Invalid ATR");
      }
      plsDebug.WriteLine(
      "ATR: " + CardHex.FromByteArray(atr, 0, atr.Length));

      // If BeginTransaction fails, the card stays flagged as not PIV and no card edge is created.
      if (plsGlobal.BeginTransaction())
      {
        try
        {
          plsGlobal.pivCardEdge = new PivCardEdge(plsGlobal.cardHandle);

          if (plsGlobal.pivCardEdge == null)
          {
            plsError.Set(PLS_ERROR.WRONG_CARD,
              "Unknown card. Is this a PIV card?");
            throw new Exception(plsError.GetMessage());
          }

          plsDebug.WriteLine("using: " + plsGlobal.pivCardEdge.GetVersion());

          if (!plsGlobal.pivCardEdge.SelectApplet(PIVC.AID))
          {
            plsError.Set(PLS_ERROR.WRONG_CARD,
              "can't select NIST PIV Endpoint applet - check PIV card AID");
            throw new Exception(plsError.GetMessage());

          }

          // Set only after the applet is selected, so IsValidCard reports true only for a card
          // whose PIV applet answered.
          m_isPivCard = true;
        }
        catch (Exception ex)
        {
          plsError.Set(PLS_ERROR.GENERAL_ERROR, ex.Message);
        }
        finally
        {
          // The transaction ends whether or not detection succeeded. Failures are recorded in
          // plsError instead of propagating.
          plsGlobal.EndTransaction();
        }
      }

      plsDebug.WriteLine("card insertion EVENT processing - END");
    }  // end event func CardInsertedEvent

    /// <summary>
    /// Invoked by operating system pcsc driver
    /// </summary>
    private void CardRemovedEvent(object aSender,
        CardTerminalEventArgs aEventArgs)
    {
      CardTerminalSlot aSlot = aEventArgs.Slot;
      plsDebug.WriteLine("EVENT: card removed from" + aSlot.CardTerminalName);
      Reset();

    }   // end event func CardRemovedEvent


    /// <summary>
    /// Invoked by operating system pcsc driver
    /// </summary>
    static private void TerminalFoundEvent(object aSender,
      CardTerminalEventArgs aEventArgs)
    {
      if (CardTerminalManager.Singleton.StartedUp)
      {
        Debug_showReaders();
        plsDebug.WriteLine("Found reader: " + aEventArgs.Slot.CardTerminalName);
        // Each reader found raises the minimum by one, on top of the slot reserved in the
        // constructor.
        CardTerminalManager.Singleton.SlotCountMinimum += 1;
      }

    }  // end event func TerminalFoundEvent

    /// <summary>
    /// Invoked by operating system pcsc driver
    /// </summary>
    static private void TerminalLostEvent(object aSender,
        CardTerminalEventArgs aEventArgs)
    {
      if (CardTerminalManager.Singleton.StartedUp)
      {
        plsDebug.WriteLine(
          $"\nlost reader {aEventArgs.Slot.CardTerminalName}");
        if (CardTerminalManager.Singleton.SlotCount == 0)
        {
          plsDebug.WriteLine("ERROR: NO READER");
        }
        else if (CardTerminalManager.Singleton.SlotCountMinimum > 1)
        {
          CardTerminalManager.Singleton.SlotCountMinimum -= 1;
        }
        plsDebug.WriteLine(
          $"reader count: {CardTerminalManager.Singleton.SlotCount}");
        plsDebug.WriteLine(
          $"minimum count: {CardTerminalManager.Singleton.SlotCountMinimum}");
      }

    }   // end event func TerminalLostEvent


    #endregion

    #region -- debugging functions

    /// <summary>
    /// DEBUG: prints out card reader properties of known readers
    /// </summary>
    /// <param name="aCardSlot"></param>
    static private void DisplayReaderProperties(
      CardTerminalSlot aCardSlot)
    {
      string strNoValue = "not available";

      plsDebug.WriteLine("*** Card terminal info ***");
      {
        String manufacturer = aCardSlot.CardTerminal.ManufacturerName;
        if (manufacturer == null) manufacturer = strNoValue;
        plsDebug.WriteLine("manufacturer: " + manufacturer);
      }

      {
        String productName = aCardSlot.CardTerminal.ProductName;
        if (productName == null) productName = strNoValue;
        plsDebug.WriteLine("name:      " + productName);
      }

      {
        String version = aCardSlot.CardTerminal.ProductVersion;
        if (version == null) version = strNoValue;
        plsDebug.WriteLine("version: " + version);
      }

      {
        String sn = aCardSlot.CardTerminal.ProductSerialNumber;
        if (sn == null) sn = strNoValue;
        plsDebug.WriteLine("serial number: " + sn);
      }

      {
        String moreInfo = aCardSlot.CardTerminal.ProductAdditionalInfo;
        if (moreInfo == null) moreInfo = strNoValue;
        plsDebug.WriteLine("additional info:  " + moreInfo);
      }

      {
        String connection = aCardSlot.CardTerminal.PhysicalConnection;
        if (connection == null) connection = strNoValue;
        plsDebug.WriteLine("physical connection:  " + connection);
      }
      plsDebug.WriteLine("*** End of card terminal info ***");

    }   // end funct display readers

    /// <summary>
    /// DEBUG: prints out names of all known readers
    /// </summary>
    static void Debug_showReaders()
    {
      string[] knownCardReaders =
        CardTerminalManager.Singleton.GetSlotNames();
      foreach (var reader in knownCardReaders)
      {
        plsDebug.WriteLine(reader);
      }
    } // end funct Debug_ShowReaders()

    #endregion

  } // end class NorteVelCardBridge
}  // end    namespace IxlaVio
