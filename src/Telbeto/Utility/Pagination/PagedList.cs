using Microsoft.EntityFrameworkCore;

namespace Telbeto.Utility.Pagination
{
	/// <summary>
	/// The rows of one page, with the page asked for and the number of rows that matched.
	/// </summary>
	/// <typeparam name="T">The row type.</typeparam>
	public class PagedList<T> : List<T>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="PagedList{T}"/> class.
		/// </summary>
		/// <param name="items">The rows of the page.</param>
		/// <param name="page">The page number.</param>
		/// <param name="pageSize">The number of rows of a page.</param>
		/// <param name="totalCount">The number of rows that matched before paging.</param>
		public PagedList(IEnumerable<T> items, int page, int pageSize, int totalCount) : base(items)
		{
			Page = page;
			PageSize = pageSize;
			TotalCount = totalCount;
		}

		/// <summary>
		/// Gets the page number, the first page being 1.
		/// </summary>
		public int Page { get; }

		/// <summary>
		/// Gets the number of rows of a page.
		/// </summary>
		public int PageSize { get; }

		/// <summary>
		/// Gets the number of rows that matched before paging.
		/// </summary>
		public int TotalCount { get; }
	}

	/// <summary>
	/// Extension methods for paging queries.
	/// </summary>
	public static class PagedListExtensions
	{
		/// <summary>
		/// Counts the rows of the query, then reads one page of them.
		/// </summary>
		/// <param name="query">The query to page.</param>
		/// <param name="page">The page number, the first page being 1.</param>
		/// <param name="pageSize">The number of rows of a page.</param>
		/// <typeparam name="T">The row type.</typeparam>
		public static async Task<PagedList<T>> ToPagedListAsync<T>(this IQueryable<T> query, int page, int pageSize)
		{
			var totalCount = await query.CountAsync();
			var items = await query.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();
			return new PagedList<T>(items, page, pageSize, totalCount);
		}
	}
}
