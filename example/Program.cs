/*
 * Registers NotesContext with the context factory under the name "notes", with a configurator that
 * points each tenant id at its own SQLite file in a temp folder. For two tenants it first creates
 * each file's schema through a context and adds three notes through a repository. It then reads
 * the notes back through new repositories with a search and a first page, prints them, and deletes
 * the folder.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Telbeto.System.Multitenancy.ContextFactory;
using Telbeto.System.Types;
using Telbeto.Utility.Pagination;

// Each tenant has its own SQLite database file in the temp folder, picked from the arguments.
var folder = Directory.CreateTempSubdirectory("backend-example").FullName;
var services = new ServiceCollection();
services.AddLogging();
services.AddContextFactory().AddDbContext<NotesContext>("notes", (sp, args) =>
	new DbContextOptionsBuilder<NotesContext>().UseSqlite($"Data Source={Path.Combine(folder, args.TenantId + ".db")}"));

using var provider = services.BuildServiceProvider();
using var scope = provider.CreateScope();
var contexts = scope.ServiceProvider.GetRequiredService<IEfContextFactory>();
var repositories = scope.ServiceProvider.GetRequiredService<ITelbetoEfRepositoryFactory>();

var tenants = new Dictionary<string, Guid> { ["Ada"] = Guid.NewGuid(), ["Bob"] = Guid.NewGuid() };
foreach (var (owner, tenant) in tenants)
{
	var arguments = new ContextArguments("notes", tenant);
	// The context is disposed right away; it only makes sure the tenant's file has its tables
	// before the repository writes to it.
	using (var context = contexts.CreateContext(arguments))
		context.Database.EnsureCreated();

	using var repository = repositories.Create(arguments);
	await repository.AddEntity(Enumerable.Range(1, 3)
		.Select(i => new Note { TenantId = tenant, Text = $"{owner}'s note {i}" }).ToArray());
}

foreach (var (owner, tenant) in tenants)
{
	using var repository = repositories.Create(new ContextArguments("notes", tenant));
	var found = await repository.SearchAsync<Note>(x => x.Text.EndsWith("2"));
	// With three notes per tenant, a page of 2 holds two rows while TotalCount is 3.
	var page = await repository.ListPagedAsync<Note>(new PageQueryBase { Page = 1, PageSize = 2 });
	Console.WriteLine($"{owner}: search: {string.Join(", ", found.Select(x => x.Text))}");
	Console.WriteLine($"{owner}: page 1 of {page.TotalCount} rows: {string.Join(", ", page.Select(x => x.Text))}");
}
Directory.Delete(folder, true);

/// <summary>
/// A note of one tenant.
/// </summary>
public class Note : TenantEntityBase
{
	public int Id { get; set; }
	public string Text { get; set; } = "";
}

/// <summary>
/// The caller's context of notes.
/// </summary>
public class NotesContext(DbContextOptions<NotesContext> options) : DbContext(options)
{
	public DbSet<Note> Notes => Set<Note>();
}
