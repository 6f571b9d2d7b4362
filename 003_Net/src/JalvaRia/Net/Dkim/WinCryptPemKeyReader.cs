using System;
using System.ComponentModel;
using System.Text;
using System.Runtime.InteropServices;
using JalvaRia.Net.PInvoke;

using static JalvaRia.Net.PInvoke.WinCrypt;

namespace JalvaRia.Net.Dkim;

public class WinCryptPemKeyReader
{
	/// <summary>
	/// Calculates the base64 representation of the given byte array
	/// </summary>
	/// <param name="bytes">Array of bytes to convert to base64 representation</param>
	/// <param name="flags">Format flags to be used</param>
	/// <returns>Base64 representation of the given bytes</returns>
	/// <exception cref="Win32Exception"></exception>
	static string bytesToBase64(byte[] bytes, uint flags)
	{
		StringBuilder buffer = null;
		uint resultBufferLength = 0;
		
		// The first call passes a null buffer, so the API only writes the needed length in
		// characters into resultBufferLength.
		if (!CryptBinaryToString(bytes, (uint)bytes.Length, flags, buffer, ref resultBufferLength))
			throw new Win32Exception();
			
		// The StringBuilder capacity comes from the size query, so the second call has room to
		// write into it.
		buffer = new StringBuilder((int)resultBufferLength);
		
		if (!CryptBinaryToString(bytes, (uint)bytes.Length, flags, buffer, ref resultBufferLength))
			throw new Win32Exception();
		return buffer.ToString();
	}
	
	/// <summary>
	/// Converts given base64 string into array of bytes
	/// </summary>
	/// <param name="base64">Base64 encoded string to be de-coded btyo array of bytes</param>
	/// <param name="flags">Format specification flags which determines the format of input string</param>
	/// <returns>Array of bytes resulted from converting the base64 string</returns>
	/// <exception cref="Win32Exception"></exception>
	static byte[] base64ToBytes(string base64, uint flags)
	{
		byte[] bytes = null;
		uint resultBufferLength = 0,
			 skipChars = 0,
			 bytesUsed = 0;
			 
		// A null output buffer makes this a size query. resultBufferLength receives the number of
		// decoded bytes.
		if (!CryptStringToBinary(base64, (uint)base64.Length, flags, bytes, ref resultBufferLength, ref skipChars, ref bytesUsed))
			throw new Win32Exception();
		bytes = new byte[resultBufferLength];
		// On the second call, resultBufferLength is passed as the buffer size and then updated to
		// the bytes actually written.
		if (!CryptStringToBinary(base64, (uint)base64.Length, flags, bytes, ref resultBufferLength, ref skipChars, ref bytesUsed))
			throw new Win32Exception();
		return bytes;
	}

	static byte[] encodeCertObj(byte[] bytes, UIntPtr asn1_object_identifier)
	{
		byte[] encodedBytes = null;
		uint encodedBytesLength = 0;

		// This is a size query with a null output. encodedBytesLength receives the DER length the
		// second call needs.
		if (!CryptEncodeObjectEx(X509_ASN_ENCODING | PKCS_7_ASN_ENCODING,
							 asn1_object_identifier,
							 bytes,
							 0,
							 UIntPtr.Zero,
							 encodedBytes,
							 ref encodedBytesLength))
		{
			throw new Win32Exception();
		}

		encodedBytes = new byte[encodedBytesLength];

		if (!CryptEncodeObjectEx(X509_ASN_ENCODING | PKCS_7_ASN_ENCODING,
							asn1_object_identifier,
							bytes,
							0,
							UIntPtr.Zero,
							encodedBytes,
							ref encodedBytesLength))
		{
			throw new Win32Exception();
		}

		return encodedBytes;
	}

	/// <summary>
	/// Decodes byte array into internal structure
	/// </summary>
	/// <param name="bytes">Byte array to be converted to internal structure</param>
	/// <param name="asn1_object_identifier">Windows Cryptographic API object identifier that defines the type of internal structure</param>
	/// <returns>Byte array created out of internal structure</returns>
	/// <exception cref="Win32Exception"></exception>
	static byte[] decodeCertObj(byte[] bytes, UIntPtr asn1_object_identifier)
	{
		byte[] decodedBytes = null;
		uint decodedBytesLength = 0;

		// This size query returns the length of the decoded structure that asn1_object_identifier
		// selects.
		if (!CryptDecodeObjectEx(X509_ASN_ENCODING | PKCS_7_ASN_ENCODING,
								 asn1_object_identifier,
								 bytes,
								 (uint)bytes.Length,
								 0,
								 UIntPtr.Zero,
								 decodedBytes,
								 ref decodedBytesLength))
		{
			throw new Win32Exception();
		}

		decodedBytes = new byte[decodedBytesLength];
		if (!CryptDecodeObjectEx(X509_ASN_ENCODING | PKCS_7_ASN_ENCODING,
								 asn1_object_identifier,
								 bytes,
								 (uint) bytes.Length,
								 0,
								 UIntPtr.Zero,
								 decodedBytes,
								 ref decodedBytesLength))
		{
			throw new Win32Exception();
		}

		return decodedBytes;
	}

	/// <summary>
	/// Imports RSA Private Key in PEM format into given context
	/// </summary>
	/// <param name="hProv">Handle to cryptographic context to be used for key import</param>
	/// <param name="input">Text representation of the key</param>
	/// <returns>Handle to cryptographic key</returns>
	/// <exception cref="Win32Exception"></exception>
	public static UIntPtr ImportPrivateKey(UIntPtr hProv,
										  	 string input)
	{
		// BASE64_ANY accepts the text with or without PEM header lines, so output of
		// exportPrivateKey round-trips here. Decoding PKCS_RSA_PRIVATE_KEY turns the ASN.1 key
		// back into the PRIVATEKEYBLOB form that CryptImportKey expects.
		byte[] encodedKey = decodeCertObj(base64ToBytes(input, CRYPT_STRING_BASE64_ANY), PKCS_RSA_PRIVATE_KEY);
		UIntPtr hKey = UIntPtr.Zero;
		// CRYPT_EXPORTABLE lets the imported key be exported again later. The caller owns the
		// returned handle and must destroy it.
		if (!CryptImportKey(hProv, encodedKey, (uint)encodedKey.Length, UIntPtr.Zero, CRYPT_EXPORTABLE, ref hKey))
			throw new Win32Exception();
		return hKey;
	}

	/// <summary>
	/// Imports specified RSA Public Key into given context
	/// </summary>
	/// <param name="hProv">Handle to Cryptographic context to be used for key import</param>
	/// <param name="input">The plain text representation of the key</param>
	/// <returns>Handle to cryptographic key</returns>
	/// <exception cref="Win32Exception"></exception>
	public static UIntPtr ImportPublicKey(UIntPtr hProv,
										 	string input)
	{
		// Decoding as X509_PUBLIC_KEY_INFO gives the structure CryptImportPublicKeyInfo reads. Its
		// input is the same text exportPublicKey produces.
		byte[] encodedKey = decodeCertObj(base64ToBytes(input, CRYPT_STRING_BASE64_ANY), X509_PUBLIC_KEY_INFO);
		UIntPtr hKey = UIntPtr.Zero;
		if (!CryptImportPublicKeyInfo(hProv,
									  X509_ASN_ENCODING | PKCS_7_ASN_ENCODING,
									  encodedKey,
									  ref hKey))
		{
			throw new Win32Exception();
		}

		return hKey;
	}

	/// <summary>
	/// Verifies if the given certificate has private key associated with it
	/// </summary>
	/// <param name="hCert">Handle to certificate to be verifies for private key</param>
	/// <returns>true if certificate has private key associated with it; otherwise, false</returns>
	static bool verifyPrivateKeyExists(UIntPtr hCert)
	{
		if (hCert == UIntPtr.Zero)
			return false;
		byte[] certProvInfo = null;
		uint len = 0;
		// With a null buffer this only asks for the property size. Success means the certificate
		// carries key provider info, which is taken as having a private key.
		return CertGetCertificateContextProperty(hCert, CERT_KEY_PROV_INFO_PROP_ID, certProvInfo, ref len);
	}

	/// <summary>
	/// Removes container associated with the given certificate and sets flags specific to private key storage
	/// </summary>
	/// <param name="hCert">Handle to certificate containing private key information</param>
	/// <param name="keyLocation">Flag specifying where the key information is saved</param>
	/// <exception cref="Win32Exception"></exception>
	static void deleteContainer(UIntPtr hCert, uint keyLocation)
	{
		if (hCert == UIntPtr.Zero)
			return;
		
		byte[] certProvInfo = null;
		uint certProvInfoLength = 0;
		// The first call with a null buffer only reports the size. The second call fills the
		// buffer of that size.
		if (!CertGetCertificateContextProperty(hCert, CERT_KEY_PROV_INFO_PROP_ID, certProvInfo, ref certProvInfoLength))
			throw new Win32Exception();

		certProvInfo = new byte[certProvInfoLength];
		if (!CertGetCertificateContextProperty(hCert, CERT_KEY_PROV_INFO_PROP_ID, certProvInfo, ref certProvInfoLength))
			throw new Win32Exception();

		CRYPT_KEY_PROV_INFO keyProvInfo = fromBytes<CRYPT_KEY_PROV_INFO>(certProvInfo);
		uint deleteFlags = CRYPT_DELETEKEYSET | keyLocation;
		UIntPtr hProv = UIntPtr.Zero;
		
		// With CRYPT_DELETEKEYSET this call deletes the named container instead of opening it, and
		// no usable handle comes back. Its result is not checked, so cleanup goes on even if the
		// container is already gone.
		CryptAcquireContext(ref hProv,
							 keyProvInfo.pwszContainerName,
							 keyProvInfo.pwszProvName,
							 keyProvInfo.dwProvType,
							 deleteFlags);
		
	}

	/// <summary>
	/// Exports key pair for DKIM from PFX keystore resurces
	/// </summary>
	/// <param name="fileName">PFX file to export key pair from</param>
	/// <param name="password">Password protecting the file</param>
	/// <param name="keyLocation">Specifies where the PFX file is kept</param>
	/// <param name="keyFormat">The formart public key is saved</param>
	/// <returns>An array of strings containing plain text representation of public and private key in that respective order</returns>
	/// <exception cref="Win32Exception"></exception>
	public static string[] ExportKeyPairFromPFX(string fileName,
													string password,
													uint keyLocation = 32u,
													uint keyFormat = 1u)
	{
		UIntPtr hStore = UIntPtr.Zero,
			   hCert = UIntPtr.Zero,
			   hProv = UIntPtr.Zero,
			   hKey = UIntPtr.Zero;
		try
		{
			CRYPT_DATA_BLOB dataBlob = readPFXFile(fileName);
			// CRYPT_EXPORTABLE is needed here, or the later PRIVATEKEYBLOB export from the
			// imported key fails. Importing the PFX persists the keys in a container at
			// keyLocation, and the finally block removes that container again.
			if ((hStore = PFXImportCertStore(ref dataBlob, password, keyLocation | CRYPT_EXPORTABLE)) == UIntPtr.Zero)
				throw new Win32Exception();
			
			// Bulunan tüm sertifikaları dolaşarak içinde private key saklayanı buluyoruz.
			byte[] hashValue = null;
			// Passing the previous hCert continues the enumeration and frees that previous
			// context. Only the certificate we break on stays owned here.
			while ((hCert = CertFindCertificateInStore(hStore,
													   PKCS_7_ASN_ENCODING | X509_ASN_ENCODING,
													   0,
													   CERT_FIND_ANY,
													   hashValue,
													   hCert)) != UIntPtr.Zero)
			{
				// The first certificate that carries key provider info wins. Any later ones are
				// not looked at.
				if (verifyPrivateKeyExists(hCert))
					break;
			}

			// Eğer bulmamış ise kütüphanenin bulamadığını bildiriyoruz.
			if (hCert == UIntPtr.Zero)
				throw new Win32Exception((int)CRYPT_E_NOT_FOUND);

			// Bulunan sertifikaya karşılık gelen şifreleme provider'ını açıyoruz.
			uint keySpec = 0;
			bool callerFreeProv = false;
			// USE_PROV_INFO makes the provider come from the certificate's key provider property,
			// which is the same one deleteContainer later removes.
			if (!CryptAcquireCertificatePrivateKey(hCert,
												   CRYPT_ACQUIRE_USE_PROV_INFO_FLAG,
												   UIntPtr.Zero,
												   ref hProv,
												   ref keySpec,
												   ref callerFreeProv))
			{
				throw new Win32Exception();
			}

			// Key Provider üzerinden bizzat keyi açıyoruz
			if (!CryptGetUserKey(hProv, keySpec, ref hKey))
				throw new Win32Exception();
			
			
			// Her şey normal çalışırsa bulduğumuz public key'i metin formatına çeviriyoruz.
			string strPublicKey = exportPublicKey(hProv, keySpec, keyFormat);

			// The public key is read from the provider and the private key from the key handle, so
			// both must stay open until here.
			string strPrivateKey = exportPrivateKey(hKey, keyFormat);

			// The order is public key first, then private key.
			return new string[] {strPublicKey, strPrivateKey};
		}
		finally
		{
			// Dışardan gelen bir error olursa, bizim tarafımızdan handle edilmek üzere,
			// hepsini serbest bırakıyoruz.
			if (hKey != UIntPtr.Zero)
				CryptDestroyKey(hKey);

			// Cleanup order matters. deleteContainer reads a property of the certificate, so it
			// must run before CertFreeCertificateContext. The key is destroyed before its provider
			// is released.
			if (hCert != UIntPtr.Zero)
			{
				deleteContainer(hCert, keyLocation);
				CertFreeCertificateContext(hCert);
			}

			if (hProv != UIntPtr.Zero)
				CryptReleaseContext(hProv, 0);

			if (hStore != UIntPtr.Zero)
				CertCloseStore(hStore, 0);
		}
	}
	
	/// <summary>
	///  Retrieves certificate fron PFX keystore
	/// </summary>
	/// <param name="fileName">PFX file containing the certificate to be loaded</param>
	/// <returns>CRYPT_DATA_BLOB structure handling pointer to PFX file</returns>
	static CRYPT_DATA_BLOB readPFXFile(string fileName)
	{
		using (System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
        {
            // fs.Length is a long, and the cast to uint assumes a file under 4 GB.
            uint length = (uint)fs.Length;
            byte[] data = new byte[fs.Length];
            fs.Read(data, 0, data.Length);
            return new CRYPT_DATA_BLOB()
            {
                cbData = length,
                pbData = getIntPtr(data)
            };
        }
	}

	/// <summary>
	/// Generates cryptographic key pair for DKIM signing and verification
	/// </summary>
	/// <param name="keyLength">RSA key length, placed in the upper 16 bits; Default to 1024 bits</param>
	/// <param name="keySpec">Key algorithm to be generated; Default to key exchange</param>
	/// <param name="keyFormat">The format keys to be generated; Default to base64</param>
	/// <returns>An aray of strings containing public and private key pair in respective order</returns>
	/// <exception cref="Win32Exception"></exception>
	public static string[] GenerateKeyPair(uint keyLength = 1024u << 16, 
													uint keySpec = 1u,
													uint keyFormat = 1u)
	{
		UIntPtr hCryptProv = UIntPtr.Zero,
			   hKey = UIntPtr.Zero;
		try
		{
			// A verify context holds no container, so the new key pair lives only in memory and no
			// stored key is replaced. Creating a machine keyset is only the fallback.
			if (!CryptAcquireContext(ref hCryptProv,
									null,
									MS_DEF_PROV,
									PROV_RSA_FULL,
									CRYPT_VERIFYCONTEXT)) //couldn't acquire a verify context
			{
				if (!CryptAcquireContext(ref hCryptProv, null, MS_DEF_PROV, PROV_RSA_FULL, CRYPT_MACHINE_KEYSET | CRYPT_NEWKEYSET))
					throw new Win32Exception();
			}
			
			// The bit size sits in the upper 16 bits of the flags. The default 1024u << 16 is
			// 0x04000000, and OR-ing in CRYPT_EXPORTABLE keeps the low flag bits free. Without
			// exportable, exportPrivateKey fails.
			if (!CryptGenKey(hCryptProv, keySpec, keyLength | CRYPT_EXPORTABLE, ref hKey))
				throw new Win32Exception();

			// The public key is exported through the provider and keySpec, not through hKey, so
			// keySpec must match the one the key was generated with.
			string strPublicKey = exportPublicKey(hCryptProv, keySpec, keyFormat);
			string strPrivateKey = exportPrivateKey(hKey, keyFormat);
			return new string[] {strPublicKey, strPrivateKey};
		}
		finally
		{
			// The key handle is destroyed before the provider context it belongs to is released.
			if (hKey != UIntPtr.Zero)
				CryptDestroyKey(hKey);

			if (hCryptProv != UIntPtr.Zero)
				CryptReleaseContext(hCryptProv, 0);
		}
	}
	
	/// <summary>
	/// Exports public key present in the given provider context the plain text representation
	/// </summary>
	/// <param name="hProv">Handle to cryptographic provider</param>
	/// <param name="keySpec">Algorithm to be used in the key export</param>
	/// <param name="keyFormat">Format of the plain text representation</param>
	/// <returns>Plain text representation of the exported key</returns>
	public string ExportPublicKey(UIntPtr hProv,
								  uint keySpec = 1u,
								  uint keyFormat = 1u)
	{
		return exportPublicKey(hProv, keySpec, keyFormat);
	}

	/// <summary>
	/// Exports specified cryptographic key to the plain text representation
	/// </summary>
	/// <param name="hKey">Handle to the key to be exported</param>
	/// <param name="keyFormat">Format of the plain text represenation</param>
	/// <returns>Plain text representation of the given cryptographic key</returns>
	/// <exception cref="Win32Exception"></exception>
	public string ExportPrivateKey(UIntPtr hKey,
								   uint keyFormat = 1u)
	{
		return exportPrivateKey(hKey, keyFormat);
	}

	/// <summary>
	/// Exports public key present in the given provider context the plain text representation
	/// </summary>
	/// <param name="hProv">Handle to cryptographic provider</param>
	/// <param name="keySpec">Algorithm to be used in the key export</param>
	/// <param name="keyFormat">Format of the plain text representation</param>
	/// <returns>Plain text representation of the exported key</returns>
	/// <exception cref="Win32Exception"></exception>
	static string exportPublicKey(UIntPtr hProv,
								  uint keySpec,
								  uint keyFormat)
	{
		byte[] publicKeyInfo = null;
		uint publicKeyInfoLength = 0;

		if (!CryptExportPublicKeyInfo(hProv, keySpec, X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, publicKeyInfo, ref publicKeyInfoLength))
			throw new Win32Exception();

		publicKeyInfo = new byte[publicKeyInfoLength];

		// The CERT_PUBLIC_KEY_INFO points into its own buffer, so the buffer stays pinned until
		// it is encoded.
		GCHandle pinned = GCHandle.Alloc(publicKeyInfo, GCHandleType.Pinned);
		try
		{
			if (!CryptExportPublicKeyInfo(hProv, keySpec, X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, publicKeyInfo, ref publicKeyInfoLength))
				throw new Win32Exception();

			// The CERT_PUBLIC_KEY_INFO is DER-encoded and then turned into text. ImportPublicKey
			// undoes both steps.
			return bytesToBase64(encodeCertObj(publicKeyInfo, X509_PUBLIC_KEY_INFO), keyFormat);
		}
		finally
		{
			pinned.Free();
		}
	}
	
	/// <summary>
	/// Exports private key in the given cryptographic context to the selected plain text format
	/// </summary>
	/// <param name="hKey">Handle to cryptographic context which contains the private key</param>
	/// <param name="keyFormat">Plain text format of the exported key</param>
	/// <returns>Plain text representation of the exported key</returns>
	/// <exception cref="Win32Exception"></exception>
	static string exportPrivateKey(UIntPtr hKey,
								   uint keyFormat)
	{
		byte[] privateKey = null;
		uint privateKeyLength = 0;

		// This fails unless the key was created or imported with CRYPT_EXPORTABLE. The first call
		// only returns the blob size.
		if (!CryptExportKey(hKey,
							 UIntPtr.Zero,
							 PRIVATEKEYBLOB,
							 0,
							 privateKey,
							 ref privateKeyLength))
		{
			throw new Win32Exception();
		}

		privateKey = new byte[privateKeyLength];

		if (!CryptExportKey(hKey,
							 UIntPtr.Zero,
							 PRIVATEKEYBLOB,
							 0,
							 privateKey,
							 ref privateKeyLength))
		{
			throw new Win32Exception();
		}

		// Encoding with PKCS_RSA_PRIVATE_KEY turns the PRIVATEKEYBLOB into ASN.1 RSA private key
		// form before it is turned into text.
		return bytesToBase64(encodeCertObj(privateKey, PKCS_RSA_PRIVATE_KEY), keyFormat);
	}
}
