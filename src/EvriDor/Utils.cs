using System;
using System.Net;
using System.Net.Sockets;
using System.Management;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.Text;
using System.ServiceProcess;
using System.DirectoryServices;

namespace EvriDor
{
    public class SocketServer
    {

        TcpListener serverSocket ;

        List<ClientHandler> clientLists = new List<ClientHandler>();
        Thread _socketServerThread;
        bool _stopServer = false;
        bool _serverStarted = false;
        public string errorReason = "";

        public  void StartServer()
        {
            _socketServerThread = new Thread(new ThreadStart(InternalStartServer));
            _socketServerThread.Start();
        }


        public void StopServer()
        {
            if (_socketServerThread != null && _socketServerThread.ThreadState == ThreadState.Running)
            {
                InternalStopServer();

                if (_socketServerThread.IsAlive)
                    _socketServerThread.Abort();
            }
        }

        private void InternalStartServer()
        {
            try
            {
                serverSocket = new TcpListener(IPAddress.Any,HCUtils.DefaultServerPort);

                TcpClient clientSocket = null;
                int clientNo = 0;
                serverSocket.Start();
                _serverStarted = true;
                while (_serverStarted && !_stopServer)
                {
                    clientSocket = serverSocket.AcceptTcpClient();

                    ClientHandler ch = new ClientHandler();
                    ch.startClient(clientSocket , Convert.ToString(clientNo));
                    lock (clientLists)
                    {
                        clientLists.RemoveAll(handler => handler.Finished);
                        clientLists.Add(ch);
                    }
                }
                clientSocket.Close();
                serverSocket.Stop();
            }
            catch (Exception e)
            {
                _serverStarted = false;
                errorReason = e.Message;
            }
        }

        private void InternalStopServer()
        {
            if (_serverStarted)
            {
                lock (clientLists)
                if (clientLists.Count > 0)
                {
                    foreach (ClientHandler ch in clientLists)
                    {
                        if( ch != null)
                        {
                            ch.stopClient();
                        }
                    }

                    clientLists.Clear();
                }

                serverSocket.Stop();
                _stopServer = true;
            }
        }

    }

    public class ClientHandler {


        //
        // Client Socket
        //
        TcpClient clientSocket;
		
		//
        // Client Number
        //
        String clientNo;
		
		//
        //  Thread to perform action
        //
		 Thread ctThread;

		public void startClient(TcpClient inClientSocket, String clientNo)
        {
            this.clientSocket = inClientSocket;
            this.clientNo = clientNo;
            ctThread = new Thread(ProcessClient);
            ctThread.Start();
        }

		//
		// Send welcome message to client after accepting connection on client socket
		// Read incoming request and excute commands perform by ProcessLinuxCommand method
		//
		// Send results back to client
		//
        private void ProcessClient()
        {
            Byte[] bytesFrom = new Byte[1024];
            int byteCount = 0;  
            string Data = "";
            byte[] sendBytes = null;

            try
            {
                if (!HCUtils.IsAllowedClient(((IPEndPoint)clientSocket.Client.RemoteEndPoint).Address))
                    return;
                NetworkStream networkStream = clientSocket.GetStream();

                string str = CreateMessageToSend("connect", true, "1", "welcome");
                
				// For the purpose of Backward compatibility
                str = "connected";
                str = str + "\r\n" + "." + "\r\n"; 
                sendBytes = Encoding.ASCII.GetBytes(str);
                networkStream.Write(sendBytes, 0, sendBytes.Length);
                networkStream.Flush(); 

                bool endData = false;
                Decoder utf8 = Encoding.UTF8.GetDecoder();
                char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bytesFrom.Length)];
                
				do
                {

                    byteCount = networkStream.Read(bytesFrom, 0, 1023);
                    Data += new string(chars, 0, utf8.GetChars(bytesFrom, 0, byteCount, chars, 0));

                    int index = -1;

                    index = Data.IndexOf("\r\n" + "." + "\r\n");
                    if (index != -1)
                    {
                        endData = true;
                        Data = Data.Substring(0, index);
                    }

                    index = Data.IndexOf("\0");

                    if (index != -1)
                        Data = Data.Substring(0, index);

                    if (endData || byteCount == 0)
                        break;
                } while (true);

                // Reove (.) if it is present 2 dots at the start of a line
                //
                Data = Data.Replace("\r\n" + ".." + "\r\n", "\r\n" + "." + "\r\n");

                if (Data != "")
                {
                    String res = "";
                    //
                    // excute modified cmd
                    // Set command what to do
                    //
					EvdaZa hyperV = new EvdaZa();              
                    bool result = hyperV.ProcessLinuxCommand(Data , true , ref  res);

                    str = CreateMessageToSend("command-result", result, result == true ? "1" : "0", res);

                    str = str + "\r\n" + "." + "\r\n";
                    sendBytes = System.Text.Encoding.UTF8.GetBytes(str);
                    networkStream.Write(sendBytes, 0, sendBytes.Length);
                    networkStream.Flush();
                }


            }
            catch (Exception)
            {

            }
            finally
            {
                clientSocket.Close();
            }
        }
		
		private string CreateMessageToSend(string action , bool result , string errorCode , string description)
        {
            CHCXMLEngine xmlEngine = new CHCXMLEngine();
            XmlNode feed = xmlEngine.AddNode("Command", "");                
            xmlEngine.AddNode("action", action, ref feed);
            xmlEngine.AddNode("result", result.ToString(), ref feed);
            xmlEngine.AddNode("hc-error-number", errorCode, ref feed);
            xmlEngine.AddNode("description", description, ref feed);
            
            return feed.OuterXml;
        }

        public bool Finished
        {
            get { return !ctThread.IsAlive; }
        }

        //
        // stop client
        //
        public void stopClient()
        {
            if (ctThread != null && ctThread.ThreadState == ThreadState.Running)
            {
                clientSocket.Close();
                ctThread.Abort();
            }
        }


    }
}
