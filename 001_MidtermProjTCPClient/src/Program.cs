using System;
using System.Linq;
using System.Text;

//Openly accessible namespaces by the applet to talk to the server
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace MidtermProj_TCPClient
{
    //
    // Client app is the one making the connection
    // Server is the one which waits and accepts the connection
    //
    class StreamTcpClient
    {
        public static void Main()
        {
            string readdata, stringData; //Creating variables

            //Creating End-Point
            IPHostEntry IPHost = Dns.GetHostByName(Dns.GetHostName()); //From the IP address(es) of local machine, contruct an IPHost Object with set of properties

            Console.WriteLine("Input the Server IP Address [" + IPHost.AddressList[0] + "]to be connected wtih: ");
            string IPServer = Console.ReadLine();

            IPEndPoint ServerEP; //Creating IPEndPoint Object, needed to make connection with the server

            if (IPServer == null || IPServer.Length < 1)
            {
                ServerEP = new IPEndPoint(IPHost.AddressList[0], 9050); //If no IP given, will use the IP address of local machine
            }
            else
            {
                ServerEP = new IPEndPoint(IPAddress.Parse(IPServer), 9050); //If IP is given, will use the given IP server
            }
            //===
            // Creating a socket
            Socket sockClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);


            //===
            // Connect to server
            try
            {
                sockClient.Connect(ServerEP);
            }
            catch (SocketException e)
            {
                Console.WriteLine("Unable to connect to server.");
                Console.WriteLine(e.ToString());
                return;
            }

            NetworkStream stream = new NetworkStream(sockClient);
            StreamReader sr = new StreamReader(stream);
            StreamWriter sw = new StreamWriter(stream);

            //
            // Gets the welcome message from the server
            //
            readdata = sr.ReadLine();
            Console.WriteLine(readdata);
            Console.WriteLine("--- To exit, hit [Enter] or type [exit] --- ");
            //===
            // Communicate with Server
            // UNTIL not exit
            //
            while (true)
            {
                stringData = Console.ReadLine();
                // The line goes to the server even when it is empty or "exit", so the server
                // learns the session is ending.
                sw.WriteLine(stringData);
                sw.Flush();

                if (stringData != null && stringData.Length > 0 && stringData.ToLower() != "exit")
                {
                    char[] delimit = { '|' };

                    string[] command = stringData.Split(delimit);
                    // The separator must come after the four letters of "file", so "file|x"
                    // matches but "|file" does not.
                    if (stringData.IndexOf(delimit[0]) > 3 && command[0].ToLower() == "file")
                    {
                        //Read File and import to client
                        ReadFile(sockClient, command[1], sw);
                    }

                    // After an upload this reads the server's closing line for the command.
                    readdata = sr.ReadLine();
                    Console.WriteLine(readdata);
                }
                else { break; }


            }


            Console.WriteLine("Disconnecting from server...");
            sr.Close();
            sw.Close();
            stream.Close();
            sockClient.Shutdown(SocketShutdown.Both);
            sockClient.Close();

        }

        //
        //Reading in a File Procedure
        //
        public static string ReadFile(Socket server, string filename, StreamWriter sw)
        {
            //
            // Create and instance and 
            //a TRY-Catch code block incase file does not exist
            FileStream instream = null;
            try
            {
                instream = new FileStream(filename, FileMode.Open);

                // BitConverter gives eight bytes in machine byte order for the long length; the
                // server must read exactly eight bytes in the same order.
                byte[] lenfile = BitConverter.GetBytes(instream.Length);
                server.Send(lenfile);

                byte[] rec_result = new byte[4096];
                // Waits for the server to acknowledge the length before any file data is sent, so
                // the header and first chunk are not read together.
                int received = server.Receive(rec_result);

                int status = 0, old_status = 0, total_sent = 0;


                while (instream.Position < instream.Length)
                {
                    byte[] inbuf = new byte[4096];
                    int bytes_read = instream.Read(inbuf, 0, inbuf.Length);
                    // Sends only the bytes actually read, so the last partial chunk carries no
                    // trailing zeros.
                    server.Send(inbuf, bytes_read, SocketFlags.None);

                    total_sent += bytes_read;

                    rec_result = new byte[4096];
                    // Each chunk waits for a progress reply, keeping client and server in lock
                    // step.
                    received = server.Receive(rec_result);

                    string serverdata = Encoding.ASCII.GetString(rec_result, 0, received);

                    // Widening to long before multiplying keeps total_sent * 100 from overflowing
                    // int on files over about 21 MB; e.g. 8192 of 20000 bytes gives 40.
                    status = (int)(((long)total_sent * 100) / instream.Length);
                    // Reports only at multiples of 15 percent (0, 15, 30 ... 90) and once each,
                    // since several chunks can round to the same value; 100 is never a multiple,
                    // so the final chunk prints nothing.
                    if (status % 15 == 0 && status != old_status)
                    {
                        old_status = status;
                        Console.WriteLine("Server: " + serverdata + "%");
                    }
                }
                //Close File Stream
                instream.Close();
                Console.WriteLine("File transfer completed.");

                return "Completed.";
            }
            catch (FileNotFoundException)
            {
                Console.WriteLine("Sorry, File not found");
                // Sends -1 as a text line so the server can tell the upload was abandoned.
                sw.WriteLine(-1);
                sw.Flush();
                return "Aborted!";
            }
            catch (Exception e)
            {
                sw.WriteLine(-1);
                sw.Flush();
                Console.WriteLine("Sorry, Exception: " + e);
                return "Aborted!";
            }
            finally
            {
                if (instream != null)
                    instream.Close();
            }
        }
    }
}
