using System;
using System.Transactions;
using System.ServiceModel;
using Microsoft.KtmIntegration;
using System.IO;

namespace WCFService
{
    /// <summary>
    /// This service provides the implementation of the ITransportFiles service
    /// contract. The GetFile operation reads the contents of a file and returns it
    /// to the caller. The PutFile operation creates a transacted file, and writes
    /// the contents of the message to it.
    /// </summary>

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    class TransportService : ITransportFiles
    {
        // This operation returns the contents of the specified file.

        [OperationBehavior(TransactionScopeRequired = true)]
        public byte[] GetFile(string name)
        {
            Console.WriteLine("GetFile: {0}", name);

            // Transaction.Current is always set here because TransactionScopeRequired is true. The
            // identifier is Guid.Empty until the transaction is promoted to a distributed one.
            Console.WriteLine("Distributed Tx ID: {0}",
                Transaction.Current.TransactionInformation.DistributedIdentifier);

            // Open the specified file, and return its contents

            using (TransactedFile file = 
                TransactedFile.Open(ResolveStorePath(name), 
                FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Passing 0 makes ReadFully start with its 32K default buffer.
                return ReadFully(file, 0);
            }
        }

        // This operation receives a message with a filename and a stream of bytes.
        // It creates a transacted file and writes the contents of the message to it.

        [OperationBehavior(TransactionScopeRequired = true)]
        public void PutFile(byte[] data, string filename)
        {
            Console.WriteLine("PutFile: {0}", filename);

            Console.WriteLine("Distributed Tx ID: {0}",
                Transaction.Current.TransactionInformation.DistributedIdentifier);

            // Create a transacted file, and write the incoming data to it.

            using (BinaryWriter writer = new BinaryWriter(
                TransactedFile.Open(ResolveStorePath(filename), 
                    FileMode.Create, FileAccess.Write, FileShare.Write)))
            {
                // The write joins the ambient transaction, so other readers see the new contents
                // only after it commits, and a rollback discards them.
                writer.Write(data, 0, data.Length);
                writer.Flush();
            }
        }

        // This is a helper method that maps a file name onto the service file store,
        // making sure the resulting path stays inside the store folder.

        private static string ResolveStorePath(string name)
        {
            string baseFolder = Path.GetFullPath(@"C:\NTK2008Demos\TxF\ServiceFileStore\");
            // The base folder ends in a separator, so plain concatenation produces a path beneath
            // it.
            string fullPath = Path.GetFullPath(baseFolder + name);

            // GetFullPath collapses ".." segments first, so a name that climbs out of the store
            // fails this prefix test. Case is ignored because Windows paths are case-insensitive.
            if (!fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The file name must refer to a file in the service file store.", "name");
            }

            return fullPath;
        }

        // This is a helper method that returns the contents of the specified stream.

        private static byte[] ReadFully(System.IO.Stream stream, int initialLength)
        {
            // If we've been passed an unhelpful initial length, just
            // use 32K.
            if (initialLength < 1)
            {
                // GetFile always passes 0, so every read starts here.
                initialLength = 32768;
            }

            byte[] buffer = new byte[initialLength];
            int read = 0;

            int chunk;
            // Read may return fewer bytes than requested, so the loop runs until it returns 0.
            while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += chunk;

                // If we've reached the end of our buffer, check to see if there's
                // any more information
                if (read == buffer.Length)
                {
                    // This probes one byte to tell an exactly full buffer apart from a stream with
                    // more data.
                    int nextByte = stream.ReadByte();

                    // End of stream? If so, we're done
                    if (nextByte == -1)
                    {
                        return buffer;
                    }

                    // Nope. Resize the buffer, put in the byte we've just
                    // read, and continue
                    byte[] newBuffer = new byte[buffer.Length * 2];
                    // The buffer doubles, e.g. 32768 to 65536, and the probed byte lands at index
                    // read.
                    Array.Copy(buffer, newBuffer, buffer.Length);
                    newBuffer[read] = (byte)nextByte;
                    buffer = newBuffer;
                    read++;
                }
            }
            // Buffer is now too big. Shrink it.
            byte[] ret = new byte[read];
            // This trims to the bytes actually read, e.g. 40000 out of a 65536 buffer.
            Array.Copy(buffer, ret, read);
            return ret;
        }
    }
}
