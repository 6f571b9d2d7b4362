namespace JalvaRia.Net.NF20Extension.Tasks;

/// <summary>
/// Bit flags with None as the zero value, so options can be combined.
/// </summary>
[System.Flags]
public enum TaskCreationOptions
{
	AttachedToParent = 4,
	DenyChildAttach = 8,
	HideScheduler = 16,
	LongRunning = 2,
	None = 0,
	PreferFairness = 1,
	RunContinuationsAsynchronously = 64
}
