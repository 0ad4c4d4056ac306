using System;
using System.IO;
using DownloadLib;

// A host's part: ping the database hosts, then download the databases named in a JSON file
// ({"urlnames":[{"name":..,"url":..}],"dbFolder":..,"dataFileFolder":..}).
internal class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Usage: DownloadLibExample.exe <databases.json>");
            return 1;
        }
        Console.WriteLine("IDAPing: " + DownloadDatabases.IDAPing());
        Console.WriteLine("IDAPingEquaonline: " + DownloadDatabases.IDAPingEquaonline());
        int rc = DownloadDatabases.IDADownloadDatabase(File.ReadAllText(args[0]));
        Console.WriteLine("IDADownloadDatabase: " + rc);
        return rc == 0 ? 0 : 1;
    }
}
