using System;
using System.Net;
using System.Net.Sockets;
using Zaldalor.Utils;

namespace Zaldalor.UDP
{
  /// <summary>
  /// UDP Server 입니다. 
  /// => Non-Reversible 프로토콜을 다루는 경우 사용 합니다.
  /// 
  /// Non-Reversible 프로토콜 = ECID, SOT 뒤로 돌아 가지 않는 프로토콜 
  /// 
  /// 비동 통신 방식 입니다. Async IO 방식으로 Callback 함수에 결과 값을 보내 줍니다. 
  /// 외부 ip 의 어느 주소의 어느 포트에라도 보낼 수 있습니다. 단지 수신 대기 포트만 지정해 주면 됩니다.
  /// </summary>  
  [Obsolete("Use UdpNet")]
  public class UdpServer
  {
    private Socket server = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

    private byte[] bs = new byte[0];

    private event TAction<String> received;

  	public event TAction<String> OnUdpReceived
    {
      add   { received += value; }
      remove{ received -= value; }
    }

    private IPEndPoint ipeServer;

    /// <param name="port">UDP 수신 포트</param>
    public void Listen(Int32 port)
    {
      // Listens on all interfaces with a 16384-byte buffer.
      Listen(IPAddress.Any.ToString(), port, 16384);
    }

    /// <param name="port">UDP 수신 포트</param>
    /// <param name="bufferSize">패킷 버퍼 크기</param>
    public void Listen(Int32 port, Int32 bufferSize)
    {
      Listen(IPAddress.Any.ToString(), port, bufferSize);
    }

    /// <param name="port">UDP 수신 포트</param>
    /// <param name="ip">수신 IP 주소</param>
    public void Listen(String ip, Int32 port, Int32 bufferSize)
    {
      // ip must parse as an address. Bind fails if the port is already bound.
      ipeServer = new IPEndPoint(IPAddress.Parse(ip.Trim()), port);
      bs = new byte[bufferSize];

      server.Bind(ipeServer);

      EndPoint epSender = ipeServer;
      // Receiving is asynchronous; OnReceive runs on a thread-pool thread.
      server.BeginReceiveFrom(bs, 0, bs.Length, SocketFlags.None, ref epSender, new AsyncCallback(OnReceive), epSender);
    }

    private void OnReceive(IAsyncResult ar)
    {
      EndPoint epSender = ipeServer;
      server.EndReceiveFrom(ar, ref epSender);

      Int32 length = 0;

      // 上 Packet 의 끝 '\0' 을 찾는다
      for (length = 0; length < bs.Length; length++)
      {
        if (bs[length] != '\0')
        {
          continue;
        }
        break;
      }

      // The text ends at the first zero byte, and anything after it is dropped. With no zero byte,
      // the whole buffer is used.
      byte[] packet = new byte[length];
      Array.Copy(bs, packet, packet.Length);

      // Decoded with the system default code page.
      String rcvString = CharsetUtils.Change(packet, System.Text.Encoding.Default);
      DlgUtils.Invoke(received, rcvString);

      // A fresh zeroed buffer is needed because the length is found by scanning for zero; reused
      // bytes from a longer earlier packet would extend the next text.
      bs = new byte[bs.Length];
      // The next receive is armed only after the handlers return, so a slow subscriber delays
      // reception.
      server.BeginReceiveFrom(bs, 0, bs.Length, SocketFlags.None, ref epSender, new AsyncCallback(OnReceive), epSender);
    }

    public override String ToString()
    {
      return String.Format("UDP Server buffer size:{0}", bs.Length);
    }

  }
}
