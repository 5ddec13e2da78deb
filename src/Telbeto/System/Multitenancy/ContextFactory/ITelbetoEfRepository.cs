using Telbeto.System.Types;
using Telbeto.Utility.Pagination;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Telbeto.System.Multitenancy.ContextFactory
{
    /// <summary>
    /// T must derive from TenantEntityBase and have a parameterless constructor, so only tenant
    /// entities can be served.
    /// </summary>
    public interface ITelbetoEfRepository<T> where T : TenantEntityBase, new()
    {
        /// <summary>
        /// Find entity
        /// </summary>
        Task<T> FindAsync(ContextArguments args, Expression<Func<T, bool>> expr = null);

        /// <summary>
        /// List
        /// </summary>
        Task<List<T>> SearchAsync(ContextArguments args, Expression<Func<T, bool>> expr = null);

        /// <summary>
        /// List paged
        /// </summary>
        Task<PagedList<T>> ListPagedAsync(ContextArguments args, PageQueryBase page, Expression<Func<T, bool>> expr = null);


        /// <summary>
        /// Entry, Add, Update, Delete
        /// </summary>
        Task Entry(ContextArguments args, T entity, EntityState state);


        /// <summary>
        /// For commit batch upload data, and manual commit resultId.
        /// </summary>
        /// <returns>
        /// aggregate row changes.
        /// </returns>
        Task<int> BatchCommand(ContextArguments args, Action<DbContext> commands);

        /// <summary>
        /// Clients need more complex query but async method to list data, and ef must
        /// two action that one does list, another does count rows, so it is the method
        /// that you need.
        /// </summary>
        IQueryable<T> Query(ContextArguments args);
    }
}
