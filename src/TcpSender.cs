/*
 * Sends camera packets to a server over TCP and keeps the connection settings. Each SendData call
 * opens a new connection, writes one packet and closes it, which matches Server reading one packet
 * per connection. Instantiate reports success or failure through Client.ServerStarted, so a failed
 * connection stops Client from sending further frames. Settings changes are saved through
 * DataManager unless they come from loading.
 */
using System;
using System.Net.Sockets;
using TMPro;
using UnityEngine;
using LightBuzz.Jpeg;

public class TcpSender : MonoBehaviour
{

    public int Port = 27000;
    public string Ip = "192.168.188.26";
    /// <summary>
    /// JPEG quality used by Client when encoding; set only through ChangeQuality.
    /// </summary>
    public int JpgQuality;

    private TcpClient _client;
    private NetworkStream _stream;

    public static TcpSender Instance;
    public TMP_Text LogText;
    public TMP_Text BufferSizeText;
    private JpegEncoder _encoder = new JpegEncoder();
    private bool _isConnected;
    private bool _serverIsRdy;
    private bool _optionsOn;
    private DateTime _lastFrame;
    private PixelFormat _pixelFormat;

    private void Awake()
    {
        Instance = this;
    }

    public void Instantiate()
    {
        try
        {
            _client = new TcpClient(Ip, Port);
            _stream = _client.GetStream();
            // Client.Update only sends while this flag is true.
            Client.Instance.ServerStarted = true;
        }
        catch (Exception exc)
        {
            Client.Instance.ServerStarted = false;
            LogText.text = "Can't Instantiate (" + Ip + ":" + Port + "): " + exc;
        }
    }

    public void SetOptions(bool b)
    {
        _optionsOn = b;
    }

    public void ChangeIp(string ip)
    {
        ChangeIp(ip, true);
    }

    public void ChangePort(string port)
    {
        ChangePort(port, true);
    }

    /// <summary>
    /// The save flag is false when DataManager restores the value, which avoids writing back what
    /// was just read.
    /// </summary>
    public void ChangeIp(string ip, bool save)
    {
        Ip = ip;
        if (save)
        {
            DataManager.Instance.Save("ip", ip);
        }
    }

    public void ChangePort(string port, bool save)
    {
        // TryParse sets Port to 0 when the text is not a number, and that 0 is what gets saved.
        int.TryParse(port, out Port);
        if (save)
        {
            DataManager.Instance.Save("port", Port.ToString());
        }
    }

    /// <summary>
    /// The saved value is the id, not the quality: 0 gives 40, 1 gives 55, 2 gives 70, and any
    /// other id gives 40.
    /// </summary>
    public void ChangeQuality(int id)
    {
        switch (id)
        {
            case 0:
                JpgQuality = 40;
                break;
            case 1:
                JpgQuality = 55;
                break;
            case 2:
                JpgQuality = 70;
                break;
            default:
                JpgQuality = 40;
                break;
        }
        DataManager.Instance.Save("jpg", id.ToString());
    }

    public void SendData(byte[] tex)
    {
        Instantiate();
        try
        {
            _stream.Write(tex, 0, tex.Length);
        }
        catch (Exception exc)
        {
            LogText.text = "Can't send Data (" + Ip + ":" + Port + "): " + exc;
        }
        finally
        {
            // Closes after every write, so each packet travels on its own connection.
            _stream?.Close();
        }

        DisplayNetworkInformation(tex.Length);
    }

    private void DisplayNetworkInformation(float byteLength)
    {
        if (!_optionsOn)
        {
            return;
        }
        // Example: 34567 bytes gives log2 of about 15.08, rounded up to 16, so the buffer shows
        // 65536.
        float bufferSize = Mathf.Pow(2, Mathf.Ceil(Mathf.Log(byteLength) / Mathf.Log(2))); // calculate Buffer Size as power of 2
        // Dividing by 125000 converts bytes to megabits; 34567 bytes is about 0.277 Mbit, about
        // 8.4 Mbit/s if 33 ms passed since the previous frame.
        float byteLengthMbit = byteLength / 125000f;
        var timeDif = DateTime.Now - _lastFrame;
        byteLengthMbit /= (float)timeDif.TotalMilliseconds / 1000f;
        _lastFrame = DateTime.Now;

        BufferSizeText.text =
            ("Buffer: " + (int)bufferSize + " (" + byteLength + ")") +
            "\nNetwork: " + byteLengthMbit.ToString("##0.00") + " Mbit/s";
    }
}
