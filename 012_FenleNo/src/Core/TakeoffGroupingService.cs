/*
 * Provides create, read, update and delete access to TakeoffGrouping records by forwarding each
 * call straight to the grouping repository, with synchronous and async variants side by side. The
 * constructor gives one repository instance both to the DataService base and to a private field,
 * so base-class operations and these methods work on the same repository. None of the methods adds
 * validation, caching or transformation; whatever the repository returns passes through unchanged.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Assemble.Domain.Models;
using Assemble.Dto;
using Assemble.Dto.Contracts.Core;
using Assemble.Dto.Contracts.Enums;
using Assemble.Dto.Contracts.Utilities;
using Assemble.Dto.Contracts.Request;
using Assemble.Public.Common;
using FenleNo.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MicroOrm.Dapper.Repositories;
using Assemble.Common.Core;
using Assemble.Common.Core.Enums;
using Microsoft.Win32;
using Assemble.Dto.Contracts.Products;
using System.Security.Policy;
using Microsoft.Extensions.Logging;
using Assemble.Domain.Entities.Products;
using Assemble.Data;
using Assemble.Common.Core.Enums.CrossReference;
using Assemble.Dto.Hub;
using Assemble.Dto.Contracts.Team;

namespace FenleNo.Core
{
    public class TakeoffGroupingService : DataService<TakeoffGrouping>, ITakeoffGroupingService
    {
        /// <summary>
        /// The same instance handed to the base constructor, typed as the grouping-specific
        /// interface so members such as InsertDapper and SaveDapper can be called.
        /// </summary>
        private readonly ITakeoffGroupingRepository _groupingRepository;

        public TakeoffGroupingService(ITakeoffGroupingRepository repository)
            : base(repository)
        {
            _groupingRepository = repository;
        }

        public IEnumerable<TakeoffGrouping> GetAllDapper()
        {
            return _groupingRepository.GetAll();
        }

        public async Task<IEnumerable<TakeoffGrouping>> GetAllAsync()
        {
            var results = await _groupingRepository.GetAllAsync();
            return results;
        }

        public TakeoffGrouping GetByIdDapper(int id)
        {
            var results = _groupingRepository.GetById(id);
            return results;
        }

        public async Task<TakeoffGrouping> GetByIdDapperAsync(int id)
        {
            var results = await _groupingRepository.GetByIdAsync(id);
            return results;
        }

        /// <summary>
        /// Makes the same repository call as GetByIdDapperAsync, so both return the same result for
        /// a given id.
        /// </summary>
        public async Task<TakeoffGrouping> GetByIdAsync(int id)
        {
            var result = await _groupingRepository.GetByIdAsync(id);
            return result;
        }

        /// <summary>
        /// Returns the object the repository hands back, unlike InsertAsync, which returns its own
        /// argument.
        /// </summary>
        public TakeoffGrouping InsertDapper(TakeoffGrouping grouping)
        {
            var result = _groupingRepository.InsertDapper(grouping);
            return result;
        }

        /// <summary>
        /// Discards any repository result and returns the caller's object, so an assigned key
        /// appears only if the repository writes it onto this instance.
        /// </summary>
        public async Task<TakeoffGrouping> InsertAsync(TakeoffGrouping grouping)
        {
            await _groupingRepository.InsertAsync(grouping);
            return grouping;
        }

        /// <summary>
        /// Passes the repository's success flag through with no retry or check on false.
        /// </summary>
        public bool SaveDapper(TakeoffGrouping grouping)
        {
            var result = _groupingRepository.SaveDapper(grouping);
            return result;
        }

        public async Task<bool> SaveAsync(TakeoffGrouping grouping)
        {
            var result = await _groupingRepository.SaveAsync(grouping);
            return result;
        }

        public bool DeleteDapper(TakeoffGrouping grouping)
        {
            var result = _groupingRepository.DeleteDapper(grouping);
            return result;
        }

        public async Task<bool> DeleteAsync(TakeoffGrouping grouping)
        {
            var result = await _groupingRepository.DeleteAsync(grouping);
            return result;
        }
    }
}
