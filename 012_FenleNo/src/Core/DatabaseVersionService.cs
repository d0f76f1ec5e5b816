/*
 * Compares the database version the code requires with the version the database reports, both read
 * from the repository on each property access.
 */
using Assemble.Data.Interfaces;
using FenleNo.Interfaces;

namespace FenleNo.Core
{
    public class DatabaseVersionService : IDatabaseVersionService
    {
        private readonly IDatabaseVersionRepository _repository;

        public DatabaseVersionService(IDatabaseVersionRepository repository)
        {
            _repository = repository;
        }

        public string RequiredDatabaseVersion
        {
            get
            {
                return _repository.GetLatestDatabaseVersion();
            }
        }

        public string CurrentDatabaseVersion
        {
            get
            {
                return _repository.GetCurrentDatabaseVersion();
            }
        }

        public bool IsCurrent
        {
            get
            {
                // Plain ordinal string equality, so '1.2' and '1.2.0' count as different; each
                // access queries the repository twice.
                return this.RequiredDatabaseVersion == this.CurrentDatabaseVersion;
            }
        }
    }
}
