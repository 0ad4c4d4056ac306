using System;
using elveNia;
using Newtonsoft.Json.Linq;

// A host's part: sign in through the config server, list the projects, list the energy design
// models of the first project, sign out.
internal class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Usage: elveNiaExample.exe <config-server-url>");
            return 1;
        }
        int login = elveNiaFunctions.magiCadLogin(args[0]);
        Console.WriteLine("login: " + login);
        if (login != 0) return 1;

        string projects = elveNiaFunctions.getMC3Projects();
        Console.WriteLine("projects: " + projects);
        var first = JArray.Parse(projects).First;
        if (first != null)
            Console.WriteLine("design models: " + elveNiaFunctions.getMC3DesignModels((string)first["Id"]));
        Console.WriteLine("logout: " + elveNiaFunctions.magiCadLogout());
        return 0;
    }
}
