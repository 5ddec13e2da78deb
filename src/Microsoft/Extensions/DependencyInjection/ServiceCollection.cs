using Telbeto.System.Multitenancy.ContextFactory;
using Microsoft.EntityFrameworkCore;


namespace Microsoft.Extensions.DependencyInjection
{
	/// <summary>
	/// Extension methods for IServiceCollection to register context factory services and configure DbContexts.
	/// </summary>
	public static class ContextFactoryServiceCollection
	{
		/// <summary>
		/// Registers context factory services and returns a builder for configuring DbContexts.
		/// </summary>
		/// <param name="services">The service collection to add services to.</param>
		/// <returns>A builder that can be used to configure DbContexts.</returns>
		public static ContextFactoryBuilder AddContextFactory(this IServiceCollection services)
		{
			// Both services are scoped, so a repository factory shares the context factory and the
			// service provider of the scope it is resolved from.
			services.AddScoped<IEfContextFactory, EfContextFactory>();
			services.AddScoped<ITelbetoEfRepositoryFactory, TelbetoEfRepositoryFactory>();
			return new ContextFactoryBuilder(services);
		}
	}

	/// <summary>
	/// Builder for configuring DbContext factories that uses delegates.
	/// </summary>
	public class ContextFactoryBuilder
	{
		private readonly IServiceCollection _services;

		/// <summary>
		/// Initializes a new instance of the <see cref="ContextFactoryBuilder"/> class.
		/// </summary>
		/// <param name="services">The service collection to register the factories in.</param>
		public ContextFactoryBuilder(IServiceCollection services)
		{
			_services = services;
		}
		/// <summary>
		/// Adds a factory for creating DbContexts with the specified name and configurator.
		/// </summary>
		/// <typeparam name="T">The type of DbContext to create.</typeparam>
		/// <param name="name">The name to associate with this context factory.</param>
		/// <param name="configurator">A function that configures a DbContextOptionsBuilder for the specified context type.</param>
		/// <returns>The builder for chaining further configurations.</returns>
		public ContextFactoryBuilder AddDbContext<T>(string name, Func<IServiceProvider, ContextArguments, DbContextOptionsBuilder<T>> configurator)
			where T : DbContext
		{
			// The service key is the name, so a second call with the same name adds another
			// registration and keyed resolution returns the last one added.
			_services.AddKeyedScoped<ContextFactory>(name, (sp, serviceKey) => args =>
			{
				// The configurator runs on every context creation, not once, so it can pick the
				// connection from the tenant and context name in the arguments.
				var optionsBuilder = configurator(sp, args);
				// The options are passed as an explicit argument and any other constructor
				// parameters of T are resolved from the provider.
				return ActivatorUtilities.CreateInstance<T>(sp, optionsBuilder.Options);
			});

			return this;
		}

		/// <summary>
		/// Gets the service collection.
		/// </summary>
		public IServiceCollection Services => _services;
	}
}
