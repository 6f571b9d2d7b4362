/*
 * DMARC evaluation outcomes, with none as the default zero value.
 */
namespace JalvaRia.Net.Dmarc;

public enum DmarcResult
{
	none,
	pass,
	fail,
	temperror,
	permerror
}
