/*
 * Tests the context factory and the tenant repositories against real SQLite files. Each test class
 * instance gets its own temp folder, service provider, scope and two random tenant ids, and the
 * constructor creates the tables of the shared "shop" file, so every test starts empty. Tests
 * write through the repositories, mostly via Seed, and check what was stored through Rows, which
 * reads the file directly so that both tenants' rows are visible.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Telbeto.System.Multitenancy.ContextFactory;
using Telbeto.System.Types;
using Telbeto.Utility.Pagination;
using Xunit;

namespace BackEnd.Tests
{
	public class Item : TenantEntityBase
	{
		public int Id { get; set; }
		public string Name { get; set; } = "";
		public int Price { get; set; }
	}

	/// <summary>
	/// The logger and service provider come on top of the options; the first test asserts both are
	/// filled in.
	/// </summary>
	public class ShopContext(DbContextOptions<ShopContext> options, ILogger<ShopContext> logger, IServiceProvider services) : DbContext(options)
	{
		public ILogger<ShopContext> Logger { get; } = logger;
		public IServiceProvider Services { get; } = services;
		public DbSet<Item> Items => Set<Item>();
	}

	/// <summary>
	/// Keeps the messages of errors logged, so a test can see what was logged.
	/// </summary>
	public class ErrorLog : ILoggerProvider, ILogger
	{
		public List<string> Errors { get; } = [];
		/// <summary>
		/// Every category gets this same instance, so all errors land in one list.
		/// </summary>
		public ILogger CreateLogger(string categoryName) => this;
		public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
		public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error;
		public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
		{
			if (IsEnabled(logLevel)) Errors.Add(formatter(state, exception));
		}
		public void Dispose() { }
	}

	/// <summary>
	/// Joins the library as a caller does: "shop" is one database for every tenant, and
	/// "perTenant" is a database for each tenant id, both SQLite files in a temp folder.
	/// </summary>
	public class RepositoryTests : IDisposable
	{
		private readonly string _folder = Directory.CreateTempSubdirectory("backend-tests").FullName;
		private readonly ErrorLog _log = new();
		private readonly ServiceProvider _provider;
		private readonly IServiceScope _scope;
		private readonly Guid _tenant = Guid.NewGuid();
		private readonly Guid _otherTenant = Guid.NewGuid();

		public RepositoryTests()
		{
			var services = new ServiceCollection();
			// Registering the instance makes whatever the library logs at Error reach _log.Errors,
			// which the batch test checks.
			services.AddLogging(builder => builder.AddProvider(_log));
			services.AddContextFactory()
				.AddDbContext<ShopContext>("shop", (sp, args) => new DbContextOptionsBuilder<ShopContext>()
					.UseSqlite($"Data Source={Path.Combine(_folder, "shop.db")}"))
				.AddDbContext<ShopContext>("perTenant", (sp, args) => new DbContextOptionsBuilder<ShopContext>()
					.UseSqlite($"Data Source={Path.Combine(_folder, args.TenantId + ".db")}"));
			_provider = services.BuildServiceProvider();
			_scope = _provider.CreateScope();
			// The "shop" configurator ignores the arguments, so this one call creates the shared
			// file's tables for both tenants; "perTenant" files are created by the test that uses
			// them.
			using var context = Contexts.CreateContext(Args(_tenant));
			context.Database.EnsureCreated();
		}

		private IEfContextFactory Contexts => _scope.ServiceProvider.GetRequiredService<IEfContextFactory>();

		private ContextArguments Args(Guid tenant, string name = "shop") => new(name, tenant);

		private ITelbetoEfRepository Repository(Guid tenant) =>
			_scope.ServiceProvider.GetRequiredService<ITelbetoEfRepositoryFactory>().Create(Args(tenant));

		/// <summary>
		/// Adds Apple (1), Pear (2) and Plum (3) for the tenant and Fig (4) for the other tenant.
		/// </summary>
		private async Task Seed()
		{
			using var repository = Repository(_tenant);
			await repository.AddEntity(
				new Item { TenantId = _tenant, Name = "Apple", Price = 1 },
				new Item { TenantId = _tenant, Name = "Pear", Price = 2 },
				new Item { TenantId = _tenant, Name = "Plum", Price = 3 },
				new Item { TenantId = _otherTenant, Name = "Fig", Price = 4 });
		}

		private List<Item> Rows()
		{
			// Reading through a context rather than a repository sees every tenant's rows, for
			// example Fig of the other tenant, and ordering by Id gives insertion order.
			using var context = (ShopContext)Contexts.CreateContext(Args(_tenant));
			return context.Items.AsNoTracking().OrderBy(x => x.Id).ToList();
		}

		/// <summary>
		/// The scope goes before the provider it came from; clearing the SQLite pools closes pooled
		/// connections that could keep the files open.
		/// </summary>
		public void Dispose()
		{
			_scope.Dispose();
			_provider.Dispose();
			SqliteConnection.ClearAllPools();
			Directory.Delete(_folder, true);
		}

		[Fact]
		public void CreateContext_RunsTheConfiguratorWithTheArgumentsOnEveryCreation()
		{
			var other = Guid.NewGuid();
			using (var context = (ShopContext)Contexts.CreateContext(Args(_tenant, "perTenant")))
			{
				Assert.NotNull(context.Logger);
				Assert.NotNull(context.Services.GetService<ILogger<ShopContext>>());
				context.Database.EnsureCreated();
				context.Items.Add(new Item { TenantId = _tenant, Name = "Apple" });
				context.SaveChanges();
			}
			// A second tenant under "perTenant" finds an empty table, which shows the configurator
			// ran again with the new tenant id and opened another file instead of reusing the
			// first options.
			using (var context = (ShopContext)Contexts.CreateContext(Args(other, "perTenant")))
			{
				context.Database.EnsureCreated();
				Assert.Empty(context.Items);
			}
			Assert.True(File.Exists(Path.Combine(_folder, _tenant + ".db")));
			Assert.True(File.Exists(Path.Combine(_folder, other + ".db")));
		}

		[Fact]
		public async Task Create_GivesTheTenantsRepositoryAndDisposingItDisposesTheContext()
		{
			await Seed();
			// Seed wrote through the first tenant's repository, yet this one sees only Fig, so
			// rows are filtered by their own TenantId, not by the repository that saved them.
			var repository = Repository(_otherTenant);
			Assert.Equal("Fig", Assert.Single(await repository.SearchAsync<Item>()).Name);
			repository.Dispose();
			// After Dispose the search throws ObjectDisposedException, which shows the
			// repository's context was disposed with it.
			await Assert.ThrowsAsync<ObjectDisposedException>(() => repository.SearchAsync<Item>());
		}

		[Fact]
		public async Task AddEntity_SavesTheEntities()
		{
			await Seed();
			Assert.Equal(["Apple", "Pear", "Plum", "Fig"], Rows().Select(x => x.Name));
		}

		[Fact]
		public async Task FindAsync_FindsOnlyTheTenantsRows()
		{
			await Seed();
			using var repository = Repository(_tenant);
			// Without a predicate any row of the tenant may come back, so only its TenantId is
			// checked; Fig and a price above 10 both yield null.
			Assert.Equal(_tenant, (await repository.FindAsync<Item>()).TenantId);
			Assert.Equal("Pear", (await repository.FindAsync<Item>(x => x.Price == 2)).Name);
			Assert.Null(await repository.FindAsync<Item>(x => x.Name == "Fig"));
			Assert.Null(await repository.FindAsync<Item>(x => x.Price > 10));
		}

		[Fact]
		public async Task SearchAsync_ListsOnlyTheTenantsRows()
		{
			await Seed();
			using var repository = Repository(_tenant);
			Assert.Equal(["Apple", "Pear", "Plum"], (await repository.SearchAsync<Item>()).OrderBy(x => x.Id).Select(x => x.Name));
			Assert.Equal(["Pear", "Plum"], (await repository.SearchAsync<Item>(x => x.Price > 1 && x.Price < 5)).OrderBy(x => x.Id).Select(x => x.Name));
		}

		[Fact]
		public async Task ListPagedAsync_ReadsOnePageOfTheTenantsRowsAndCountsThemAll()
		{
			await Seed();
			using var repository = Repository(_tenant);
			// With three rows and a page size of 2, page 1 skips 0 and takes 2, and page 2 skips 2
			// and takes the last one; TotalCount is 3 on both because it is counted before paging.
			var first = await repository.ListPagedAsync<Item>(new PageQueryBase { Page = 1, PageSize = 2 });
			var second = await repository.ListPagedAsync<Item>(new PageQueryBase { Page = 2, PageSize = 2 });
			Assert.Equal(2, first.Count);
			Assert.Equal(3, first.TotalCount);
			Assert.Equal((2, 2), (second.Page, second.PageSize));
			Assert.Equal(3, second.TotalCount);
			Assert.Equal(["Apple", "Pear", "Plum"], first.Concat(second).Select(x => x.Name).Order());

			// Price > 1 leaves Pear and Plum for this tenant; Fig also matches the predicate but
			// belongs to the other tenant, so TotalCount is 2.
			var filtered = await repository.ListPagedAsync<Item>(new PageQueryBase { Page = 1, PageSize = 5 }, x => x.Price > 1);
			Assert.Equal(2, filtered.TotalCount);
			Assert.Equal(["Pear", "Plum"], filtered.Select(x => x.Name).Order());
		}

		[Fact]
		public async Task Entry_AddsUpdatesAndDeletes()
		{
			var item = new Item { TenantId = _tenant, Name = "Apple", Price = 1 };
			using (var repository = Repository(_tenant))
				await repository.Entry(item, EntityState.Added);
			Assert.Equal("Apple", Assert.Single(Rows()).Name);

			using (var repository = Repository(_tenant))
				await repository.Entry(new Item { Id = item.Id, TenantId = _tenant, Name = "Quince", Price = 9 }, EntityState.Modified);
			Assert.Equal(("Quince", 9), Rows().Select(x => (x.Name, x.Price)).Single());

			using (var repository = Repository(_tenant))
				await repository.Entry(new Item { Id = item.Id }, EntityState.Deleted);
			Assert.Empty(Rows());
		}

		[Fact]
		public async Task BatchCommand_SavesInOneTransactionAndRollsBackOnError()
		{
			using var repository = Repository(_tenant);
			var saved = await repository.BatchCommand(context =>
			{
				context.Add(new Item { TenantId = _tenant, Name = "Apple" });
				context.Add(new Item { TenantId = _tenant, Name = "Pear" });
			});
			Assert.Equal(2, saved);
			Assert.Empty(_log.Errors);

			using var failing = Repository(_tenant);
			// The callback saves Plum itself and then throws; the expected 0, the unchanged Apple
			// and Pear and the one logged message show the whole batch was rolled back.
			var failed = await failing.BatchCommand(context =>
			{
				context.Add(new Item { TenantId = _tenant, Name = "Plum" });
				context.SaveChanges();
				throw new InvalidOperationException("broken batch");
			});
			Assert.Equal(0, failed);
			Assert.Equal(["Apple", "Pear"], Rows().Select(x => x.Name));
			Assert.Equal("Error in the batch command executing", Assert.Single(_log.Errors));
		}

		[Fact]
		public async Task Query_HasNoTenantFilter()
		{
			await Seed();
			using var repository = Repository(_tenant);
			// 4 counts Fig too: unlike the search methods, Query returns the other tenant's rows.
			Assert.Equal(4, await repository.Query<Item>().CountAsync());
		}

		[Fact]
		public async Task ExecuteUpdate_ChangesOnlyTheMatchingRows()
		{
			await Seed();
			using var repository = Repository(_tenant);
			// Price >= 3 matches Plum (3) and also Fig (4) of the other tenant, so 2 rows change
			// across both tenants.
			var changed = await repository.ExecuteUpdate<Item>(x => x.Price >= 3, s => s.SetProperty(x => x.Name, x => x.Name + "!"));
			Assert.Equal(2, changed);
			Assert.Equal(["Apple", "Pear", "Plum!", "Fig!"], Rows().Select(x => x.Name));
		}

		[Fact]
		public async Task TypedRepository_ReachesTheTenantsRows()
		{
			await Seed();
			var args = Args(_tenant);
			using var inner = Repository(_tenant);
			// The typed repository wraps the inner one and takes the arguments on every call;
			// after Kiwi and Lime are added the tenant has 3 + 2 = 5 rows.
			var repository = new TelbetoEfRepository<Item>(inner);
			Assert.Equal(3, (await repository.SearchAsync(args)).Count);
			Assert.Equal(3, await repository.Query(args).CountAsync(x => x.TenantId == _tenant));
			Assert.Equal("Plum", (await repository.FindAsync(args, x => x.Price == 3)).Name);
			Assert.Equal(3, (await repository.ListPagedAsync(args, new PageQueryBase { Page = 1, PageSize = 2 })).TotalCount);
			Assert.Equal(1, await repository.BatchCommand(args, context => context.Add(new Item { TenantId = _tenant, Name = "Kiwi" })));
			await repository.Entry(args, new Item { TenantId = _tenant, Name = "Lime" }, EntityState.Added);
			Assert.Equal(5, (await repository.SearchAsync(args)).Count);
		}
	}
}
