/// <summary>
/// Holds a label with its values, text and number.
/// </summary>
internal struct LabeledValue
{
	public string Label;

	public string[] Values;

	public string Text;

	public int Number;
}
