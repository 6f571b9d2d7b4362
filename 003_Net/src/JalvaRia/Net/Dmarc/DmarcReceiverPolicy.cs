/*
 * DMARC receiver policies: none, quarantine or reject, with none as the zero value.
 */
namespace JalvaRia.Net.Dmarc;

public enum DmarcReceiverPolicy
{
	none,
	quarantine,
	reject
}
