/*
 * SPF check outcomes; pass is the zero value, so an unset SpfResult reads as pass.
 */
namespace JalvaRia.Net.Spf;

public enum SpfResult
{
	pass,
	fail,
	softfail,
	neutral,
	none,
	permerror,
	temperror
}
