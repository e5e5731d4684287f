// Stand-in for Windows' transacted files (the Kernel Transaction Manager), which this machine lacks.
// A file opened inside an ambient System.Transactions transaction enlists in it: writes go to a
// side file that replaces the target on commit and is deleted on rollback, and the handle is
// closed when the transaction ends. With no ambient transaction it is a plain file.
using System;
using System.IO;
using System.Transactions;

namespace Microsoft.KtmIntegration
{
    public class TransactedFile : FileStream, IEnlistmentNotification
    {
        private readonly string path;
        private readonly string sidePath;

        private TransactedFile(string path, string sidePath, FileMode mode, FileAccess access, FileShare share)
            : base(sidePath ?? path, mode, access, share)
        {
            this.path = path;
            this.sidePath = sidePath;
        }

        public static TransactedFile Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            Transaction transaction = Transaction.Current;
            if (transaction == null)
            {
                return new TransactedFile(path, null, mode, access, share);
            }

            // Others keep seeing the committed file until the transaction commits.
            string sidePath = (access & FileAccess.Write) == 0 ? null
                : path + "." + Guid.NewGuid().ToString("N") + ".tx";
            TransactedFile file = new TransactedFile(path, sidePath, mode, access, share);
            transaction.EnlistVolatile(file, EnlistmentOptions.None);
            return file;
        }

        void IEnlistmentNotification.Prepare(PreparingEnlistment preparingEnlistment)
        {
            Close();
            preparingEnlistment.Prepared();
        }

        void IEnlistmentNotification.Commit(Enlistment enlistment)
        {
            Close();
            if (sidePath != null)
            {
                File.Delete(path);
                File.Move(sidePath, path);
            }
            enlistment.Done();
        }

        void IEnlistmentNotification.Rollback(Enlistment enlistment)
        {
            Close();
            if (sidePath != null)
            {
                File.Delete(sidePath);
            }
            enlistment.Done();
        }

        void IEnlistmentNotification.InDoubt(Enlistment enlistment)
        {
            Close();
            enlistment.Done();
        }
    }
}
