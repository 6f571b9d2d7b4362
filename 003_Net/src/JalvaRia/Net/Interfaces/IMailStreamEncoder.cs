/*
 * Contract to encode a byte range into a string and decode a string back to bytes.
 */
namespace JalvaRia.Net.Interfaces;

public interface IMailStreamEncoder
{
	string Encode(byte[] data, int index = 0, int length = -1);
	byte[] Decode(string data);
}
