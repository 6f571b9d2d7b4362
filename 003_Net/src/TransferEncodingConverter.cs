using System;

using JalvaRia.Net.Mail;

/// <summary>
/// <see cref="TransferEncodingConverter"/> class converts between transfer encoding types and their names.
/// </summary>
internal static class TransferEncodingConverter
{
	/// <summary>
	/// Converts enums to corresponding string.
	/// </summary>
	/// <param name="type">encoding type</param>
	/// <returns>string value of the corresponding encoding type</returns>
	public static string GetEncodingName(TransferEncodingType type)
	{
		// A value not listed here yields an empty name.
		string result = String.Empty;
		switch (type)
		{
			case TransferEncodingType.Encoding7bit:
				result = "7bit";
				break;
			case TransferEncodingType.Encoding8bit:
				result = "8bit";
				break;
			case TransferEncodingType.EncodingQuotedPrintable:
				result = "quoted-printable";
				break;
			case TransferEncodingType.EncodingBase64:
				result = "base64";
				break;
			case TransferEncodingType.EncodingBinary:
				result = "binary";
				break;
		}
		return result;
	}

	/// <summary>
	/// Converts string to corresponding enumeration value.
	/// </summary>
	/// <param name="value">string presentation of the enum, eg. "7bit" for Encoding7bit</param>
	/// <returns>The matching encoding type.</returns>
	public static TransferEncodingType ParseEncodingType(string value)
	{
		// Any unknown or null name falls back to 7bit, so this method never fails. The comparison
		// ignores case.
		TransferEncodingType result = TransferEncodingType.Encoding7bit;
		if (String.Compare(value, "base64", true) == 0)
			result = TransferEncodingType.EncodingBase64;
		else if (String.Compare(value, "quoted-printable", true) == 0)
			result = TransferEncodingType.EncodingQuotedPrintable;
		else if (String.Compare(value, "7bit", true) == 0)
			result = TransferEncodingType.Encoding7bit;
		else if (String.Compare(value, "8bit", true) == 0)
			result = TransferEncodingType.Encoding8bit;
		else if (String.Compare(value, "binary", true) == 0)
			result = TransferEncodingType.EncodingBinary;

		return result;
	}
}
