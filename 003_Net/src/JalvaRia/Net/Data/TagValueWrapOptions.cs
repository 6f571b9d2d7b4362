/*
 * Chooses how a tag value is wrapped: automatically, quoted, or not at all.
 */
namespace JalvaRia.Net.Data;

public enum TagValueWrapOptions
{
	Auto,
	Quoted,
	NoWrap
}
