// Stand-in for the game server that the launcher relays to, which can't be had here.
// Listens on 127.0.0.1 on the port given to it (default 3724, the UpstreamPort of the shipped
// launcher-config.json), prints each line it gets and answers it with "eco: " and the line.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public static class Program {
    public static void Main(string[] args) {
        int port = args.Length > 0 ? int.Parse(args[0]) : 3724;
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("Servidor de juego en 127.0.0.1:" + port);
        while (true) {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(delegate() {
                using (client) {
                    NetworkStream s = client.GetStream();
                    StreamReader r = new StreamReader(s, Encoding.UTF8);
                    StreamWriter w = new StreamWriter(s, new UTF8Encoding(false));
                    string line;
                    while ((line = r.ReadLine()) != null) {
                        Console.WriteLine("recibido: " + line);
                        w.WriteLine("eco: " + line);
                        w.Flush();
                    }
                }
            }).Start();
        }
    }
}
