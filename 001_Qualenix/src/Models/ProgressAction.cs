namespace Qualenix.Models
{
	public enum ProgressAction
	{
		// Copy files from one disk or folder to other
		Copy,
		// Move files from one disk or folder to other. Delete how they are from source.
		Cut,
		// Delete files
		Delete
	}
}
