/*
 * DKIM verification outcomes, with none as the default zero value.
 */
namespace JalvaRia.Net.Dkim;

public enum DkimResult
{
	none,
	pass,
	fail,
	policy,
	neutral,
	temperror,
	permerror
}
