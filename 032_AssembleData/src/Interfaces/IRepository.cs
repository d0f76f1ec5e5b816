namespace Assemble.Data.Interfaces;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A generic repository that handles CRUD operations for <see cref="Assemble.Domain.Entities"/>.
/// </summary>
/// <typeparam name="T">The type of the data entity that is stored in the repository.</typeparam>
public interface IRepository<T> : IBasicRepositoryAsync<T>
    where T : class
{
	/// <summary>
	/// Refreshes the given item with data from the database.
	/// </summary>
	/// <param name="item">The item to be refreshed.</param>
	/// <returns>The refreshed version of the input item, if exists.</returns>
	T Refresh(T item);

	/// <summary>
	/// Asynchronously refreshes the given item with data from the database.
	/// </summary>
	/// <param name="item">The item to be refreshed.</param>
	/// <returns>A <see cref="Task{TResult}"/> whose result is the refreshed version of the input item, if exists.</returns>
	Task<T> RefreshAsync(T item, CancellationToken cancellationToken = default);

	/// <summary>
	/// Inserts the given item to the database.
	/// </summary>
	/// <param name="item">The item to save.</param>
	/// <returns>True if the 'save' is successful, else false.</returns>
	bool Insert(T item);

	/// <summary>
	/// Updates the given item to the database.
	/// </summary>
	/// <param name="item">The item to save.</param>
	/// <returns>True if the 'save' is successful, else false.</returns>
	bool Update(T item);

	/// <summary>
	/// Merges the given item to the database.
	/// </summary>
	/// <param name="item">The item to merge.</param>
	/// <returns>The refreshed version of the input item, if the save is successful, elase <c>null</c>.</returns>
	T Merge(T item);

	/// <summary>
	/// Asynchronously merges the given item to the database.
	/// </summary>
	/// <param name="item">The item to merge.</param>
	/// <returns>
	/// A <see cref="Task{TResult}"/> whose result is the refreshed version of the input item,
	/// is the save is successfuly and refresh succeeds, otherwise <c>null</c>.
	/// </returns>
	Task<T> MergeAsync(T item, CancellationToken cancellationToken = default);

	/// <summary>
	/// Inserts or updates the given item to the database.
	/// </summary>
	/// <param name="item">The item to save.</param>
	/// <returns>True if the 'save' is successful, else false.</returns>
	bool InsertOrUpdate(T item);

	/// <summary>
	/// Inserts or updates the given item to the database.
	/// </summary>
	/// <param name="item">The item to save.</param>
	/// <param name="cancellationToken">The token that can be used to cancel the operation.</param>
	/// <returns>
	/// A <see cref="Task{TResult}"/> whose result is <c>true</c> if the 'save' is successful, else <c>false</c>.
	/// </returns>
	Task<bool> InsertOrUpdateAsync(T item, CancellationToken cancellationToken = default);

	/// <summary>
	/// Deletes the given item from the database.
	/// </summary>
	/// <param name="item">The entity to delete.</param>
	/// <returns><c>True</c> if the entity is successfully deleted, else <c>false</c>.</returns>
	bool Delete(T item);

	/// <summary>
	/// Gets by it's identifier.
	/// </summary>
	/// <param name="id">The identifier.</param>
	T GetById<TId>(TId id);

	/// <summary>
	/// Gets the first object by the specified query.
	/// </summary>
	/// <param name="query">The query.</param>
	/// <returns>The first object by the query.</returns>
	[Obsolete("Use IBasicRepository.FindOne")]
	T SingleBy(Expression<Func<T, bool>> query);

	/// <summary>
	/// Asynchronously gets the first object by the specified query.
	/// </summary>
	/// <param name="query">The query.</param>
	/// <param name="cancellationToken">The token that can be used to cancel the operation.</param>
	/// <returns>The first object by the query.</returns>
	[Obsolete("Use IBasicRepositoryAsync.FindOneAsync")]
	Task<T> SingleByAsync(Expression<Func<T, bool>> query, CancellationToken cancellationToken = default);

	/// <summary>
	/// Get all entities of this type.
	/// </summary>
	/// <returns>All entities of this type.</returns>
	[Obsolete("Use IBasicRepository.Find")]
	IList<T> List();

	/// <summary>
	/// Get entities based off of a query/predicate.
	/// </summary>
	/// <param name="query">The constraints on the entity.</param>
	/// <returns>A list containing the queried entities.</returns>
	[Obsolete("Use IBasicRepository.Find")]
	IList<T> ListBy(Expression<Func<T, bool>> query);

	/// <summary>
	/// Asynchronously gets entities based off of a query/predicate.
	/// </summary>
	/// <param name="query">The constraints on the entity.</param>
	/// <param name="cancellationToken">The token that can be used to cancel the operation.</param>
	/// <returns>A <see cref="Task{TResult}"/> whose result is a list containing the queried entities.</returns>
	[Obsolete("Use IBasicRepositoryAsync.FindAsync")]
	Task<IList<T>> ListByAsync(Expression<Func<T, bool>> query, CancellationToken cancellationToken = default);

	/// <summary>
	/// Gets queryable list of this type.
	/// </summary>
	/// <returns>Queryable of this type.</returns>
	[Obsolete("Use IBasicRepository.Query")]
	IQueryable<T> Query();

	/// <summary>
	/// Ask the database if there is anything matching the query.
	/// </summary>
	/// <param name="query">The query.</param>
	/// <returns><c>True</c> if there is a match, else <c>false</c>.</returns>
	[Obsolete("Use IBasicRepository.Any")]
	bool Any(Expression<Func<T, bool>> query);

	/// <summary>
	/// Asynchronously ask the database if there is anything matching the query.
	/// </summary>
	/// <param name="query">The query.</param>
	/// <param name="cancellationToken">The token that can be used to cancel the operation.</param>
	/// <returns>A <see cref="Task{TResult}"/> whose result is <c>true</c> if there is a match, else <c>false</c>.</returns>
	[Obsolete("Use IBasicRepositoryAsync.AnyAsync")]
	Task<bool> AnyAsync(Expression<Func<T, bool>> query, CancellationToken cancellationToken = default);
}
