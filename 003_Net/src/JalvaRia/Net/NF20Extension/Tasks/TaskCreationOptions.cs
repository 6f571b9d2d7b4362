namespace JalvaRia.Net.NF20Extension.Tasks;

/// <summary>
/// None is not the zero value here. AttachedToParent is 0.
/// </summary>
public enum TaskCreationOptions
{
	AttachedToParent,
	DenyChildAttach,
	HideScheduler,
	LongRunning,
	None,
	PreferFairness,
	RunContinuationsAsynchronously
}
