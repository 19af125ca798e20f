/*
 * Connects a TCP client on local port 4449 to the agent. A background thread accepts one client at
 * a time, reads ASCII commands and sets the agent's Movement flags. The main thread sends
 * JSON-style status strings built from Sensor readings. The two threads share connectedTcpClient:
 * sending is skipped while it is null, and it is cleared when the client has been disposed. Status
 * goes out every 0.2 s after a 1 s delay, and also every frame while the sensor reports a crash.
 */
using System;
using UnityEngine;

using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class Server : MonoBehaviour
{

    private TcpListener tcpListener; 
    private Movement agentMovement;
    private Thread tcpListenerThread;   
    private TcpClient connectedTcpClient;
    private GameObject agent;
    private Sensor sensor;
    // Start is called before the first frame update
    void Start()
    {
        
        sensor = gameObject.GetComponent<Sensor>();

        // Find the agent game object so that we can enable movement controls
        agent = GameObject.FindGameObjectWithTag("agent");
        agentMovement = agent.GetComponent<Movement>();

        // Start TcpServer background thread 		
        tcpListenerThread = new Thread(new ThreadStart(ListenForIncomingRequests));
        // A background thread does not keep the process alive once the foreground threads have
        // ended.
        tcpListenerThread.IsBackground = true;
        tcpListenerThread.Start();

        // Send out the measurements of the agent every 0.2 seconds
        InvokeRepeating("SendMessage", 1.0f, .2f);
    }


    void Update()
    {
        // Send a message whenever the agent crashes into something
        if (sensor.getStatus() == -1)
        {
            // This runs each frame for as long as getStatus stays -1, on top of the timed
            // messages.
            SendMessage(-1);
        }
    }

    private void ListenForIncomingRequests()
    {
        try
        {
            tcpListener = new TcpListener(IPAddress.Parse("127.0.0.1"), 4449);
            tcpListener.Start();
            Debug.Log("Server is listening");
            Byte[] bytes = new Byte[1024];
            while (true)
            {
                // The field is assigned here so the main thread can write to the current client;
                // the next client is accepted only after this one disconnects.
                using (connectedTcpClient = tcpListener.AcceptTcpClient())
                {
                    try
                    {
                        using (NetworkStream stream = connectedTcpClient.GetStream())
                        {
                            int length;
                            // Read returns 0 when the client closes the connection. Each read is
                            // compared as one whole command, so text such as "LEFTFORWARD"
                            // arriving in one read matches nothing and leaves the flags unchanged.
                            while ((length = stream.Read(bytes, 0, bytes.Length)) != 0)
                            {
                                var incomingData = new byte[length];
                                Array.Copy(bytes, 0, incomingData, 0, length);
                                string clientMessage = Encoding.ASCII.GetString(incomingData);
                                Debug.Log("client message received as: " + clientMessage);
                                // Exactly one flag is set to 1, so the agent either moves forward
                                // or turns, never both; other text leaves the last command in
                                // force.
                                if (clientMessage == "FORWARD")
                                {
                                    agentMovement.FORWARD = 1;
                                    agentMovement.LEFT = 0;
                                    agentMovement.RIGHT = 0;
                                }
                                else if (clientMessage == "LEFT")
                                {
                                    agentMovement.FORWARD = 0;
                                    agentMovement.LEFT = 1;
                                    agentMovement.RIGHT = 0;
                                }
                                else if (clientMessage == "RIGHT")
                                {
                                    agentMovement.FORWARD = 0;
                                    agentMovement.LEFT = 0;
                                    agentMovement.RIGHT = 1;
                                }
                            }
                        }
                    }
                    catch (System.IO.IOException)
                    {
                        // A client that resets the connection ends it as a close does.
                    }
                }
            }
        }
        catch (SocketException socketException)
        {
            Debug.Log("SocketException " + socketException.ToString());
        }
    }
    
    private void SendMessage()
    {
        // Invariant formatting keeps '.' as the decimal point in every culture. getDistance runs
        // first and turns an infinite reading into 0, so getStatus in the same message then
        // reports -1. getPartialDistance resets its reference point, so PartialDistance covers the
        // span since the previous message of either kind.
        SendUpdateMessage(FormattableString.Invariant($"{{\"Distance\":{sensor.getDistance()},\"Status\":{sensor.getStatus()}, \"TraveledDistance\":{sensor.getTraveledDistance()}, \"PartialDistance\":{sensor.getPartialDistance()}}}"));
    }

    private void SendMessage(int status)
    {
        SendUpdateMessage(FormattableString.Invariant($"{{\"Distance\":{sensor.getDistance()},\"Status\":{status}, \"TraveledDistance\":{sensor.getTraveledDistance()}, \"PartialDistance\":{sensor.getPartialDistance()}}}"));
    }

    private void SendUpdateMessage(string serverMessage)
    {
        // The field is null until a client connects.
        if (connectedTcpClient == null)
        {
            return;
        }

        try
        {
            NetworkStream stream = connectedTcpClient.GetStream();
            if (stream.CanWrite)
            {
                byte[] serverMessageAsByteArray = Encoding.ASCII.GetBytes(serverMessage);
                stream.Write(serverMessageAsByteArray, 0, serverMessageAsByteArray.Length);
            }
        }
        catch (SocketException socketException)
        {
            Debug.Log("Socket exception: " + socketException);
        }
        catch (System.IO.IOException ioException)
        {
            Debug.Log("IO exception: " + ioException);
        }
        catch (System.ObjectDisposedException)
        {
            // Once the client is disposed, as happens when the listener's using block ends, the
            // field is cleared to stop further writes and all flags are zeroed so the agent halts.
            connectedTcpClient = null;
            agentMovement.FORWARD = 0;
            agentMovement.LEFT = 0;
            agentMovement.RIGHT = 0;
        }

    }


}
