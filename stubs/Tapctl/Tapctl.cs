// Stand-in for OpenVPN's tapctl.exe: no device is made. "create --hwid HWID --name NAME" writes
// the adapter as a file in adapters/ beside this exe, where the openvpn.exe stand-in looks for it.
using System;
using System.IO;

static class Tapctl
{
    static int Main(string[] args)
    {
        string hwid = null, name = null;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--hwid") hwid = args[++i];
            else if (args[i] == "--name") name = args[++i];
        }
        if (args.Length == 0 || args[0] != "create" || hwid == null)
        {
            Console.Error.WriteLine("Usage: tapctl create --hwid <hwid> [--name <name>]");
            return 1;
        }
        var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adapters");
        Directory.CreateDirectory(dir);
        var id = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        File.WriteAllText(Path.Combine(dir, id), hwid + "\n" + (name ?? id) + "\n");
        Console.WriteLine(id);
        return 0;
    }
}
