using Telbeto.System.Multitenancy.ContextFactory;
using Telbeto.System.Types;
using Telbeto.Utility.Pagination;


using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using System.Linq.Expressions;


namespace Telbeto.System.Multitenancy.ContextFactory
{
	/// <summary>
	/// Creates a DbContext from the given arguments.
	/// </summary>
	/// <param name="args">The arguments for creating the DbContext.</param>
	/// <returns>A new instance of DbContext.</returns>
	public delegate DbContext ContextFactory(ContextArguments args);

}
