using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Linq.Expressions;
using System;

namespace Telbeto.System.Multitenancy.ContextFactory
{
	/// <summary>
	/// Arguments for creating a DbContext instance.
	/// </summary>
	public class ContextArguments
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ContextArguments"/> class.
		/// </summary>
		/// <param name="contextName">The name associated with the DbContext factory.</param>
		/// <param name="tenantId">The tenant ID to be used when creating the DbContext.</param>
		public ContextArguments(string contextName, Guid tenantId)
		{
			ContextName = contextName;
			TenantId = tenantId;
		}

		/// <summary>
		/// The tenant ID to be used when creating the DbContext.
		/// </summary>
		public Guid TenantId { get; set; }

		/// <summary>
		/// The name associated with the DbContext factory.
		/// </summary>
		public string ContextName { get; set; } = null!;
	}

	/// <summary>
	/// Represents a factory for creating instances of DbContext.
	/// </summary>
	public interface IEfContextFactory
	{
		/// <summary>
		/// Creates a new instance of DbContext.
		/// </summary>
		/// <param name="args">The arguments for creating the DbContext.</param>
		/// <returns>A new instance of DbContext.</returns>
		DbContext CreateContext(ContextArguments args);
	}

	/// <summary>
	/// Implementation of the IEfContextFactory interface.
	/// </summary>
	public class EfContextFactory(IServiceProvider serviceProvider) : IEfContextFactory
	{
		private readonly IServiceProvider _serviceProvider = serviceProvider;
		/// <summary>
		/// Creates a DbContext with the factory registered under the context name of the arguments.
		/// </summary>
		/// <param name="args">The arguments for creating the DbContext.</param>
		/// <returns>A new instance of DbContext.</returns>
		public DbContext CreateContext(ContextArguments args)
		{
			// The context and its dependencies come from the scope this factory was resolved from,
			// so they live as long as that scope; the returned context stays owned by the caller.
			// An unknown context name yields null here, and the invocation below then throws a
			// NullReferenceException instead of a named error.
			var contextFactory = _serviceProvider.GetKeyedService<ContextFactory>(args.ContextName);
			return contextFactory!.Invoke(args);
		}
	}

}
