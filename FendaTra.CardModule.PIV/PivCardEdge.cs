using System;
using System.Text;
using Subsembly.SmartCard;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace FendaTra.CardModule.PIV
{
	/// <summary>
	/// Implement interface to PIV card
	/// </summary>
	
	public class PivCardEdge
	{
		private const int CARD_CHALLENGE_LENGTH = 128 ;
		private CardHandle m_aCard = null;			// card session				
		private string m_lastErrorMessage = "" ;

		#region Initialization

		public PivCardEdge(CardHandle hCard)
		{
			if (hCard == null)
			{
				throw new System.ArgumentNullException () ;
			}
			m_aCard = hCard ;
		} // end of constructor PivCardEdge



		#endregion

		#region Public Properties
			
		public CardHandle cardHandle
		{
			get {return m_aCard ; }
		}
		#endregion



		#region Smart Card Functions




		public void Connect()
		{
			throw new PivCardException(PivCardErrorCode.NotImplemented) ;
		} // end of Connect

		public void Crypt()
		{
			throw new PivCardException(PivCardErrorCode.NotImplemented) ;
			
		}


		/// <summary>
		/// Sends CHANGE REFERENCE DATA (INS 0x24) with the old and new values joined into one
		/// 16-byte field. Both must be exactly 8 bytes; otherwise false is returned and the card is
		/// never contacted.
		/// </summary>
		public bool ChangeReferenceData (int keyReference, byte[] oldKey, byte[] newKey)
		{
			byte[] newData = new byte[8 + 8] ;

			if (oldKey.Length != 8 || newKey.Length != 8)
			{
				m_lastErrorMessage = "ERROR: invalid length" ;
				return (false) ;
			}
			Array.Copy (oldKey, newData, 8) ;
			Array.Copy (newKey, 0, newData, 8, 8) ;
			
			CardCommandAPDU card_command = new CardCommandAPDU(PIVC.CLA, PIVC.INS_CHANGE_REFERENCE_DATA, 0, (byte) keyReference,  newData) ;   

			CardResponseAPDU card_response  = m_aCard.SendCommand(card_command) ;
			
			// The order of case labels has no effect in C#. 0x9000 still reaches its own case even
			// though default is written before it.
			switch (card_response.SW)
			{

				case 0x6A88:	// referenced data not found - key reference value specified is not supported by the card
					m_lastErrorMessage = "ERROR: key reference value specified is not supported by the card" ;
					return (false) ;

				case 0x6983:	// authentication method blocked - no more tries - error counter exhausted
					m_lastErrorMessage = "ERROR: no more tries - error counter exhausted" ;
					return (false) ;

				case 0x6A80:	// wrong PIN. PIN is still in transport mode. Change PIN before using it!
						// see http://msdn.microsoft.com/en-us/library/windows/desktop/aa374129%28v=vs.85%29.as
					m_lastErrorMessage = "Wrong PIN. PIN is still in transport mode. Change PIN before using it!" ;
					return (false) ;

				default:		// response 0x63cx => number of tries left
					// The low nibble of SW2 is the number of tries left, e.g. SW 0x63C2 means 2
					// tries remain.
					if ((card_response.SW  & 0xFFF0) == 0x63C0)
					{
						int num_of_tries = card_response.SW2 & 0x0000000f ;
						m_lastErrorMessage = "Wrong PIN. You have " + num_of_tries + " left before the PIN is blocked." ;
						return (false);
					}
					break;

				case 0x9000:
					break;
			}
			// Any status not handled above ends here, including defaults that are not 63Cx.
			if (card_response.SW != 0x9000)
			{
					m_lastErrorMessage = "ERROR: unknown card response." ;
					return (false);
			}
			return (true);


		}










		public void Disconnect()
		{
			throw new PivCardException(PivCardErrorCode.NotImplemented) ;

		} // end of Disconnect


		/// <summary>
		/// Two-step GENERAL AUTHENTICATE (INS 0x87). The first command asks the card for a
		/// challenge, and the second returns it encrypted with keyValue. Only algoType 0x0C gets
		/// past the switch below; every other value returns false after the first exchange.
		/// </summary>
		public bool ExternalAuthenticate (byte algoType, byte keyReference, byte[] keyValue)
		{
			byte[] data1 = new byte[4] ;
			byte[] challenge1 = new byte[16] ;
			byte[] data2 = new byte[16+4] ;
			// Block size is 8 bytes by default and 16 for algoType 0x0C. challenge1 and data2 are
			// sized for the 16-byte case.
			byte blockSize = 8;
			if (algoType == PIVC.ALGOID_AES256_ECB)
				{
				blockSize = 16 ;
				}
				
			// Template 7C 02 81 00 asks the card for a fresh challenge (tag 81, empty).
			data1[0] = (byte)PIV_TAG.AUTHENTICATION_TEMPLATE ;
			data1[1] = 0x02 ;
			data1[2] = PIVC.PIV_REF_CHALLENGE ;
			data1[3] = 0x00 ;
			
			
			CardCommandAPDU card_command1 = new CardCommandAPDU(PIVC.CLA, PIVC.INS_GENERAL_AUTHENTICATE, algoType, keyReference, data1, 0x100);

			CardResponseAPDU card_response1  = m_aCard.SendCommand(card_command1) ;
			if (!card_response1.IsSuccessful)
			{
				return false ;
			}
			
			byte[] data1Response =  card_response1.GetData() ;
			if (data1Response == null)
				return (false) ;
			
			// The reply must be a 4-byte header plus exactly one block, e.g. 20 bytes when
			// blockSize is 16. The header bytes themselves are not checked.
			if (data1Response.Length != (4 + blockSize))   // length of data of the first block + the header with the length encoding
				{
				return (false) ;
				}
			Array.Copy (data1Response, 4, challenge1, 0, blockSize)  ;  // the first block is a random challenge from the card 

			byte[] encryptedResponse = null;
			switch (algoType)
			{
				case PIVC.ALGOID_TDES_3KEY_ECB:
					return (false) ;

				case PIVC.ALGOID_AES256_ECB:
					PivCardCryptoAes crypto = new PivCardCryptoAes() ;
					encryptedResponse = crypto.Encrypt(challenge1, keyValue)  ;
					break;

				case PIVC.ALGOID_RSA1024:		// for testing only -we should not have rsa on the card
					return (false) ;

				default:
					return (false) ;
			}

			// fill in the response for the card
			data2[0] = (byte)PIV_TAG.AUTHENTICATION_TEMPLATE ;
			// Builds 7C (blockSize+2) 82 blockSize, e.g. 7C 12 82 10 for a 16-byte block, followed
			// by the encrypted challenge.
			data2[1] =  (byte) (blockSize +2) ;
			data2[2] = PIVC.PIV_REF_RESPONSE ;
			data2[3] = blockSize ;



			// Only the first blockSize bytes of the encryption result are sent.
			Array.Copy (encryptedResponse, 0, data2, 4, blockSize) ;
			CardCommandAPDU card_command2 = new CardCommandAPDU(PIVC.CLA, PIVC.INS_GENERAL_AUTHENTICATE, algoType, keyReference, data2, 0x100);
			CardResponseAPDU card_response2  = m_aCard.SendCommand(card_command2) ;
			if (!card_response2.IsSuccessful)
			{
				return false ;
			}
			return (true) ;
		}


		////////////////////////////////////////////////
		// see http://csrc.nist.gov/publications/nistpubs/800-73-2/SP800-73-2_PIV_Card_Application_and_Interface.pdf
		//		for residential PIV card
		//
		//	This command generatesaneccKeyPair 
		//	Bytes > 
		//	| 00 | 47 00   | keyReference | algorithmIdentifier | {AC     | 06     | 80 | 01   | cryptoMechanism | 81     |   03    | 01   | 00    01 }  |  00 |
		//	| CLA |  INS   |   P1 (zero) |   P2 (keyref)           | 4 byte  |  3 bytes     |       | Exponent |     3 bytes      | 10001 |
		//		|  length  |   tag    | length  |   tag      |    | length   | tag |  length   |
		//
		//	for ECD genneration
		//	05  0A
		//	86		05		0.4.0.127.0.7.1.2.2.1.2.2		nistIdECCCurveP256
		//
		// Note: for smart string, we have a hack listed in the user guide to support chaining for command > 255 bytes
		//		we don't think yubikey supports this. so use extended length
		//		https://developers.yubico.com/PIV/Introduction/Yubico_extensions.html


		public byte[] GenerateKeyPair(byte keyReference, byte algorithmIdentifier )
		{
			// Template AC 08 80 01 <alg> 81 03 01 00 01. The 0x08 covers the 8 bytes that follow.
			// Byte 2 is 0x80, the mechanism tag. Byte 4 is overwritten with the algorithm
			// identifier, and 81 03 01 00 01 carries the 3-byte exponent.
			byte[]  blob1 = new byte[] { 0xAC, 0x08, 0x80, 0x01, 0x00, 0x81, 0x03, 0x01, 0x00, 0x01 };
			blob1[4] = algorithmIdentifier ;

			CardCommandAPDU card_command = new CardCommandAPDU(PIVC.CLA, PIVC.INS_GENERATE_ASYMMETRIC_KEY_PAIR, 0, keyReference, blob1, 256);
		
			CardResponseAPDU card_response  = m_aCard.SendCommand(card_command) ;
			
			byte[] bufData = card_response.GetData();
			int bufDataOffset = 0 ;
			// A reply with no data returns null before the status word is looked at.
			if (bufData == null)
			{
				return (null) ;
			}
			bufDataOffset = bufData.Length ;
			// SW1 0x61 means SW2 more bytes are waiting. One GET RESPONSE (INS 0xC0) fetches them
			// and they are appended. Only the status of the last exchange decides success.
			if (card_response.SW1 == 0x61)		// response data is > 256 possible for 3072 RSA
			{
				int bufDataMore = card_response.SW2 ;
				CardCommandAPDU cc_next = new CardCommandAPDU(PIVC.CLA, 0xC0, 0x00, 0x00, bufDataMore) ;   
				card_response  = m_aCard.SendCommand(cc_next) ;
				byte[]  bufDataCont = card_response.GetData();
				Array.Resize(ref bufData, bufDataOffset + bufDataCont.Length);
				Array.Copy (bufDataCont, 0, bufData, bufDataOffset, bufDataCont.Length) ;
			
			}

			if (!card_response.IsSuccessful)
			{
				return (null) ;
			}

			return (bufData);
		}

		public byte[] GetData(byte[] vbObjectId)
		{

			// Wraps the object id in a tag list, 5C len id, e.g. a 3-byte id gives 5C 03 followed
			// by the id. The id length must fit one byte.
			byte[] tagList = new byte[2 + vbObjectId.Length] ;
			byte[] bufData = null ;
			int offset = 0 ;

			tagList[0] = 0x5C ;
			tagList[1] = (byte) vbObjectId.Length ;
			Array.Copy (vbObjectId, 0, tagList, 2, vbObjectId.Length);

			
			if (m_aCard == null)
			{
				throw new ArgumentNullException() ;
			}
			CardCommandAPDU aCmd = new CardCommandAPDU( PIVC.CLA, PIVC.INS_GET_DATA, 0x3F, 0xFF, tagList, 0);

			CardResponseAPDU aResp = m_aCard.SendCommand(aCmd);

			// Statuses other than 90xx, 61xx and 6Cxx on the first reply return null. Failures
			// later in the loop throw instead.
			if (aResp.SW1 != 0x90 && aResp.SW1 != 0x61 && aResp.SW1 != 0x6C)
			{
				return (null);
			}
			
			// After 6Cxx no data is taken from the first reply. Array.Resize on the null bufData
			// below then allocates a new array.
			if (aResp.SW1 != 0x6C)		// no data in response if x509 cert not present it returns 6c00
				{
				bufData = aResp.GetData();
				if (bufData != null)
					offset += bufData.Length ;  // first batch of length
				}
			// Each round asks for SW2 bytes and appends them. The loop runs until a status other
			// than 61xx or 6Cxx arrives.
			while(aResp.SW1 == 0x61 || aResp.SW1 == 0x6C)		// more data coming
			{
				// Send 'Get Response' command APDU
				int bufDataMore = aResp.SW2;
				CardCommandAPDU cc_next = new CardCommandAPDU(PIVC.CLA, 0xC0, 0x00, 0x00, bufDataMore) ;   
				aResp  = m_aCard.SendCommand(cc_next) ;

				if (aResp.SW1 == 0x61 || aResp.SW == 0x9000)  
					{
					// Retrieve 'Get Response' command response data

					byte[] tmpData = aResp.GetData();
					Array.Resize(ref bufData, offset + tmpData.Length);
					tmpData.CopyTo(bufData, offset);
					offset = bufData.Length ;

					}
			}
			if (aResp.SW != 0x9000)
			{
				throw new Exception("ERROR: GetPivDataObject returned unexpected SW") ;
			}

			return (bufData);
			
		} // end of GetData 

		/// <summary>
		/// Sends an encrypted challenge to the card with GENERAL AUTHENTICATE and returns the
		/// card's result. It handles algorithm 0x06 with a single command and 7 with a two-part
		/// chained command, and returns null for anything else or on any mismatch. It clears
		/// LastError on entry.
		/// </summary>
		private byte[] _challengeCard(byte algorithmReference, byte keyReference,  byte[] challenge)
		{
			m_lastErrorMessage = "" ;

			CardResponseAPDU aResp ;
			CardCommandAPDU aCmd;

			aCmd= new CardCommandAPDU(PIVC.CLA, PIVC.INS_GENERAL_AUTHENTICATE, algorithmReference, keyReference, 256) ;

			// For a 128-byte challenge this builds 7C 81 85 82 00 81 81 80 and then the challenge.
			// 0x85 = 133 covers 82 00 (2 bytes), 81 81 80 (3 bytes) and the 128 data bytes.
			if (algorithmReference == PIVC.ALGOID_RSA1024)
			{
				aCmd.AppendData((byte)PIV_TAG.AUTHENTICATION_TEMPLATE) ;
				aCmd.AppendData((byte) 0x81) ;
				aCmd.AppendData((byte) (challenge.Length+5)) ;

				aCmd.AppendData(PIVC.PIV_REF_RESPONSE) ;
				aCmd.AppendData((byte) 0x00) ;

				aCmd.AppendData(PIVC.PIV_REF_CHALLENGE) ;
				aCmd.AppendData((byte) (challenge.Length + 1));		// L of indirect reference to data object containing response to challenge
				aCmd.AppendData((byte)  challenge.Length) ;
				aCmd.AppendData(challenge) ;
			

				aResp = m_aCard.SendCommand(aCmd) ;
				
				// Status 6282 is accepted along with 9000.
				if (aResp.SW  == 0x6282 || aResp.SW == 0x9000)      // warning some data is missing
				{
					byte[] responseData = aResp.GetData();

					// A 12-byte reply must be 7C 0A 81 08 plus an 8-byte value, which is returned.
					if (responseData.Length == 12)				// 7c,0a,81,08
					{
						if (CardHex.IsEqual(responseData, 0,  CardHex.ToByteArray("7C0A8108"), 0, 4))
						{
							byte[] cryptogram = new byte[8] ;
							Array.Copy(responseData, 4, cryptogram, 0, 8) ;
							return (cryptogram) ;
						}
						else
						{
							return (null) ;
						}
					}
					else
					{
						// Otherwise the reply must be 7C 81 83 82 81 L followed by L bytes, with L
						// the challenge length. For L = 128 that is 134 bytes in total.
						byte[] hdr_resp = CardHex.ToByteArray("7C8183828180") ;
						hdr_resp[5] =  (byte)  challenge.Length ;
						if (responseData.Length == challenge.Length + hdr_resp.Length)
						{
							if (CardHex.IsEqual(responseData, 0,  hdr_resp, 0, hdr_resp.Length))
							{
								byte[] cryptogram = new byte[CARD_CHALLENGE_LENGTH] ;
								Array.Copy(responseData, hdr_resp.Length, cryptogram, 0, challenge.Length) ;
								return (cryptogram) ;
							}
							else
							{
								return (null) ;
							}
						}
						else
						{
							return (null);
						}
					}
				}
				else if (aResp.SW1 != 0x90 && aResp.SW1 != 0x61)
				{
					// Only 6986 gets a message. A 61xx status leaves this branch and ends at the
					// final return null.
					if (aResp.SW == 0x6986)
						m_lastErrorMessage = "Wrong challenge parameter. Check algorithm ID and key reference" ;
					return (null);
				}
			}
			else if (algorithmReference == PIVC.ALGOID_RSA2048)
			{
				int offset = 0 ;
				// The 2048-bit path only accepts a challenge of exactly 256 bytes.
				if (challenge.Length != 256)
					{
						return (null)  ;
					}
				
				// chain the command because challenge length exceeds 255 bytes
				aCmd.CLA = PIVC.CLA_CHAINING ;  // we need command chaining
				// 7C 82 01 06 declares 262 bytes: 82 00 (2 bytes), 81 82 01 00 (4 bytes) and 256
				// challenge bytes. The first chunk carries this 10-byte header plus 245 challenge
				// bytes, 255 bytes in all, with CLA 0x10 marking that more follows.
				byte[] cmdHeader = CardHex.ToByteArray("7C820106820081820100");
				aCmd.AppendData(cmdHeader) ;
				aCmd.AppendData(challenge, 0, 255-cmdHeader.Length) ;
			

				aResp = m_aCard.SendCommand(aCmd) ;
				if (aResp.SW != 0x9000)
				{
					return (null) ;
				}

				offset = 255-cmdHeader.Length ;
				// The last chunk is sent with CLA 0 and carries the remaining 11 challenge bytes.
				aCmd.CLA = PIVC.CLA;

				aCmd.SetData(challenge, offset, challenge.Length-offset) ;
				aResp = m_aCard.SendCommand(aCmd) ;
				// 0x6108 means 8 more response bytes wait on the card. Any other status gives
				// null.
				if (aResp.SW != 0x6108)		// yubico returns 6108 for 8 byte cardCryptogram.  See SP800-73-2  Part 2 , Appendix A.4
				{
					return (null) ;
				}
				byte[] responseData = aResp.GetData();
				// 7C 82 01 04 declares 260 bytes: 82 82 01 00 (4 bytes) plus a 256-byte result.
				// The 8-byte header is checked and stripped.
				byte[] hdr_resp = CardHex.ToByteArray("7C82010482820100") ;
				if (!CardHex.IsEqual(responseData, 0, hdr_resp, 0, hdr_resp.Length))
				{
					return (null) ;
				}
				// here we need to send another get response to get the 8 byte cryptogram
				byte[] resp1 = new byte[responseData.Length - hdr_resp.Length] ;
				Array.Copy (responseData, hdr_resp.Length, resp1, 0, resp1.Length) ;
				// second command to get the 8 byte cryptogram
				CardCommandAPDU aCmd2= new CardCommandAPDU(PIVC.CLA, 0xC0, 0x00, 0x00, 8) ;
				CardResponseAPDU aResp2 = m_aCard.SendCommand(aCmd2);
				if (aResp2.SW != 0x9000)
				{
					return (null) ;
				}
				byte[] cryptogramResp = aResp2.GetData() ;
				if (cryptogramResp == null || cryptogramResp.Length != 8)
				{
					return (null) ;
				}

				// assemble the cryptogram  again
				Array.Resize (ref resp1, 256) ;

				// A full first reply leaves 248 result bytes in resp1. The 8 fetched bytes go at
				// offset 248, giving 256. If the first reply was shorter, the gap left by
				// Array.Resize stays zero.
				Array.Copy(cryptogramResp, 0, resp1, 256-cryptogramResp.Length, cryptogramResp.Length);

				return (resp1) ;
		}
			return (null) ;
		}
				
		
		/// <summary>
		/// Proves the card holds the private key matching the certificate. The code encrypts random
		/// bytes with the certificate's RSA public key and expects the card's result to contain
		/// them. Only 1024-bit and 2048-bit RSA keys with exponent 65537 are accepted; everything
		/// else returns false.
		/// </summary>
		public bool InternalAuthenticate (int keyIdentifier, PivCardCertificate x509Certificate)
			{
			byte[] pubKey = x509Certificate.X509Certificate.GetPublicKey();
			if (pubKey == null)
				return (false);
			int idx = 0; 
			int keySize = 0 ;  // in bits
			// The first two bytes of the DER public key are read as one 16-bit value. 0x3081 is a
			// SEQUENCE with a one-byte length, and 0x3082 is one with a two-byte length.
			int modulusLength = pubKey[0] << 8 | pubKey[1];   // considering that big endian encoding could a bug in .net
			int rsaCardAlgoRef = 0 ;
			int modulus_length = 0;
			int objOffset=0 ;
			int exponentOffset=0 ;
			int exponentLength=0 ;
			int modulusLengthMask=0 ;
			int paddingLength=0 ;

			
			idx += 2 ;		// skip 2 bytes of length encoding

			switch (modulusLength)
			{
				case 0x042E:	// length of public key ECC
					return (false) ;
				case 0x3081 :   // length of pub key RSA 1024 bit
					keySize = 1024 ;
					modulus_length = pubKey[idx] ;
					// The one-byte SEQUENCE length must cover exactly the rest of the key.
					if (modulus_length + idx+1 != pubKey.Length )
					{
						return (false) ;
					}
					idx++ ;
					byte[] rsaEncodedModLength1 = new byte[] {0x02, 0x81, 0x81,  0x00} ;
					byte[] rsaEncodedModLength2 = new byte[] {0x02, 0x81, 0x80 } ;
					if (CardHex.IsEqual(pubKey, idx, rsaEncodedModLength1, 0, rsaEncodedModLength1.Length))
						{
						idx += rsaEncodedModLength1.Length ;
						// With 02 81 81 00 the 128-byte modulus starts at 7 and ends at 135. After
						// 02 03 the exponent sits at 137. With 02 81 80 everything shifts one byte
						// earlier, so the exponent sits at 136.
						exponentOffset = 137 ;
						}
					else if (CardHex.IsEqual(pubKey, idx, rsaEncodedModLength2, 0, rsaEncodedModLength2.Length))
						{
						idx += rsaEncodedModLength2.Length ;
						exponentOffset = 136 ;
						}
					else
						{
						return (false) ;
						}
					rsaCardAlgoRef = PIVC.ALGOID_RSA1024 ;   
					objOffset = idx ;
					exponentLength = 3 ;
					paddingLength = 10 ;
					modulusLengthMask =  128 ;
					break;
				case 0x3082 :   // length of pub key RSA 2048 bit
					keySize = 2048 ;
					byte[] rsaEncodedModLength = new byte[] {0x01, 0x0A, 0x02, 0x82, 0x01, 0x01, 0x00} ;
					if (CardHex.IsEqual(pubKey, idx, rsaEncodedModLength, 0, rsaEncodedModLength.Length))
						{
						idx += rsaEncodedModLength.Length ;
						// Bytes 01 0A 02 82 01 01 00 place the 256-byte modulus at 9, ending at
						// 265. After 02 03 the exponent sits at 267.
						exponentOffset = 267 ;
						}
					else
						{
						return (false) ;
						}
					rsaCardAlgoRef = PIVC.ALGOID_RSA2048 ;
					objOffset = idx ;
					exponentLength = 3 ;
					paddingLength = 10 ;
					modulusLengthMask =  256 ;
					break ;
				default:
					return (false);
			}

			byte[] exp = CardHex.ToByteArray("010001")  ;
			// The exponent bytes must be exactly 01 00 01.
			if (!CardHex.IsEqual(pubKey, exponentOffset, exp, 0, exp.Length) || exponentLength != exp.Length)
				{
				return (false) ;
				}

			// generate a challenge of bit-length modulus - 1
			int nRandLen = (keySize-1)/8 - paddingLength ;
			byte[] rChallenge = new byte[nRandLen] ;
			RandomNumberGenerator rand = RandomNumberGenerator.Create() ;
			rand.GetBytes(rChallenge) ;
			
			byte[] modulus = new byte[modulusLengthMask] ;
			Array.Copy (pubKey, objOffset, modulus, 0, modulus.Length) ;

			PivCardCryptoRsa crypto = new PivCardCryptoRsa() ;
			byte[] resultBuf = crypto.Encrypt(rChallenge, modulus);
		
			// Algorithm 0x06 is used for 1024-bit keys and 0x07 for 2048-bit keys, matching the
			// two paths in _challengeCard.
			byte[]  responseData = _challengeCard(((byte) rsaCardAlgoRef), (byte) keyIdentifier, resultBuf) ;
			   
			if (responseData == null)
			{
				return (false) ;
			}
			// The random bytes are expected at offset 11 of the card's result: 11 + 117 = 128 for
			// 1024-bit and 11 + 245 = 256 for 2048-bit.
			idx = paddingLength + 1 ;   // skip the padding in front of the challenge
			if (!CardHex.IsEqual(responseData, idx, rChallenge, 0, rChallenge.Length))
			{
				m_lastErrorMessage = "ERROR: data integrity" ;
				return (false) ;
			}

			// we have mutual authenticated if we get here
			
			return (true) ;
			} // end of InternalAuthenticate





		/// <summary>
		/// Sends a host response as 7C (2+L) 82 L followed by the response, e.g. 7C 0A 82 08 for 8
		/// bytes, and 7C 81 83 82 81 80 for 128 bytes. Lengths other than 8 or 128 throw
		/// ArgumentException instead of returning false.
		/// </summary>
		public bool SendResponseToChallenge (byte algorithmReference, byte keyReference, byte[] response)
		{
			CardResponseAPDU aResp ;
			CardCommandAPDU aCmd;
			byte[] dataHeader = new byte[] { 0x7C, 0x0A, 0x82, 0x08 } ;
			m_lastErrorMessage = "";

			if (response.Length != 8 && response.Length != 128)
			{
				throw new ArgumentException("ERROR: we only accept 8-byte or 128 byte response to challenge");
			}
			dataHeader[1] = (byte) (2 + response.Length) ;
			dataHeader[3] = (byte) response.Length;
			if (response.Length == 128)
				dataHeader = new byte[] { 0x7C, 0x81, 0x83, 0x82, 0x81, 0x80 };
			
			aCmd= new CardCommandAPDU(PIVC.CLA, PIVC.INS_GENERAL_AUTHENTICATE, algorithmReference, keyReference, dataHeader) ;
			aCmd.AppendData(response) ;

			aResp = m_aCard.SendCommand(aCmd) ;

			if (aResp.SW != 0x9000)
			{
				m_lastErrorMessage = "ERROR: card rejected response" ;
				return (false) ;
			}
			else
			{
				return (true) ;
			}
		}


		public void LogIntoCardApplication()
		{
			
			throw new PivCardException(PivCardErrorCode.NotImplemented) ;
		} // end of LogIntoCardApplication


		public void LogOutOfCardApplication()
		{
			throw new PivCardException(PivCardErrorCode.NotImplemented) ;
		}

		// CLA INS P1 P2 LC [Data 5CL Tag list 53L  Data]  Le
		// Tag list = 5C [which objectId to put]
		// Data = 53  [data that we want to store into the container]
		// putdata BD - 5C 83 5F C1 05 53 82 03 0A 30 39


		/// <summary>
		/// Stores PIV cert on the card
		/// </summary>
        /// 
		public bool PutData (byte[] vbObjectId, byte[] data)
		{
			byte cla = PIVC.CLA ;
			int lastIdx = 0;
			int offset = 0;
			int totalData = 0 ;
			byte[] bufData = new byte[ 261] ;

			int bufIdx = 0 ;

			bool first = true ;

			CardResponseAPDU aResp ;
			CardCommandAPDU aCmd;

			bufData[bufIdx++] = 0x5C ;
			bufData[bufIdx++] = (byte)  vbObjectId.Length ;

			Array.Copy (vbObjectId, 0, bufData, bufIdx, vbObjectId.Length) ;
			bufIdx +=vbObjectId.Length ;

			//aad ber len
				
			bufData[bufIdx++] = 0x53 ;
			if (data.Length > 0xff)
			{
					bufData[bufIdx++] = (byte) 0x82;
					bufData[bufIdx++] = (byte) ((data.Length & 0xff00)>>8)  ;
			}
			else if (data.Length > 0x7f)
					bufData[bufIdx++] = (byte) 0x81;
			bufData[bufIdx++] = (byte) (data.Length & 0x00FF);

			lastIdx = data.Length;
    
			totalData = lastIdx ;


			while (lastIdx > 0)
			{
				if (first)
				{
					// Example with a 3-byte id and 1000 bytes of data. The header 5C 03 id 53 82
					// 03 E8 is 9 bytes, so the first piece carries 246 data bytes. The rest, 754
					// bytes, goes as 255 and 255 bytes with CLA 0x10, then 244 bytes with CLA 0.
					if (lastIdx + bufIdx <= 0xFF)
					{
						offset = lastIdx ;
						cla = PIVC.CLA ;
					}
					else
					{
						offset = 0xFF -  bufIdx ;
						cla = PIVC.CLA_CHAINING ;
					}
					first = false ;

					byte[] xdata = new byte[bufIdx + offset];
					Array.Copy (bufData, 0 , xdata, 0, bufIdx) ;

					Array.Copy (data, 0 , xdata, bufIdx, offset) ;
					aCmd = new CardCommandAPDU(cla, PIVC.INS_PUT_DATA, 0x3F, 0xFF, xdata);

				 	aResp = m_aCard.SendCommand(aCmd);
					if (aResp.SW != 0x9000)
					{
						return (false);
					}
					// everything went well

				} // end of if first
				else 
				{
					if (lastIdx > 0xff)
					{
						offset = 0xFF ;
						cla = PIVC.CLA_CHAINING ;
					}
					else 
					{
						offset = lastIdx ;
						cla = PIVC.CLA ;
					}
					byte[] xdata = new byte[offset];

					// The next piece starts where the previously sent bytes end, at totalData -
					// lastIdx.
					Array.Copy (data, totalData-lastIdx, xdata, 0, offset) ;
					aCmd = new CardCommandAPDU(cla, PIVC.INS_PUT_DATA, 0x3F, 0xFF, xdata);
				 	aResp = m_aCard.SendCommand(aCmd);
					if (aResp.SW != 0x9000)
					{
						return (false);
					}

							
				} // end of else not first
				lastIdx = lastIdx - offset ;

			} // end of while lastIdx
		
			return (true);







			
		} 	// end of PutData

		/// <summary>
		/// The PIN must be up to 8 ASCII digits. It is padded with 0xFF to 8 bytes, e.g. "1234"
		/// becomes 31 32 33 34 FF FF FF FF, and verified against key reference 0x80. remainingTries
		/// is written only on a 63Cx reply. Statuses other than 9000, 6A80 and 63Cx, such as 6983,
		/// throw.
		/// </summary>
		public bool VerifyPin(String pin, ref int remainingTries)
		{
			byte qualifier = 0x80 ;

			char[] cPin = pin.ToCharArray();

			if (pin.Length > 8 || cPin.Length > 8)
			{
				m_lastErrorMessage = "ERROR: PIN must consist 8 or less numeric digit" ;
				return (false) ;

			}

			byte[] pinData = CardHex.ToByteArray("FFFFFFFFFFFFFFFF");
			for(int i=0; i< pin.Length; i++)
			{
				if (cPin[i] < '0' || cPin[i] > '9')
				{
					m_lastErrorMessage = "ERROR: PIN must consist 8 or less numeric digit" ;
					return (false) ;

				}	
				pinData[i] = (byte)  cPin[i] ;
			}

			CardCommandAPDU card_command = new CardCommandAPDU(PIVC.CLA, 0x20, 0, qualifier, pinData) ;   
			CardResponseAPDU card_response  = m_aCard.SendCommand(card_command) ;
			/*
				 * PASS               SW1SW2 = 9000  success
				 *
				 * Card blocked       SW1SW2 = 6983
				 *
				 * FAIL               SW1SW2 = 63CX where X is number of tries left
				 */
			
			switch (card_response.SW)
			{
				case 0x6a80:	// wrong PIN. PIN is still in transport mode. Change PIN before using it!
						// see http://msdn.microsoft.com/en-us/library/windows/desktop/aa374129%28v=vs.85%29.as
					m_lastErrorMessage = "Wrong PIN. PIN is still in transport mode. Change PIN before using it!" ;
					return (false) ;

				default:		// response 0x63cx => number of tries left
					if ((card_response.SW & 0xFFF0) == 0x63C0)
					{
						remainingTries = card_response.SW2 & 0x0000000f ;
						m_lastErrorMessage = "Wrong PIN. You have " + remainingTries + " left before the PIN is blocked." ;
						return (false);
					}
					break;

				case 0x9000:
					break;
			}
			if (card_response.SW !=0x9000)
			{

					throw new Exception ("Unexpected card response") ;
			}
			return (true);
		}
		/// <summary>
		/// Sends the PIN bytes unchanged and returns the raw status word. LastError is set on 6A80
		/// and 63Cx but is not cleared otherwise.
		/// </summary>
		public int Verify (int keyReference, byte[] pin)
		{


			CardCommandAPDU card_command = new CardCommandAPDU(PIVC.CLA, 0x20, 0, (byte) keyReference, pin) ;   
			CardResponseAPDU card_response  = m_aCard.SendCommand(card_command) ;
			/*
				 * PASS               SW1SW2 = 9000  success
				 *
				 * Card blocked       SW1SW2 = 6983
				 *
				 * FAIL               SW1SW2 = 63CX where X is number of tries left
				 */
			if (card_response.SW == 0x6a80)
			{
				m_lastErrorMessage = "Wrong PIN. PIN is still in transport mode. Change PIN before using it!" ;
			}
			if ((card_response.SW & 0xFFF0) == 0x63C0)
			{
				int remainingCount = card_response.SW2 & 0x0000000f ;
				m_lastErrorMessage = "Wrong PIN. You have " + remainingCount + " left before the PIN is blocked." ;
				//		0x69 0x83 PIN is blocked
				//		0x63 0xCz Pin verification fails. n x z Remaining retrycounter, here x 00001111 (hex 0F)
			}

			return (card_response.SW) ;
		} // end of Verify
			
			

		public string GetVersion()
		{
			string version = "FendaTra.CardModule.PIV rev. 15JUL2019" ;
			return (version);
		} // end of GetVersion


		/// <summary>
		/// Returns true once the first status is 9000 or 61xx. Statuses of later GET RESPONSE
		/// rounds do not change the result, and the collected data is dropped.
		/// </summary>
		public bool SelectApplet (byte[] aid)
		{
			if (m_aCard == null)
			{
				throw new ArgumentNullException() ;
			}
			bool bRes = false;
			byte bGetResponseLen = 0;

			CardCommandAPDU aCmd = new CardCommandAPDU(PIVC.CLA, 0xA4, 0x04, 0x00, aid);
			CardResponseAPDU aResp = m_aCard.SendCommand(aCmd);
			if (aResp.SW1 == 0x61 || aResp.SW == 0x9000)
			{
				byte[] bufData = aResp.GetData();
				int offset = 0 ;
				if (bufData != null)
					offset += bufData.Length ;

				while(aResp.SW1 == 0x61)		// more data coming
				{
					// Send 'Get Response' command APDU
					bGetResponseLen = aResp.SW2;
					CardCommandAPDU aCmd2 = new CardCommandAPDU(PIVC.CLA, 0xC0, 0x00, 0x00, bGetResponseLen);
					aResp = m_aCard.SendCommand(aCmd2);

					if (aResp.SW1 == 0x61 || aResp.SW == 0x9000)
					{
						// Retrieve 'Get Response' command response data

						byte[] tmpData = aResp.GetData();
						Array.Resize(ref bufData, offset + tmpData.Length);
						tmpData.CopyTo(bufData, offset);
						offset = bufData.Length ;

					}
				}
				bRes = true;
			}
			return bRes;
		}


		/// <summary>
		/// Selects PIVC.AID and returns the full select response, joined across GET RESPONSE
		/// rounds; this may be null if the card sent no data. A final status other than 9000 throws
		/// PivCardException with UnknownCard.
		/// </summary>
		public byte[] SelectCardApplication()
		{
			if (m_aCard == null)
			{
				throw new ArgumentNullException() ;
			}

			int offset = 0 ;
			byte bGetResponseLen = 0;
            byte[] bufData = null;

			CardCommandAPDU aCmd = new CardCommandAPDU(PIVC.CLA, 0xA4, 0x04, 0x00, PIVC.AID);
			CardResponseAPDU aResp = m_aCard.SendCommand(aCmd);

			/* SW1 and SW2
			 6283 Warning. Data may be corrupted. Command executed. Initialization is Recommended.
			 6600 Information (No Action Required).
			 6700 Wrong length (Wrong block). Initialization required.  SW2 = Actual length
			 6800 Functions in CLA not supported. (Command Counter enabled...).
			 6900 Command not allowed.
			 6C00 Wrong length (Transaction mode 2 – Short APDUs).
			 6D00 Instruction not supported.
			 6E00 Instruction class not supported.
			 6F00 Technical Problem.
			 9000 Successful execution
			 */
			bufData = aResp.GetData();
			if (bufData != null)
				offset += bufData.Length ;
			while(aResp.SW1 == 0x61)		// more data coming
			{
				// Send 'Get Response' command APDU
				bGetResponseLen = aResp.SW2;
				CardCommandAPDU aCmd2 = new CardCommandAPDU(PIVC.CLA, 0xC0, 0x00, 0x00, bGetResponseLen);
				aResp = m_aCard.SendCommand(aCmd2);

				if (aResp.SW1 == 0x61 || aResp.SW == 0x9000)
				{
					// Retrieve 'Get Response' command response data

					byte[] tmpData = aResp.GetData();
					Array.Resize(ref bufData, offset + tmpData.Length);
					tmpData.CopyTo(bufData, offset);
					offset = bufData.Length ;

				}
			} // end of while
			if (aResp.SW != 0x9000)
			{
				throw new PivCardException(PivCardErrorCode.UnknownCard) ;
			}


			return (bufData);
		} // end of SelectCardApplication

		/// <summary>
		/// Only _challengeCard and SendResponseToChallenge reset this at the start. Other methods
		/// keep the previous text when they succeed.
		/// </summary>
		public string LastError 
		{
			get 
			{
				return (m_lastErrorMessage) ;
			}
		}
    #endregion


		   /// <summary>
		   /// Maps a key reference to the object id of its certificate. Unmapped references give
		   /// null.
		   /// </summary>
		   public byte[] GetX509CertObjectId(byte keyRef)
		{
				switch(keyRef)
				{
					case PivCard.KEY_REFERENCE_PIV_AUTHENTICATION:
						return ( PIV_OBJECTID.X509_PIV_AUTHENTICATION) ; 
                    case PivCard.KEY_REFERENCE_DIGITAL_SIGNATURE:
                        return (PIV_OBJECTID.X509_DIGITAL_SIGNATURE);
                    case PivCard.KEY_REFERENCE_KEY_MANAGEMENT:
                        return (PIV_OBJECTID.X509_KEY_MANAGENMENT);
					case  PivCard.KEY_REFERENCE_CARD_AUTHENTICATION:
						return (PIV_OBJECTID.X509_CARD_AUTHENTICATION);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_1:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT1_RETIRED);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_2:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT2_RETIRED);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_3:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT3_RETIRED);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_4:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT4_RETIRED);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_5:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT5_RETIRED);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_6:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT6_RETIRED);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_7:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT7_RETIRED);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_8:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT8_RETIRED);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_9:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT9_RETIRED);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_10:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT10_RETIRED);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_11:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT11_RETIRED);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_12:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT12_RETIRED);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_13:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT13_RETIRED);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_14:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT14_RETIRED);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_15:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT15_RETIRED);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_16:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT16_RETIRED);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_17:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT17_RETIRED);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_18:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT18_RETIRED);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_19:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT19_RETIRED);
					case  PivCard.KEY_REFERENCE_RETIRED_X509_20:
						return (PIV_OBJECTID.X509_KEY_MANAGENMENT20_RETIRED);
				}
				return (null) ;

		} //end of GetX509CertOid

		#region IDispose



		~PivCardEdge()
		{
		}





		#endregion IDispose



	} //end of class PivCardEdge
	

	/// <summary>
	/// Exception thrown by the PIV card functions, carrying a PIV card error code.
	/// </summary>
	public sealed class PivCardException: System.ApplicationException
	{
		#region Member Variables

		private PivCardErrorCode m_nErrorCode;	// error code

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the error code.
		/// </summary>

		public PivCardErrorCode ErrorCode
		{
			get
			{
 				return this.m_nErrorCode ;
			}
		}

	#endregion



		/// <summary>
		/// Constructor
		/// </summary>

	public PivCardException (PivCardErrorCode nErrorCode)
	{
		m_nErrorCode = nErrorCode ;

	} // end of constructor



	/// <summary>
	/// Returns a non-localized string for the exception
	/// </summary>

	override public System.String ToString ()
	{
		string msg = "";

		// Codes other than the three listed print "Unknown error." The numeric code is always
		// appended.
		switch	(this.m_nErrorCode)
		{

			case PivCardErrorCode.InternalError:
				msg = "Internal error.";
				break;

			case PivCardErrorCode.UnknownError:
				msg = "Unknown error.";
				break;

			case PivCardErrorCode.NotImplemented:
				msg = "This API function or functionality is not implemented.";
				break;
			default:
				msg = "Unknown error.";
				break;


		} // end of switch m_nErrorCode

		return String.Format ("FendaTra.CardModule.PIV rev. 15JUL2019 ERROR: {0} ({1})", msg, m_nErrorCode) ;

	} // end of ToString


} // end PivCardException

	
} // end of namespace
