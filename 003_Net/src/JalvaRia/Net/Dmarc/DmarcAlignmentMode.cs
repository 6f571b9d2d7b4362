/*
 * DMARC alignment modes: relaxed, which is the zero value, or strict.
 */
namespace JalvaRia.Net.Dmarc;

public enum DmarcAlignmentMode
{
	relaxed,
	strict
}
