/*
 * Copies three executables from a Windows folder to a remote file service and back into a local
 * client store. It does this twice, first without a transaction and then inside an ambient
 * TransactionScope. Main drives both passes through the shared static proxy, which PutFile and
 * GetFile use, so a proxy must exist before either is called. ReadFully buffers a whole stream
 * into an exactly sized array.
 */
using System;
using System.Transactions;
using System.IO;
using WCFClient.ServiceProxy;
using System.ServiceModel;
using Microsoft.KtmIntegration;

namespace WCFClient
{
    class Program
    {
      /// <summary>
      /// Shared by PutFile and GetFile; a new proxy is created for each pass and closed at the end
      /// of it.
      /// </summary>
      static TransportFilesClient proxy;
      static void Main(string[] args)
      {
         Console.WriteLine(@"--- Nontransactional transport ---");
         proxy = new TransportFilesClient("WSHttpBinding_ITransportFiles");
         PutFile(@"c:\windows", "notepad.exe");
         PutFile(@"c:\windows", "explorer.exe");
         PutFile(@"c:\windows", "regedit.exe");
         GetFile("notepad.exe", false);
         GetFile("explorer.exe", false);
         GetFile("regedit.exe", false);
         proxy.Close();
         Console.WriteLine("--- Nontransactional transport done. ---\n");
         Console.WriteLine(@"--- Press [Return]. ---");
         Console.ReadLine();

         Console.WriteLine("\n--- Transactional transport ---");

         // Required joins an existing ambient transaction or creates one; both service operations
         // allow transaction flow.
         using (TransactionScope ts = new TransactionScope(TransactionScopeOption.Required))
         {
            proxy = new TransportFilesClient("WSHttpBinding_ITransportFiles");
            PutFile(@"c:\windows", "notepad.exe");
            PutFile(@"c:\windows", "explorer.exe");
            PutFile(@"c:\windows", "regedit.exe");
            GetFile("notepad.exe", true);
            GetFile("explorer.exe", true);
            GetFile("regedit.exe", true);

            Console.WriteLine("\n--- Press 'C' for Commit, 'R' for Rollback. ---");
            ConsoleKeyInfo cki = Console.ReadKey(false);
            if (cki.Key == ConsoleKey.C)
            {
               // Only Complete marks the scope to commit; any other key leaves it incomplete, so
               // disposing the scope at the end of the using block rolls it back.
               ts.Complete();
               Console.WriteLine("\n--- Transaction Commit. ---");
            }
            else
            {
               Console.WriteLine("\n--- Transaction Rollback. ---");
            }
            proxy.Close();
         }
         Console.WriteLine("--- Transactional transport done. ---\n");
      }

      public static void PutFile(string path, string filename)
      {
         byte[] data;
         using (FileStream source = File.OpenRead(path + @"\" + filename))
         {
            data = ReadFully(source, 0);
         }
         proxy.PutFile(data, filename);
         Console.WriteLine("Put: {0}", filename);
      }
      public static void GetFile(string filename, bool booTransacted)
      {
         byte[] data = proxy.GetFile(filename);
         if (booTransacted)
         {
            // Differs from the other branch only in using TransactedFile.Open in place of
            // File.Open.
            using (BinaryWriter bw = new BinaryWriter(
               TransactedFile.Open(@"C:\NTK2008Demos\TxF\ClientFileStore\" + filename,
                  FileMode.Create, FileAccess.Write, FileShare.Write)))
            {
               bw.Write(data, 0, data.Length);
               bw.Flush();
            }
         }
         else
         {
            using (BinaryWriter bw = new BinaryWriter(
               File.Open(@"C:\NTK2008Demos\TxF\ClientFileStore\" + filename,
                  FileMode.Create, FileAccess.Write, FileShare.Write)))
            {
               bw.Write(data, 0, data.Length);
               bw.Flush();
            }
         }

         Console.WriteLine("Get: {0}", filename);
      }

      /// <summary>
      /// Grows the buffer by doubling instead of relying on the stream's length.
      /// </summary>
      public static byte[] ReadFully(Stream stream, int initialLength)
      {
         if (initialLength < 1)
         {
            initialLength = 32768;
         }

         byte[] buffer = new byte[initialLength];
         int read = 0;
         int chunk;

         while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
         {
            read += chunk;

            // When the buffer is exactly full, one extra byte is read to tell end of stream from
            // more data. For a 40000-byte stream, the 32768-byte buffer fills, the probe byte
            // lands at index 32768 of a new 65536-byte buffer, and reading resumes from 32769.
            if (read == buffer.Length)
            {
               int nextByte = stream.ReadByte();

               if (nextByte == -1)
               {
                  // At exact end the full buffer is returned as is, with no trimming copy.
                  return buffer;
               }

               byte[] newBuffer = new byte[buffer.Length * 2];
               Array.Copy(buffer, newBuffer, buffer.Length);
               newBuffer[read] = (byte)nextByte;
               buffer = newBuffer;
               read++;
            }
         }
         // Trims the oversized buffer to the bytes actually read, giving 40000 in the example.
         byte[] ret = new byte[read];
         Array.Copy(buffer, ret, read);
         return ret;
      }
   }
}
