/*
 * One A lookup result, holding the address both as an IPAddress and as text.
 */
using System.Net;

namespace JalvaRia.Net.Dns;

public struct DNS_A_DATA
{
	public IPAddress Address;

	public string AddressString;
}
