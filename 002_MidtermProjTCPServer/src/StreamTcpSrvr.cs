/*
 * Runs a one-client TCP server on port 9050 that asks for a password and then answers each text
 * line, either with a two-operand integer calculation or by taking in an uploaded file. Main reads
 * text through a LineStream-backed StreamReader and writes through a StreamWriter on the same
 * socket. For uploads it calls client.Receive directly, reading bytes the reader never buffered.
 * Every client line and server reply also goes to a log file. ReceiveFile sends a progress reply
 * after each chunk, and the session ends on an empty line, "exit", a closed connection or an
 * IOException.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace MidtermProj_TCPServer
{
    //gives the line reader one byte per read, so it never takes the file size or data that follow a line
    class LineStream : NetworkStream
    {
        public LineStream(Socket socket) : base(socket) { }

        /// <summary>
        /// With a count of 0 the base read is still asked for 0 bytes. Otherwise each ReadLine
        /// costs one socket read per character.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return base.Read(buffer, offset, Math.Min(count, 1));
        }
    }

    class StreamTcpSrvr
    {
        public static void Main()
        {
            //Get host info from local machine
            String hostname = Dns.GetHostName();
            // The addresses are only printed; the listener binds to IPAddress.Any, so it accepts
            // on all of them.
            IPHostEntry hostinfo = Dns.GetHostByName(hostname);
            //displays all of the addresses associated with the local host
            foreach (IPAddress addr in hostinfo.AddressList)
            {
                Console.WriteLine("Server Address: {0}", addr.ToString());
            }
            //define server info
            IPEndPoint ipep = new IPEndPoint(IPAddress.Any, 9050);
            //initiate a welcoming socket
            Socket welcomingSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            //bind the welcoming socket to the corresponding IP addresses and port
            welcomingSocket.Bind(ipep);
            //the queue keeps up to 10 pending connections
            welcomingSocket.Listen(10);

            Console.WriteLine("Waiting for a client...");

            // Blocks until a client connects; only this one connection is served, and the
            // welcoming socket is not accepted on again.
            Socket client = welcomingSocket.Accept();
            IPEndPoint clientep = (IPEndPoint)client.RemoteEndPoint;
            Console.WriteLine("Connected with {0} at port {1}", clientep.Address, clientep.Port);

            // Read is virtual, so the one-byte override runs even though the variable is typed as
            // NetworkStream.
            NetworkStream ns = new LineStream(client);

            StreamReader sr = new StreamReader(ns);
            StreamWriter sw = new StreamWriter(ns);


            string welcome = "Welcome to Belvilix's Math and Data server ... Password required from Server (case sensitive, 3 tries, Hint: BELNOTEC):";
            sw.WriteLine(welcome);
            sw.Flush();

            string password = "BELNOTEC";
            bool passed = false;
            // Wrong tries go: i=0 prompts "Try 2", i=1 prompts "Try 3", i=2 sends the failure line
            // and stops. Null (connection closed), an empty line or "exit" ends the loop early
            // with passed still false.
            for (int i = 0; i < 3; i++)
            {
                string input = sr.ReadLine();
                if (input == null || input.Length == 0 || input.ToLower() == "exit")
                    break;
                // The match is exact and case-sensitive, while "exit" above is matched in any
                // case.
                if (input == password)
                {
                    passed = true;
                    break;
                } else
                {
                    if (i >= 2)
                    {
                        sw.WriteLine("Server: Password Failed! Disconnected from server!");
                        sw.Flush();
                        break;
                    }
                    else
                    {
                        sw.WriteLine("Password [Try " + (i + 2) + "]: ");
                        sw.Flush();
                    }
                }
            }

            if (!passed)
            {
                Console.WriteLine("Password Failed! Disconnected from {0}", clientep.Address);
                sw.Close();
                sr.Close();
                ns.Close();
                return;
            }

            welcome = "Type a Math expression (e.g., 3+5) or a File name (e.g., File|c:/MyPic.jpg) ...";
            sw.WriteLine(welcome);
            sw.Flush();

            string logFileName = "C:\\BelvilixServerLog.txt";
            // Opened only after a successful login; the StreamWriter(string) constructor replaces
            // any earlier log at that path.
            StreamWriter logFile = new StreamWriter(logFileName);

            while (true)
            {
                try
                {
                    string input = sr.ReadLine();
                    // A null line from a closed connection is logged as just "Client: ", since
                    // string concatenation treats null as empty.
                    Console.WriteLine("Client: " + input);
                    logFile.WriteLine("Client: " + input);
                    if (input == null || input.Length == 0 || input.ToLower() == "exit")
                    {
                        logFile.Flush();
                        break;

                    }
                    char[] delimit = { '|' };
                    string[] parts = input.Split(delimit);
                    string result;
                    // Since parts[0] must equal "file" in any case, the bar sits at index 4, e.g.
                    // "File|c:/MyPic.jpg"; anything else goes to MathCalc.
                    if (input.IndexOf(delimit[0]) > 3
                        && parts[0].ToLower() == "file")
                    {

                        //receive the first segment
                        byte[] data = new byte[4096];
                        // The count of bytes read here is echoed back as ASCII digits, e.g. 4
                        // becomes "4", before the file content is read.
                        int receive = client.Receive(data);

                        //the client sends -1 as a text line, not a size, when it cannot read the file
                        bool abandoned = System.Text.Encoding.ASCII.GetString(data, 0, receive).Trim() == "-1";
                        //receive the file size
                        int fileSize = abandoned ? 0 : BitConverter.ToInt32(data, 0);
                        //returns data to client to confirm received the file size
                        if (!abandoned)
                            client.Send(System.Text.Encoding.ASCII.GetBytes(receive.ToString()));


                        // A size of zero or less, or an abandoned upload, gives "Invalid File!"
                        // and no file is created.
                        if (fileSize > 0)
                            result = ReceiveFile(client, parts[1], fileSize, logFile);
                        else
                            result = "Invalid File!";

                    }
                    else
                        result = MathCalc(input);

                    Console.WriteLine("Server: " + result);
                    logFile.WriteLine("Server: " + result);
                    // Flushed right away so the client has the reply before it sends its next
                    // line.
                    sw.WriteLine("Server: " + result);
                    sw.Flush();
                }
                catch (IOException)
                {
                    // Only IOException is caught here; exceptions of other types leave Main.
                    break;
                }


            }
            Console.WriteLine("Disconnected from {0}", clientep.Address);

            logFile.Close();
            sw.Close();
            sr.Close();
            ns.Close();
            Console.WriteLine("Server Log information is saved into file: [" + logFileName + "]");
        }

        /// <summary>
        /// Saves fileSize bytes from the socket into a file under C:/ named after the last part of
        /// the client's path. It returns a result line for Main to log and send.
        /// </summary>
        public static string ReceiveFile(Socket client, string filename, int fileSize, StreamWriter logFile)
        {
            // Strip the path to keep only the file name
            int forwardslash_index = filename.LastIndexOf('/');
            int backslash_index = filename.LastIndexOf('\\');
            int separator_index = Math.Max(forwardslash_index, backslash_index);
            if (separator_index >= 0)
                filename = filename.Substring(separator_index + 1);
            // Removes a drive prefix left without a slash, e.g. "c:MyPic.jpg" becomes "MyPic.jpg";
            // "c:/MyPic.jpg" was already cut to "MyPic.jpg" by the slash step.
            int drive_index = filename.LastIndexOf(':');
            if (drive_index >= 0)
                filename = filename.Substring(drive_index + 1);

            // Assume save file into folder C:/
            String folderPath = "C:/";
            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);

            filename = folderPath + "/" + filename;
            
            // Start Receive the file content
            int sum = 0;
            int percent = 0;
            int prevPercent = 0;

            FileStream fs = null;
            try
            {
                fs = new FileStream(filename, FileMode.Create);
                while (true)
                {
                    byte[] data = new byte[4096];

                    int receive = client.Receive(data);
                    //a chunk of the client's can come in parts: take it whole before sending the one reply it waits for
                    int got = receive;
                    // Stops once the buffer is full, the file is complete, or Receive returns 0.
                    // For example, with fileSize 10000 and a first read of 1460, it keeps reading
                    // until 4096 bytes are held.
                    while (got > 0 && receive < data.Length && sum + receive < fileSize)
                    {
                        got = client.Receive(data, receive, data.Length - receive, SocketFlags.None);
                        receive += got;
                    }

                    fs.Write(data, 0, receive);
                    sum += receive;
                    // The long cast keeps sum*100 from overflowing once sum passes about 21
                    // million bytes. For example, sum 4096 of 10000 gives 40.
                    percent = (int)((long)sum * 100 / fileSize);

                    string percentage_String = "" + percent;
                    // The reply is bare digits with no separator, one per chunk, which the client
                    // reads as its go-ahead for the next chunk.
                    client.Send(System.Text.Encoding.ASCII.GetBytes(percentage_String), percentage_String.Length, SocketFlags.None);
                    // prevPercent starts at 0 and 100 is not a multiple of 15, so only 15, 30, 45,
                    // 60, 75 and 90 can be printed.
                    if (percent % 15 == 0 && percent != prevPercent)
                    {
                        prevPercent = percent;
                        Console.WriteLine("Server: " + percentage_String + "%");
                    }

                    if (sum >= fileSize)
                        break;

                }
                fs.Close();
                Console.WriteLine("Server: Transfered file is saved as: " + filename);
                logFile.WriteLine("Server: Transfered file is saved as: " + filename);
            }
            catch (FileNotFoundException)
            {
                Console.WriteLine("Sorry, File not found");
                return "File transfer failed.";
            }
            catch (Exception e)
            {
                Console.WriteLine("Sorry, Exception: " + e);
                return "File transfer failed.";
            }
            finally
            {
                // On success fs was already closed above; closing a FileStream again has no
                // effect.
                if (fs != null)
                    fs.Close();
            }
            return "File transfer succeeded.";
        }

        //simply math calculation
        public static string MathCalc(string input)
        {
            if (input == null)
                return null;
            if (input.ToLower() == "exit")
                return null;

            char[] delimit;
            delimit = new char[] { '+', '-', '*', '/' };
            // Splits on every operator, so only parts[0] and parts[1] are used. For example,
            // "3-2*4" picks '-' and yields "3-2*4 = 1".
            string[] parts = input.Split(delimit);

            // Assume that only two numbers only
            char operation = ' ';     // ' ' means no operation
            // Search for +
            if (input.IndexOf('+') > 0)
                operation = '+';
            else if (input.IndexOf('-') > 0)
                operation = '-';
            else if (input.IndexOf('*') > 0)
                operation = '*';
            else if (input.IndexOf('/') > 0)
                operation = '/';
            else
            {
                // Text with no operator is echoed back unchanged, e.g. "hello" is returned as
                // "hello".
                return input;
            }
            int result;
            try
            {
                switch (operation)
                {
                    case '+':
                        result = Int32.Parse(parts[0]) + Int32.Parse(parts[1]);
                        break;
                    case '-':
                        result = Int32.Parse(parts[0]) - Int32.Parse(parts[1]);
                        break;
                    case '*':
                        result = Int32.Parse(parts[0]) * Int32.Parse(parts[1]);
                        break;
                    case '/':
                        result = Int32.Parse(parts[0]) / Int32.Parse(parts[1]);
                        break;
                    default:
                        Console.WriteLine(input + "= ?  ERROR!");
                        result = 0;
                        break;
                }
            }
            catch (Exception)
            {
                // a missing or non-numeric operand, a leading minus sign, a number past Int32 or division by zero
                return input + "= ?  ERROR!";
            }

            // For example, "3+5" gives parts "3" and "5" and returns "3+5 = 8"; division
            // truncates, so "7/2" returns "7/2 = 3".
            return input + " = " + result;
        }
    }
}
