/*
 * DKIM canonicalization modes, simple or relaxed, with simple as the zero value.
 */
namespace JalvaRia.Net.Dkim;

public enum DkimCanonAlgorithms
{
	simple,
	relaxed
}
