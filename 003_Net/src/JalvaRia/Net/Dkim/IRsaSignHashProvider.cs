/*
 * RSA sign-or-verify contract: pick a hash, initialize with a key string, feed data through
 * BlockUpdate, then generate or check a signature.
 */
namespace JalvaRia.Net.Dkim;

public interface IRsaSignHashProvider
{
	DkimHashAlgorithm Algorithm { get; set; }

	void BlockUpdate(byte[] input, int offset, int count);

	void Clear();

	byte[] GenerateSignature();

	void Init(bool forSigning, string key);

	bool VerifySignature(byte[] signature);
}
