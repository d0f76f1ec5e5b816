/*
 * Looks up NullSourceType records by exact name and creates missing ones. FindOrCreateByName
 * checks without locking, then re-checks under a static lock shared by all instances before
 * inserting, so concurrent callers in one process don't insert the same name twice.
 */
using Assemble.Domain.Entities;
using FenleNo.Interfaces;

namespace FenleNo.Core
{
    public class NullSourceTypeService : DataService<NullSourceType>, INullSourceTypeService {

        public NullSourceTypeService(Assemble.Data.Interfaces.INullSourceTypeRepository repository) : base(repository) 
        {

        }

        public NullSourceType FindByName(string name)
        {
            return Repository.Find(source => source.Name == name);
        }

        private static readonly object _createLock = new object();
        public NullSourceType FindOrCreateByName(string name) {
            var nullSourceType = FindByName(name);
            if (nullSourceType == null) {
                lock(_createLock) {
                    nullSourceType = FindByName(name);
                    if (nullSourceType == null) {
                        nullSourceType = new NullSourceType { Name = name};
                        Repository.Insert(nullSourceType);
                        // Reads the record back so the caller gets it as the repository stores it.
                        nullSourceType = FindByName(name);
                    }
                }
            }
            return nullSourceType;
        }  
    }
}
