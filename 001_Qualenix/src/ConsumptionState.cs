/*
 * Lists whether a purchased item is not yet consumed or already consumed.
 */
namespace Qualenix
{
	public enum ConsumptionState
	{
		NoYetConsumed,
		Consumed
	}
}
