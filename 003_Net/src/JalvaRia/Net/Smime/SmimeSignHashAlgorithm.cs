/*
 * S/MIME signing hash choices, from SHA1, the zero value, to MD5.
 */
namespace JalvaRia.Net.Smime;

public enum SmimeSignHashAlgorithm
{
	SHA1,
	SHA256,
	SHA384,
	SHA512,
	MD5
}
