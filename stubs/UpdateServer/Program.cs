// Stand-in for the launcher's update server, which cannot be had here.
// It listens on 127.0.0.1:7615 and serves the one zip named on its command
// line, to one connection at a time, until it is stopped. It answers what
// MainWindow.CheckForUpdate sends: "UpdateFileSize" with the zip's length in
// ASCII digits, or "NoFile," when there is no such file; "UpdateFile" with the
// zip's bytes. The file is read afresh for each request.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/UpdateServer -- <zip>");
    return 1;
}

string zipPath = Path.GetFullPath(args[0]);
var listener = new TcpListener(IPAddress.Loopback, 7615);
listener.Start();
Console.WriteLine($"Serving {zipPath} on 127.0.0.1:7615");

while (true)
{
    using TcpClient client = listener.AcceptTcpClient();
    try
    {
        Serve(client.GetStream(), zipPath);
    }
    catch (IOException)
    {
        // The client went away; wait for the next one.
    }
}

static void Serve(NetworkStream stream, string zipPath)
{
    var buffer = new byte[1024];
    int read;
    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
    {
        string message = Encoding.ASCII.GetString(buffer, 0, read);
        if (message == "UpdateFileSize")
        {
            string answer = File.Exists(zipPath)
                ? new FileInfo(zipPath).Length.ToString(CultureInfo.InvariantCulture)
                : "NoFile,";
            stream.Write(Encoding.ASCII.GetBytes(answer));
        }
        else if (message == "UpdateFile" && File.Exists(zipPath))
        {
            stream.Write(File.ReadAllBytes(zipPath));
        }
    }
}
