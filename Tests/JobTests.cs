/*
 * Drives the built TCP server and client as separate dotnet processes on loopback, each test in a
 * new temporary folder, and checks what they print and the files they write. Server starts the
 * server and reads its output until it reports waiting, so the client is started only once the
 * server is listening. Session then runs the scripted client to its end and gathers the rest of
 * the server's output. Two tests play the client themselves over a raw socket to shape how upload
 * bytes arrive, and the last two call StreamTcpSrvr's static methods in this process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MidtermProj_TCPServer;
using Xunit;

// The server keeps port 9050, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // One test per job of ../shared/JOBS.md: the built server and client run as processes on
    // loopback, each in a new folder, the client fed on its standard input.
    public class JobTests
    {
        static string NewFolder()
        {
            // Each call makes a new, uniquely named directory, so logs and saved uploads of one
            // test never meet another's.
            return Directory.CreateTempSubdirectory().FullName;
        }

        static Process Start(string program, string folder)
        {
            // The program's dll is taken from the test's output folder and run through the dotnet
            // host; the working directory is the test folder, so relative paths the programs write
            // land inside it.
            ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            info.WorkingDirectory = folder;
            // Standard input is redirected so the client can be scripted; standard output and
            // error are read back by Finish.
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            return Process.Start(info);
        }

        // What the program printed once it ended; one still running after a minute is killed.
        static string Finish(Process program)
        {
            // The wait is in milliseconds; Kill(true) also ends any child processes.
            if (!program.WaitForExit(60000))
                program.Kill(true);
            // Standard output comes first, then standard error, as one string.
            return program.StandardOutput.ReadToEnd() + program.StandardError.ReadToEnd();
        }

        static string Client(string input, string folder)
        {
            Process client = Start("001_MidtermProjTCPClient", folder);
            client.StandardInput.Write(input);
            // Closing the pipe marks the end of the scripted input.
            client.StandardInput.Close();
            return Finish(client);
        }

        static (Process server, string printed) Server(string folder)
        {
            Process server = Start("002_MidtermProjTCPServer", folder);
            // Each line read is appended with "\n"; at end of stream ReadLine gives null, which
            // appends a bare "\n" and stops the loop, so a server that exits early does not hang
            // the test.
            string line, printed = "";
            do
                printed += (line = server.StandardOutput.ReadLine()) + "\n";
            while (line != null && line != "Waiting for a client...");
            return (server, printed);
        }

        static (string server, string client) Session(string input, string folder)
        {
            var (server, printed) = Server(folder);
            string client = Client(input, folder);
            // The server's text is its startup lines followed by whatever it printed after the
            // client ended.
            return (printed + Finish(server), client);
        }

        static string ReadLine(Socket socket)
        {
            string line = "";
            // One byte at a time, so nothing after the newline is consumed and the next read
            // starts at the server's next reply.
            byte[] one = new byte[1];
            // Stops at '\n' or when Receive returns 0 on close; the newline itself is not
            // returned.
            while (socket.Receive(one) == 1 && one[0] != '\n')
                line += (char)one[0];
            return line;
        }

        // What the client sends for File|NAME before the file data: the line, then the eight
        // length bytes, both in one write as TCP may deliver them; then the server's reply.
        static string SendFileCommand(Socket socket, string name, long length)
        {
            byte[] line = Encoding.ASCII.GetBytes("File|" + name + "\n");
            byte[] both = new byte[line.Length + 8];
            line.CopyTo(both, 0);
            // BitConverter writes the long in this machine's byte order.
            BitConverter.GetBytes(length).CopyTo(both, line.Length);
            socket.Send(both);
            byte[] reply = new byte[16];
            // Only a single Receive of up to 16 bytes is read; the tests expect the reply "8".
            return Encoding.ASCII.GetString(reply, 0, socket.Receive(reply));
        }

        [Fact]
        public void ServerWaitsAndTheClientConnectsToThisMachine()
        {
            // The script is just two empty lines.
            var (server, client) = Session("\n\n", NewFolder());
            // One or more address lines may precede the waiting line.
            Assert.Matches(@"^Server Address: .+\n(Server Address: .+\n)*Waiting for a client...\nConnected with \S+ at port \d+\n", server);
            Assert.StartsWith("Input the Server IP Address [", client);
            Assert.Contains("Welcome to Belvilix's Math and Data server", client);
            Assert.Contains("\n--- To exit, hit [Enter] or type [exit] --- \n", client);
        }

        [Fact]
        public void ClientWithNoServerListeningCannotConnect()
        {
            // No server is started here, so nothing listens on port 9050.
            Assert.Contains("\nUnable to connect to server.\n", Client("127.0.0.1\n", NewFolder()));
        }

        [Fact]
        public void ThreeWrongPasswordsEndTheSession()
        {
            // Lowercase, a wrong word and a trailing space each count as a failed try.
            var (server, client) = Session("127.0.0.1\nbelnotec\nx\nBELNOTEC \n\n", NewFolder());
            Assert.Contains("\nPassword [Try 2]: \nPassword [Try 3]: \nServer: Password Failed! Disconnected from server!\nDisconnecting from server...\n", client);
            Assert.Contains("\nPassword Failed! Disconnected from 127.0.0.1\n", server);
        }

        [Fact]
        public void MathIsAnsweredUntilExit()
        {
            // A division by zero is answered with an error line, and text that is not an
            // expression is echoed back.
            var (server, client) = Session("127.0.0.1\nBELNOTEC\n3+5\n5/0\nhello\nexit\n", NewFolder());
            Assert.Contains("\nType a Math expression (e.g., 3+5) or a File name (e.g., File|c:/MyPic.jpg) ...\nServer: 3+5 = 8\nServer: 5/0= ?  ERROR!\nServer: hello\nDisconnecting from server...\n", client);
            Assert.EndsWith("\nDisconnected from 127.0.0.1\nServer Log information is saved into file: [C:\\BelvilixServerLog.txt]\n", server);
        }

        [Fact]
        public void UploadedFileIsSavedWholeWithProgressInFifteenPercentSteps()
        {
            string folder = NewFolder();
            // Thirty million bytes from a seeded Random, so the data is the same on every run and
            // long enough for six progress lines.
            byte[] sent = new byte[30000000];
            new Random(1).NextBytes(sent);
            Directory.CreateDirectory(folder + "/sent");
            File.WriteAllBytes(folder + "/sent/big.bin", sent);
            var (server, client) = Session("127.0.0.1\nBELNOTEC\nFile|sent/big.bin\n\n", folder);
            string steps = "Server: 15%\nServer: 30%\nServer: 45%\nServer: 60%\nServer: 75%\nServer: 90%\n";
            Assert.Contains("\n" + steps + "File transfer completed.\nServer: File transfer succeeded.\n", client);
            // The sender's "sent/" folder is dropped; the copy is stored in a folder named "C:"
            // inside the test folder.
            Assert.Contains("\n" + steps + "Server: Transfered file is saved as: C://big.bin\n", server);
            Assert.Equal(sent, File.ReadAllBytes(folder + "/C:/big.bin"));
        }

        [Fact]
        public void UploadWithstandsHowTcpDeliversItAndReportsALostConnection()
        {
            var (server, _) = Server(NewFolder());
            using Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // A 20-second timeout makes a silent server fail the test instead of hanging it.
            socket.ReceiveTimeout = 20000;
            socket.Connect(IPAddress.Loopback, 9050);
            // Discards the greeting line; the read after the password discards the next prompt.
            ReadLine(socket);
            socket.Send(Encoding.ASCII.GetBytes("BELNOTEC\n"));
            ReadLine(socket);
            Assert.Equal("8", SendFileCommand(socket, "split.bin", 10));
            // one chunk of the client's in two parts still gets one progress reply
            socket.Send(new byte[5]);
            // The pause lets the first five bytes arrive on their own before the rest.
            Thread.Sleep(300);
            socket.Send(new byte[5]);
            // The final progress "100" and the success text come back on one line.
            Assert.Equal("100Server: File transfer succeeded.", ReadLine(socket));
            // Declares 1000 bytes but sends only 100, then closes mid-transfer.
            Assert.Equal("8", SendFileCommand(socket, "lost.bin", 1000));
            socket.Send(new byte[100]);
            socket.Close();
            Assert.Contains("\nServer: File transfer failed.\nDisconnected from 127.0.0.1\n", Finish(server));
        }

        [Fact]
        public void MissingFileIsRefusedAndTheSessionGoesOn()
        {
            // missing.txt does not exist in the new folder, and the later 2+2 shows the session
            // continued.
            var (server, client) = Session("127.0.0.1\nBELNOTEC\nFile|missing.txt\n2+2\n\n", NewFolder());
            Assert.Contains("\nSorry, File not found\nServer: Invalid File!\nServer: 2+2 = 4\nDisconnecting from server...\n", client);
        }

        [Fact]
        public void EnterAtThePasswordPromptEndsBothPrograms()
        {
            // An empty line at the password prompt ends both sides.
            var (server, client) = Session("127.0.0.1\n\n", NewFolder());
            Assert.EndsWith("\nDisconnecting from server...\n", client);
            Assert.EndsWith("\nPassword Failed! Disconnected from 127.0.0.1\n", server);
        }

        [Fact]
        public void SessionIsLogged()
        {
            string folder = NewFolder();
            Session("127.0.0.1\nBELNOTEC\n2*3\n\n", folder);
            // The log is read from the session folder under the name the server reports.
            Assert.Contains("Client: 2*3\nServer: 2*3 = 6\n", File.ReadAllText(folder + "/C:\\BelvilixServerLog.txt"));
        }

        [Theory]
        [InlineData("3+5", "3+5 = 8")]
        [InlineData("9-12", "9-12 = -3")]
        [InlineData("6*7", "6*7 = 42")]
        [InlineData("7/2", "7/2 = 3")]
        [InlineData("hello", "hello")]
        public void MathCalcAppliesItsOperatorInIntegers(string input, string answer)
        {
            // Division is integer: 7/2 gives 3.
            Assert.Equal(answer, StreamTcpSrvr.MathCalc(input));
        }

        [Theory]
        [InlineData("c:/MyPic.jpg")]
        [InlineData("D:\\photos/sub\\MyPic.jpg")]
        [InlineData("C:MyPic.jpg")]
        public void ReceiveFileStripsTheSendersPath(string sentName)
        {
            // ReceiveFile saves under the folder "C:" of the current folder
            string folder = NewFolder();
            // This changes the current directory of the whole test process.
            Directory.SetCurrentDirectory(folder);
            // Port 0 lets the system pick a free port, so this never meets the server's 9050.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            sender.Connect(listener.LocalEndpoint);
            using Socket receiver = listener.AcceptSocket();
            // Stopping the listener leaves the already accepted socket open.
            listener.Stop();
            // The three bytes are sent first, so ReceiveFile can read all of them without another
            // sender.
            sender.Send(new byte[] { 1, 2, 3 });
            // StreamWriter.Null throws away whatever ReceiveFile logs.
            StreamTcpSrvr.ReceiveFile(receiver, sentName, 3, StreamWriter.Null);
            // Every sent name, with forward slashes, backslashes or only a drive prefix, ends up
            // as MyPic.jpg.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(folder + "/C:/MyPic.jpg"));
        }
    }
}
