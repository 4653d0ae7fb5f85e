// Stand-in for the game client TorvevexLegendsBeta.exe, which can't be had here.
// Reads the first <host><port> of server.txt beside itself, connects there, sends one line,
// prints the answer and exits 0; exits 1 when it can't connect.
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

public static class Program {
    public static int Main() {
        string dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        string raw = File.ReadAllText(Path.Combine(dir, "server.txt"), Encoding.UTF8).Trim();
        int b = raw.IndexOf('>');
        int d = raw.IndexOf('>', b + 1);
        string host = raw.Substring(1, b - 1);
        int port = int.Parse(raw.Substring(b + 2, d - b - 2));
        try {
            using (TcpClient client = new TcpClient(host, port)) {
                NetworkStream s = client.GetStream();
                StreamWriter w = new StreamWriter(s, new UTF8Encoding(false));
                w.WriteLine("hola desde el cliente");
                w.Flush();
                Console.WriteLine(new StreamReader(s, Encoding.UTF8).ReadLine());
            }
            return 0;
        } catch (Exception ex) {
            Console.Error.WriteLine("No se pudo conectar con " + host + ":" + port + ": " + ex.Message);
            return 1;
        }
    }
}
