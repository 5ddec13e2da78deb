using Telbeto.System.Types;
using Telbeto.Utility.Pagination;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Telbeto.System.Multitenancy.ContextFactory
{
    /// <summary>
    /// Typed wrapper over a repository already bound to one context and tenant: each method
    /// passes its other arguments to the generic call with T, adding no logic of its own; the
    /// context arguments are those the repository was created with, and are not passed on.
    /// </summary>
    public class TelbetoEfRepository<T> : ITelbetoEfRepository<T>
           where T : TenantEntityBase, new()
    {
        /// <summary>
        /// The tenant's repository that this typed repository delegates to; this class holds no
        /// other state.
        /// </summary>
        private readonly ITelbetoEfRepository _repository;

        public TelbetoEfRepository(ITelbetoEfRepository repository)
        {
            _repository = repository;
        }

        public IQueryable<T> Query(ContextArguments args)
        {
            return _repository.Query<T>();
        }

        /// <summary>
        /// A null expression is passed on unchanged; which record comes back is then up to the
        /// store.
        /// </summary>
        public Task<T> FindAsync(ContextArguments args, Expression<Func<T, bool>> expr = null)
        {
            return _repository.FindAsync<T>(expr);
        }

        public Task<List<T>> SearchAsync(ContextArguments args, Expression<Func<T, bool>> expr = null)
        {
            return _repository.SearchAsync<T>(expr);
        }

        public Task<PagedList<T>> ListPagedAsync(ContextArguments args, PageQueryBase page, Expression<Func<T, bool>> expr = null)
        {
            return _repository.ListPagedAsync<T>(page, expr);
        }

        /// <summary>
        /// The state chosen (Added, Modified, Deleted) decides whether the entity is added, updated
        /// or deleted.
        /// </summary>
        public Task Entry(ContextArguments args, T entity, EntityState state)
        {
            return _repository.Entry<T>(entity, state);
        }

        /// <summary>
        /// Not generic because the commands get the raw DbContext and may touch any entity type.
        /// </summary>
        public Task<int> BatchCommand(ContextArguments args, Action<DbContext> commands)
        {
            return _repository.BatchCommand(commands);
        }
    }
}
