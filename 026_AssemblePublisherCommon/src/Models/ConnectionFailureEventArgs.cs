/*
 * Event data carrying the RepositoryModel whose connection failed, set once in the constructor.
 */
using System;

namespace Assemble.Publisher.Common.Models
{
    public class ConnectionFailureEventArgs : EventArgs
    {
        public ConnectionFailureEventArgs(RepositoryModel repository)
        {
            Repository = repository;
        }

        public RepositoryModel Repository { get; private set; }
    }
}
