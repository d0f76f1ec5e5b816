/*
 * Generic base for data services, wrapping a Dapper repository with find, insert, update and
 * delete calls that subclasses may override. The single-parameter form fixes the key type to int.
 */
using MicroOrm.Dapper.Repositories;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using FenleNo.Interfaces;

namespace FenleNo.Core
{
	/// <summary>
	/// Convenience form for entities keyed by int.
	/// </summary>
	public class DataService<T> : DataService<T, int>, IDataService<T> where T : class
	{
		public DataService(IDapperRepository<T> repository) : base(repository) { }
	}

	public class DataService<T, TId> : IDataService<T, TId> where T : class
	{
		protected readonly IDapperRepository<T> _repository;
		private static readonly Microsoft.Extensions.Logging.ILogger Logger = Assemble.Public.Logging.LoggerFactoryWrapper.GetCurrentClassLogger();

		protected IDapperRepository<T> Repository => _repository;

		public DataService(IDapperRepository<T> repository)
		{
			_repository = repository;
		}

		public virtual T FindById(TId id)
		{
			return _repository.FindById(id);
		}

		public virtual async System.Threading.Tasks.Task<T> FindByIdAsync(TId id)
		{
			var item = await _repository.FindByIdAsync(id);
			return item;
		}

		public virtual IEnumerable<T> FindBy(Expression<System.Func<T, bool>> expression)
		{
			return _repository.FindAll(expression);
		}

		public virtual async System.Threading.Tasks.Task<IEnumerable<T>> FindByAsync(Expression<System.Func<T, bool>> expression)
		{
			var list = await _repository.FindAllAsync(expression);
			return list;
		}

		public virtual IEnumerable<T> FindAll()
		{
			return _repository.FindAll();
		}

		public virtual async System.Threading.Tasks.Task<IEnumerable<T>> FindAllAsync()
		{
			var list = await _repository.FindAllAsync();
			return list;
		}

		/// <summary>
		/// Fetches every matching row and then checks for at least one, so the cost grows with the
		/// number of matches.
		/// </summary>
		public bool Exists(Expression<System.Func<T, bool>> expression)
		{
			return _repository.FindAll(expression).Any();
		}

		public virtual bool Create(T item)
		{
			return _repository.Insert(item);
		}

		/// <summary>
		/// Performs the same insert as Create; overriding one does not change the other.
		/// </summary>
		public virtual bool Build(T item)
		{
			return _repository.Insert(item);
		}

		/// <summary>
		/// Updates an existing row; new items go through Create.
		/// </summary>
		public virtual bool Save(T item)
		{
			return _repository.Update(item);
		}

		public virtual bool Delete(T item)
		{
			return _repository.Delete(item);
		}

		public virtual System.Threading.Tasks.Task<bool> DeleteAsync(T item, System.Threading.CancellationToken cancellationToken = default)
		{
			// The null is cast to IDbTransaction to pick the repository overload that takes a
			// transaction, so the delete runs outside any transaction.
			return _repository.DeleteAsync(item, (System.Data.IDbTransaction?)null);
		}
	}
}
