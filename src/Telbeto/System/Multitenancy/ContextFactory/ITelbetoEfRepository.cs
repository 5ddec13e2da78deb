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
        //
        // Summary:
        //     Find entity
        Task<T> FindAsync(ContextArguments args, Expression<Func<T, bool>> expr = null);

        //
        // Summary:
        //     List
        Task<List<T>> SearchAsync(ContextArguments args, Expression<Func<T, bool>> expr = null);

        //
        // Summary:
        //     List paged
        Task<PagedList<T>> ListPagedAsync(ContextArguments args, PageQueryBase page, Expression<Func<T, bool>> expr = null);


        //
        // Summary:
        //     Entry, Add, Update, Delete
        Task Entry(ContextArguments args, T entity, EntityState state);


        //
        // Summary:
        //     For commit batch upload data, and manual commit resultId.
        //
        // Returns:
        //     aggregate row changes.
        Task<int> BatchCommand(ContextArguments args, Action<DbContext> commands);

        //
        // Summary:
        //     Clients need more complex query but async method to list data, and ef must
        //     two action that one does list, another does count rows, so it is the method
        //     that you need.
        IQueryable<T> Query(ContextArguments args);
    }
}
