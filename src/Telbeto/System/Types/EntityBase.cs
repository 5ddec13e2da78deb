namespace Telbeto.System.Types
{
	/// <summary>
	/// The base of every entity served by the repositories.
	/// </summary>
	public abstract class EntityBase
	{
	}
}
