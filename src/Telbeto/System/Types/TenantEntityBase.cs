namespace Telbeto.System.Types
{
	/// <summary>
	/// The base of every entity that belongs to one tenant.
	/// </summary>
	public abstract class TenantEntityBase : EntityBase
	{
		/// <summary>
		/// Gets or sets the identifier of the tenant that owns the entity.
		/// </summary>
		public Guid TenantId { get; set; }
	}
}
