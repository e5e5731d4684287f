/*
 * Runs the built service and client under mono and checks them from outside, through their console
 * output, a generated proxy and the files they leave. xUnit makes a new instance for each test, so
 * the constructor starts a service in a fresh temporary folder and waits for its stop prompt, and
 * Dispose stops it and deletes the folder. The Windows paths used here are not rooted on Unix, so
 * Path.Combine(folder, path) gives one file directly in the folder, with the backslashes as part
 * of its name; the tests read and count these files. The client is driven prompt by prompt through
 * StartClient and FinishClient, with each wait done by Started.WaitFor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Threading;
using WCFClient.ServiceProxy;
using Xunit;

namespace BackEnd.Tests
{
    // Drives the built programs under mono as a user does: the service runs in a fresh working
    // folder for each test, where the Windows paths of the code name plain files.
    public class ProgramsTests : IDisposable
    {
        const string ServiceStore = @"C:\NTK2008Demos\TxF\ServiceFileStore\";
        const string ClientStore = @"C:\NTK2008Demos\TxF\ClientFileStore\";
        static readonly string[] Names = { "notepad.exe", "explorer.exe", "regedit.exe" };
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Unique for each instance, so no test sees the files of another.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly Started service;

        public ProgramsTests()
        {
            Directory.CreateDirectory(folder);
            // The quotes keep a Bin path that contains spaces as one argument to mono.
            service = new Started(folder, "mono", "\"" + Path.Combine(Bin, "WCFService.exe") + "\"");
            service.WaitFor("Press any key to stop.");
        }

        public void Dispose()
        {
            // A blank line answers the stop prompt. The wait is bounded, so a service that hangs
            // fails the test and shows its output instead of blocking the run.
            service.Process.StandardInput.WriteLine();
            Assert.True(service.Process.WaitForExit(30000), service.Output);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ServicePrintsTheEndpointItListensOn()
        {
            Assert.Contains("Transport service listening on: \nhttp://localhost:8731/TransportService\n",
                service.Output);
        }

        [Fact]
        public void PutFileStoresTheBytesAndRefusesNamesOutsideTheStore()
        {
            byte[] data = Bytes(1000, 1);
            TransportFilesClient proxy = new TransportFilesClient("WSHttpBinding_ITransportFiles");
            proxy.PutFile(data, "a.bin");
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(folder, ServiceStore + "a.bin")));

            FaultException fault = Assert.ThrowsAny<FaultException>(() => proxy.PutFile(data, "../../x"));
            Assert.Contains("The file name must refer to a file in the service file store.", fault.Message);
            // The refused name created no file, so the folder still holds only the file for a.bin.
            Assert.Equal(new[] { Path.Combine(folder, ServiceStore + "a.bin") }, Directory.GetFiles(folder));
        }

        [Fact]
        public void GetFileReturnsTheStoredBytesAndFaultsOnAMissingFile()
        {
            byte[] data = Bytes(1000, 2);
            File.WriteAllBytes(Path.Combine(folder, ServiceStore + "b.bin"), data);
            TransportFilesClient proxy = new TransportFilesClient("WSHttpBinding_ITransportFiles");
            Assert.Equal(data, proxy.GetFile("b.bin"));
            Assert.ThrowsAny<FaultException>(() => proxy.GetFile("c.bin"));
        }

        [Fact]
        public void ClientSendsTheFilesAndFetchesThemBack()
        {
            // Below, at and above ReadFully's 32768-byte buffer, so that it returns in each way.
            byte[][] inputs = { Bytes(1000, 3), Bytes(32768, 4), Bytes(40000, 5) };
            // The test expects the client to have sent each file and fetched it back by its first
            // prompt, so both stores are checked before the client is finished.
            Started client = StartClient(inputs);
            for (int i = 0; i < Names.Length; i++)
            {
                Assert.Equal(inputs[i], File.ReadAllBytes(Path.Combine(folder, ServiceStore + Names[i])));
                Assert.Equal(inputs[i], File.ReadAllBytes(Path.Combine(folder, ClientStore + Names[i])));
            }
            FinishClient(client, "R");
        }

        [Theory]
        [InlineData("C")]
        [InlineData("R")]
        public void ClientCommitsOrRollsBackTheFetchedFiles(string key)
        {
            byte[] before = Bytes(1000, 6), after = Bytes(2000, 7);
            Started client = StartClient(new[] { before, before, before });
            // This is changed after the first prompt. The client store must then hold these new
            // bytes after a commit, and still hold the bytes fetched earlier after a rollback.
            File.WriteAllBytes(Path.Combine(folder, @"c:\windows\" + Names[0]), after);
            FinishClient(client, key);
            Assert.Contains(key == "C" ? "--- Transaction Commit. ---" : "--- Transaction Rollback. ---", client.Output);
            Assert.Equal(key == "C" ? after : before,
                File.ReadAllBytes(Path.Combine(folder, ClientStore + Names[0])));
            // Inputs and both stores: no side file is left behind.
            Assert.Equal(Names.Length * 3, Directory.GetFiles(folder).Length);
        }

        // Writes the client's input files, then runs it in a terminal up to its first prompt.
        Started StartClient(byte[][] inputs)
        {
            for (int i = 0; i < Names.Length; i++)
            {
                File.WriteAllBytes(Path.Combine(folder, @"c:\windows\" + Names[i]), inputs[i]);
            }
            // script runs the client under a pseudo-terminal: -q hides its own messages, -e
            // returns the client's exit code, -c gives the command, and /dev/null receives the
            // typescript.
            Started client = new Started(folder, "script",
                "-qec \"mono '" + Path.Combine(Bin, "WCFClient.exe") + "'\" /dev/null");
            client.WaitFor("--- Press [Return]. ---");
            return client;
        }

        static void FinishClient(Started client, string key)
        {
            // A newline answers the Return prompt. The key letter is then sent alone, with no
            // newline. Each write is flushed so that the client has it before the next wait
            // starts.
            client.Process.StandardInput.Write("\n");
            client.Process.StandardInput.Flush();
            client.WaitFor("--- Press 'C' for Commit, 'R' for Rollback. ---");
            client.Process.StandardInput.Write(key);
            client.Process.StandardInput.Flush();
            client.WaitFor("--- Transactional transport done. ---");
            Assert.True(client.Process.WaitForExit(30000), client.Output);
        }

        static byte[] Bytes(int length, int seed)
        {
            byte[] data = new byte[length];
            // A fixed seed gives the same bytes on every run, and different seeds keep the files
            // within one test distinct.
            new Random(seed).NextBytes(data);
            return data;
        }

        class Started
        {
            public readonly Process Process;
            readonly StringBuilder output = new StringBuilder();

            public Started(string folder, string fileName, string arguments)
            {
                ProcessStartInfo info = new ProcessStartInfo(fileName, arguments)
                {
                    WorkingDirectory = folder,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                };
                info.EnvironmentVariables["TERM"] = "xterm";
                Process = Process.Start(info);
                // Lines arrive on another thread, hence the lock. Each line is rejoined with '\n'
                // whatever ending it had, which matches the expected texts. The final event, whose
                // Data is null, adds only a '\n'.
                Process.OutputDataReceived += (sender, e) => { lock (output) output.Append(e.Data).Append('\n'); };
                Process.BeginOutputReadLine();
            }

            public string Output
            {
                get { lock (output) return output.ToString(); }
            }

            /// <summary>
            /// Polls the output every 100 ms for up to 60 seconds. If the process has exited,
            /// WaitForExit() with no timeout lets the last output lines arrive before the check.
            /// The check then fails with the whole output, unless the text did come in late, in
            /// which case the loop ends.
            /// </summary>
            public void WaitFor(string text)
            {
                for (int waited = 0; !Output.Contains(text); waited += 100)
                {
                    if (Process.HasExited)
                    {
                        Process.WaitForExit();
                        Assert.Contains(text, Output);
                    }
                    Assert.True(waited < 60000, "No \"" + text + "\" in:\n" + Output);
                    Thread.Sleep(100);
                }
            }
        }
    }
}
