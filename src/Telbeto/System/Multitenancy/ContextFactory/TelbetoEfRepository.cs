using Telbeto.System.Multitenancy.ContextFactory;
using Telbeto.System.Types;
using Telbeto.Utility.Pagination;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;

using Microsoft.Extensions.Logging;

using System.Linq.Expressions;

namespace Telbeto.System.Multitenancy.ContextFactory
{
	/// <summary>
	/// A factory for creating repositories bound to a tenant's DbContext.
	/// </summary>
	public interface ITelbetoEfRepositoryFactory : IDisposable, IAsyncDisposable
	{
		/// <summary>
		/// Creates a repository for the context and tenant given in the arguments.
		/// </summary>
		/// <param name="args">The arguments for creating the DbContext.</param>
		/// <returns>A new repository.</returns>
		ITelbetoEfRepository Create(ContextArguments args);
	}

	/// <summary>
	/// A factory for creating instances of TelbetoEfRepository.
	/// </summary>
	/// <param name="contextFactory">The factory that creates the DbContexts.</param>
	/// <param name="loggerFactory">The factory that creates the repository loggers.</param>
	public class TelbetoEfRepositoryFactory(IEfContextFactory contextFactory, ILoggerFactory loggerFactory) : ITelbetoEfRepositoryFactory
	{
		private readonly IEfContextFactory _contextFactory = contextFactory;
		private readonly ILoggerFactory _loggerFactory = loggerFactory;

		/// <summary>
		/// Creates a repository for the context and tenant given in the arguments.
		/// </summary>
		/// <param name="args">The arguments for creating the DbContext.</param>
		/// <returns>A new repository.</returns>
		public ITelbetoEfRepository Create(ContextArguments args)
		{
			// The repository takes ownership of the new context and disposes it, so every
			// repository from Create must be disposed by the caller.
			return new TelbetoEfRepository(new TenantContext
			{
				Context = _contextFactory.CreateContext(args),
				TenantId = args.TenantId
			}, _loggerFactory.CreateLogger<TelbetoEfRepository>());
		}

		/// <summary>
		/// Nothing is released here because the factory does not keep the contexts it creates.
		/// </summary>
		public void Dispose()
		{
			GC.SuppressFinalize(this);
		}

		public ValueTask DisposeAsync()
		{

			GC.SuppressFinalize(this);
			return ValueTask.CompletedTask;
		}
	}
	/// <summary>
	/// The repository of the DbContext with the abilities of Ef Core
	/// </summary>
	public interface ITelbetoEfRepository : IDisposable, IAsyncDisposable
	{

		/// <summary>
		/// Adds new entities by calling SaveChangesAsync
		/// </summary>
		/// <param name="entities">The entities to add.</param>
		Task AddEntity(params object[] entities);

		/// <summary>
		/// Finds an entity and returns
		/// </summary>
		/// <param name="expr">Dynamic expression that searches entities with.</param>
		/// <typeparam name="TEntity">The entity type.</typeparam>
		Task<TEntity> FindAsync<TEntity>(Expression<Func<TEntity, bool>> expr = null) where TEntity : TenantEntityBase;

		/// <summary>
		/// Searches among entities with dynamic expression.
		/// </summary>
		/// <param name="expr">Dynamic expression that filters entities with.</param>
		/// <typeparam name="TEntity">The entity type.</typeparam>
		Task<List<TEntity>> SearchAsync<TEntity>(Expression<Func<TEntity, bool>> expr = null) where TEntity : TenantEntityBase;

		/// <summary>
		/// Returns a paginated list of a page query and a filter dynamic expression.
		/// </summary>
		/// <param name="page">The page and page size to be returned.</param>
		/// <param name="expr">Dynamic expression that filters entities with.</param>
		/// <typeparam name="TEntity">The entity type.</typeparam>
		Task<PagedList<TEntity>> ListPagedAsync<TEntity>(PageQueryBase page, Expression<Func<TEntity, bool>> expr = null) where TEntity : TenantEntityBase;

		/// <summary>
		/// Sets the state of the entity and saves the changes.
		/// </summary>
		/// <param name="entity">The entity.</param>
		/// <param name="state">The state to set.</param>
		/// <typeparam name="TEntity">The entity type.</typeparam>
		Task Entry<TEntity>(TEntity entity, EntityState state) where TEntity : EntityBase;

		/// <summary>
		/// Executes batch commands within one transaction.
		/// </summary>
		/// <param name="commands">The commands to run on the DbContext.</param>
		/// <returns>The number of affected rows, or 0 on failure.</returns>
		Task<int> BatchCommand(Action<DbContext> commands);

		/// <summary>
		/// Returns the set in a queryable format.
		/// </summary>
		/// <typeparam name="TEntity">The entity type.</typeparam>
		IQueryable<TEntity> Query<TEntity>() where TEntity : EntityBase;

		/// <summary>
		/// Executes Bulk updates on the entities filtered by the expression.
		/// </summary>
		/// <param name="expr">Dynamic expression that filters entities with.</param>
		/// <param name="setPropertyCalls">The property updates to apply.</param>
		/// <typeparam name="TEntity">The entity type.</typeparam>
		Task<int> ExecuteUpdate<TEntity>(Expression<Func<TEntity, bool>> expr, Expression<Func<SetPropertyCalls<TEntity>, SetPropertyCalls<TEntity>>> setPropertyCalls) where TEntity : EntityBase;
	}


	/// <summary>
	/// The repository of the DbContext of a tenant.
	/// </summary>
	public class TelbetoEfRepository(TenantContext tenantContext, ILogger<TelbetoEfRepository> logger) : ITelbetoEfRepository
	{
		private readonly TenantContext _tenantContext = tenantContext;
		private readonly ILogger<TelbetoEfRepository> _logger = logger;

		/// <summary>
		/// Returns the set in a queryable format.
		/// </summary>
		/// <typeparam name="TEntity"></typeparam>
		public IQueryable<TEntity> Query<TEntity>() where TEntity : EntityBase
		{
			// Unlike FindAsync, SearchAsync and ListPagedAsync, this query has no tenant filter,
			// so callers must filter by tenant themselves.
			return _tenantContext.Context.Set<TEntity>().AsQueryable();
		}
		/// <summary>
		/// Finds the first entity of the tenant, optionally matching an expression.
		/// </summary>
		/// <param name="expr">Dynamic expression that searches entities with.</param>
		/// <typeparam name="TEntity"></typeparam>
		public Task<TEntity> FindAsync<TEntity>(Expression<Func<TEntity, bool>> expr = null) where TEntity : TenantEntityBase
		{
			// The tenant filter is applied before the caller's expression, so a caller's
			// expression can only narrow the tenant's rows and never widen them.
			var query = _tenantContext.Context.Set<TEntity>().Where(x => x.TenantId == _tenantContext.TenantId);

			// With no ordering, which row counts as the first is left to the database; null is
			// returned when nothing matches.
			return expr == null ? query.FirstOrDefaultAsync() : query.FirstOrDefaultAsync(expr);
		}
		/// <summary>
		/// Searches entities with start condition expression which can be null if you want to return all data.
		/// </summary>
		/// <param name="expr">Dynamic expression that filters entities with.</param>
		/// <typeparam name="TEntity"></typeparam>
		public Task<List<TEntity>> SearchAsync<TEntity>(Expression<Func<TEntity, bool>> expr = null) where TEntity : TenantEntityBase
		{
			var query = _tenantContext.Context.Set<TEntity>().Where(x => x.TenantId == _tenantContext.TenantId);
			// A null expression returns every row of the tenant.
			return expr == null ? query.ToListAsync() : query.Where(expr).ToListAsync();
		}

		/// <summary>
		/// Returns a paginated list a page, a pagesize and a filter dynamic expression.
		/// </summary>
		/// <param name="page">PageQueryBase</param>
		/// <param name="expr">Dynamic expression that filters entities with.</param>
		/// <typeparam name="TEntity"></typeparam>

		public Task<PagedList<TEntity>> ListPagedAsync<TEntity>(PageQueryBase page, Expression<Func<TEntity, bool>> expr = null) where TEntity : TenantEntityBase
		{
			var query = _tenantContext.Context.Set<TEntity>().Where(x => x.TenantId == _tenantContext.TenantId);

			// Page number and size are passed through without checks, so their range and base
			// follow ToPagedListAsync.
			return expr == null ? query.ToPagedListAsync(page.Page, page.PageSize) : query.Where(expr).ToPagedListAsync(page.Page, page.PageSize);
		}

		/// <summary>
		/// Used for setting the state of an entity and saving the changes.
		/// </summary>

		public Task Entry<TEntity>(TEntity entity, EntityState state) where TEntity : EntityBase
		{
			// Entry attaches an untracked entity, and the state set next decides whether
			// SaveChanges inserts, updates or deletes it.
			var entry = _tenantContext.Context.Entry(entity);
			entry.State = state;
			// SaveChanges writes every pending change of the context, not only this entity.
			return _tenantContext.Context.SaveChangesAsync();
		}

		/// <summary>
		/// Executes batch commands within one transaction.
		/// </summary>
		/// <param name="commands">The commands to run on the DbContext.</param>
		public async Task<int> BatchCommand(Action<DbContext> commands)
		{
			// The transaction is opened before the commands run, so SaveChanges joins it instead
			// of opening its own.
			using var trx = _tenantContext.Context.Database.BeginTransaction();
			try
			{
				// The commands only stage changes on the context; nothing reaches the database
				// until SaveChanges.
				commands(_tenantContext.Context);
				var affected = await _tenantContext.Context.SaveChangesAsync();

				await trx.CommitAsync();

				return affected;
			}
			catch (Exception ex)
			{
				// Failures are logged and reported as 0, so callers cannot tell a failed batch
				// from one that changed no rows.
				_logger.LogError(ex, "Error in the batch command executing");
				// After a rollback, the context still tracks the staged changes, and a later save
				// on this repository would try to write them again.
				await trx.RollbackAsync();
				return 0;
			}
		}

		/// <summary>
		/// Executes Bulk updates on the entities filtered by the expression.
		/// </summary>
		/// <param name="expr">Dynamic expression that filters entities with.</param>
		/// <param name="setPropertyCalls">The property updates to apply.</param>
		/// <typeparam name="TEntity"></typeparam>
		public Task<int> ExecuteUpdate<TEntity>(Expression<Func<TEntity, bool>> expr, Expression<Func<SetPropertyCalls<TEntity>, SetPropertyCalls<TEntity>>> setPropertyCalls)
			where TEntity : EntityBase
		{
			// ExecuteUpdateAsync runs a single UPDATE statement in the database, bypassing the
			// change tracker, and has no tenant filter beyond the expression given.
			return _tenantContext.Context.Set<TEntity>().Where(expr).ExecuteUpdateAsync(setPropertyCalls);
		}

		/// <summary>
		/// Adds the entities and saves the changes.
		/// </summary>
		/// <param name="entities">The entities to add.</param>
		public async Task AddEntity(params object[] entities)
		{
			// Entities of any type are accepted, and each must be mapped in the context or
			// AddRange throws.
			_tenantContext.Context.AddRange(entities);
			await _tenantContext.Context.SaveChangesAsync();
		}

		public void Dispose()
		{
			// Disposing the repository disposes the tenant's context, so it must not be used after
			// this.
			_tenantContext?.Dispose();
		}

		public ValueTask DisposeAsync()
		{
			if (_tenantContext == null) return ValueTask.CompletedTask;
			return _tenantContext.DisposeAsync();
		}
	}



	/// <summary>
	/// Represents the context of a tenant in a multi-tenant environment.
	/// </summary>
	public class TenantContext : IDisposable, IAsyncDisposable
	{
		/// <summary>
		/// Gets or sets the unique identifier of the tenant.
		/// </summary>
		public Guid TenantId { get; set; }

		/// <summary>
		/// Gets or sets the database context for the tenant.
		/// </summary>
		public DbContext Context { get; set; } = null!;

		/// <summary>
		/// Disposes of the resources used by the TenantContext.
		/// </summary>
		public void Dispose()
		{
			// Context is declared non-nullable but can still be null if never set, so the null
			// check keeps Dispose from throwing.
			Context?.Dispose();
		}

		/// <summary>
		/// Disposes of the resources used by the TenantContext asynchronously.
		/// </summary>
		public ValueTask DisposeAsync()
		{
			if (Context == null) return ValueTask.CompletedTask;
			return Context.DisposeAsync();
		}
	}
}
