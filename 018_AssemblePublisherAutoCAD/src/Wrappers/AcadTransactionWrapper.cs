/*
 * Gives access to a transaction on an object's database, reusing the top transaction if one is
 * open and otherwise starting one that this wrapper owns. Dispose ends only an owned transaction
 * and never commits it; a reused one is left to its owner.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    public class AcadTransactionWrapper : IDisposable
    {
        private readonly bool _disposeTransaction;

        public AcadTransactionWrapper(ObjectId objectId)
        {
            // A null database leaves nothing to take a transaction from, so construction fails
            // early.
            if (objectId.Database == null)
            {
                throw new ArgumentException("ObjectId must have a database to open a transaction");
            }

            Transaction = objectId.Database.TransactionManager.TopTransaction;

            if(Transaction == null)
            {
                Transaction = objectId.Database.TransactionManager.StartTransaction();
                _disposeTransaction = true;
            }
        }

        public Transaction Transaction { get; }

        public void Dispose()
        {
            if (_disposeTransaction)
            {
                Transaction.Dispose();
            }
        }
    }
}
