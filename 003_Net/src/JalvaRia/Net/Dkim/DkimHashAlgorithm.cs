/*
 * DKIM hash choices; because they start at 1, the value 0 has no name.
 */
namespace JalvaRia.Net.Dkim;

public enum DkimHashAlgorithm
{
	sha1 = 1,
	sha256
}
