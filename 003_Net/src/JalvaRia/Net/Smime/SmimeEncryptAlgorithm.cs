/*
 * S/MIME content encryption algorithm choices, with RC2 as the default zero value.
 */
namespace JalvaRia.Net.Smime;

public enum SmimeEncryptAlgorithm
{
	RC2,
	RC4,
	DES,
	E3DES,
	RAES_PKCS1_v15_128,
	RAES_PKCS1_v15_192,
	RAES_PKCS1_v15_256,
	RAES_OAEP_128,
	RAES_OAEP_192,
	RAES_OAEP_256
}
