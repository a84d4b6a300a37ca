/*
 * Receives JPEG frames over TCP and shows them in a RawImage. A background thread accepts
 * connections and starts one worker thread per client; each worker reads a single length-prefixed
 * packet and queues its bytes. The main thread's Update decodes one queued frame per frame, and
 * LateUpdate clears the queue whenever it grows past two. The _streams, _clients and _texBytes
 * lists are shared across threads and accessed under locks on themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public class Server : MonoBehaviour
{

    public int Port = 27000;
    public RawImage Image;

    private TcpListener _listener;
    private Thread _thread;
    private Texture2D _tex;
    private bool _listenerActive;
    private bool _nativeResolution;

    private NetworkStream _stream;
    /// <summary>
    /// Open worker streams, kept so StopServer can close them from another thread.
    /// </summary>
    private List<NetworkStream> _streams;
    private List<TcpClient> _clients;
    /// <summary>
    /// Frames received by worker threads, waiting to be decoded on the main thread.
    /// </summary>
    private List<byte[]> _texBytes;

    public static Server Instance;

    private void Awake()
    {
        Instance = this;
    }

    /*/
    *  Receive images over TCP and start the listener.
    /*/
    private void Start()
    {
        if (PlayerPrefs.HasKey("PM_SMARTCAM_PORT"))
        {
            Port = PlayerPrefs.GetInt("PM_SMARTCAM_PORT");
        }
        // Keeps the app running while unfocused so frames are still received.
        Application.runInBackground = true;
        Image.enabled = false;
        // LoadImage resizes this texture to each decoded frame, so its starting size does not
        // matter.
        _tex = new Texture2D(0, 0);
        _texBytes = new List<byte[]>();
        _streams = new List<NetworkStream>();
        _clients = new List<TcpClient>();
        StartListener();
    }

    public void StartListener()
    {
        // Stops any previous accept thread before starting a new one on the current Port.
        _thread?.Abort();
        _thread?.Join();
        _thread = new Thread(StartStream);
        _thread.Start();
    }
    
    private void StartStream()
    {
        try
        {
            _listenerActive = true;
            // Closes a previous listener's socket so the port can be bound again.
            _listener?.Server.Close();
            _listener = new TcpListener(IPAddress.Any, Port);
            _listener.Start();
            while (_listenerActive)
            {
                TcpClient cl = _listener.AcceptTcpClient();
                _stream = cl.GetStream();
                lock (_clients)
                {
                    if (!_clients.Contains(cl))
                    {
                        _clients.Add(cl);
                    }
                }
                NetworkStream stream = _stream;
                // Each connection gets its own thread; the client is dropped from _clients when
                // that thread ends.
                Thread t = new Thread(() => { WorkerStart(stream); lock (_clients) _clients.Remove(cl); });
                t.Start();
            }

            // Reached only if the loop ends because _listenerActive became false between accepts.
            print("TCP-Listener started.");
        }
        catch (Exception exc)
        {
            // Any failure, including the exception AcceptTcpClient throws once the listener is
            // stopped, shuts everything down.
            StopServer();
            print(exc);
        }
    }
    
    private void WorkerStart(NetworkStream stream)
    {
        try
        {
            lock (_streams) _streams.Add(stream);
            // Only a first byte of 2 starts a packet; anything else ends the connection without
            // reading.
            int byteCheck = stream.ReadByte();
            if (byteCheck == 2)
            {
                ReadStream(stream);
            }
        }
        catch (Exception e)
        {
            Debug.Log(e);
        }
        finally
        {
            lock (_streams)
            {
                if (_streams.Contains(stream))
                {
                    _streams.Remove(stream);
                }
            }
            stream.Close();
        }
    }

    /// <summary>
    /// Reads ASCII digits up to byte 4 as the payload length, then exactly that many bytes. "34567"
    /// leads to a 34567-byte buffer, since the chunk is the smaller of the length and 81920.
    /// </summary>
    private void ReadStream(NetworkStream ns)
    {
        int currentByte;
        string dataLength = "";
        // Ten digits, the length of int.MaxValue, so longer length strings are rejected before
        // conversion.
        int maxLengthDigits = int.MaxValue.ToString().Length;
        while ((currentByte = ns.ReadByte()) != 4)
        {
            if (currentByte == -1)
            {
                return;
            }
            if (dataLength.Length >= maxLengthDigits)
            {
                return;
            }
            dataLength += (char)currentByte;
        }
        // Non-digit text or a value above int.MaxValue throws here; WorkerStart catches and logs
        // it.
        int bytesToRead = Convert.ToInt32(dataLength);
        if (bytesToRead < 0)
        {
            return;
        }
        using (MemoryStream received = new MemoryStream())
        {
            byte[] chunk = new byte[Math.Min(bytesToRead, 81920)];
            int totalBytesRead = 0;
            while (totalBytesRead < bytesToRead)
            {
                // Read can return fewer bytes than asked, so the loop continues until the whole
                // payload is in; 0 means the peer closed early and the frame is dropped.
                int bytesRead = ns.Read(chunk, 0, Math.Min(chunk.Length, bytesToRead - totalBytesRead));
                if (bytesRead == 0)
                {
                    return;
                }
                received.Write(chunk, 0, bytesRead);
                totalBytesRead += bytesRead;
            }
            lock (_texBytes) _texBytes.Add(received.ToArray());
        }
    }

    public void StopServer()
    {
        lock (_streams)
        {
            foreach (var stream in _streams)
            {
                stream.Close();
            }
        }
        lock (_clients)
        {
            foreach (var client in _clients)
            {
                client.Close();
            }
        }

        _listenerActive = false;
        _listener?.Stop();
    }

    /// <summary>
    /// Size of the last decoded frame, 0 by 0 before any frame arrives.
    /// </summary>
    public Vector2Int GetTextureResolution()
    {
        return new Vector2Int(_tex.width, _tex.height);
    }

    public void SetNativeResolution(bool set)
    {
        _nativeResolution = set;
    }

    public bool GetNativeResolution()
    {
        return _nativeResolution;
    }
    
    /// <summary>
    /// Shows the oldest queued frame each frame, and hides the image only when the queue is empty
    /// and the listener has stopped.
    /// </summary>
    private void Update()
    {
        lock (_texBytes)
        {
            if (_texBytes.Count > 0)
            {
                Image.enabled = true;
                ImageConversion.LoadImage(_tex, _texBytes.First());
                Image.texture = _tex;
                _texBytes.Remove(_texBytes.First());
            }
            else if(!_listenerActive)
            {
                Image.enabled = false;
            }
        }
    }

    private void LateUpdate()
    {
        lock (_texBytes)
        {
            // Dropping the whole backlog once it holds three or more frames keeps the display
            // close to live instead of falling behind.
            if (_texBytes.Count > 2)
            {
                _texBytes.Clear();
            }
        }
    }

    private void OnDisable()
    {
        StopServer();
    }

    private void OnApplicationQuit()
    {
        StopServer();
    }
}
