namespace Telbeto.Utility.Pagination
{
	/// <summary>
	/// The page asked for by a paged query.
	/// </summary>
	public class PageQueryBase
	{
		/// <summary>
		/// Gets or sets the page number, the first page being 1.
		/// </summary>
		public int Page { get; set; }

		/// <summary>
		/// Gets or sets the number of rows of a page.
		/// </summary>
		public int PageSize { get; set; }
	}
}
