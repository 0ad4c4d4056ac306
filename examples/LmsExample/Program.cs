using System;
using System.Threading.Tasks;
using LMS_framework;

// A host's part: Auth for this program's folder, AuthV3 on it, then the calls a host makes around
// one licence: handshake, init, checkout, checked-out list, release.
internal class Program
{
    static async Task<int> Main(string[] args)
    {
        if (args.Length != 1 || !Guid.TryParse(args[0], out var uuid))
        {
            Console.Error.WriteLine("Usage: LmsExample.exe <licence-guid>");
            return 1;
        }
        using var auth = new Auth(AppDomain.CurrentDomain.BaseDirectory);
        using var v3 = new AuthV3(auth);
        Console.WriteLine("handshake: " + v3.Handshake("shared-secret"));
        Console.WriteLine("init: " + await v3.InitializeAsync());
        Console.WriteLine("checkout: " + await v3.CheckoutAsync(uuid));
        Console.WriteLine("checked out: " + await v3.GetCheckedoutLicensesAsyncV3());
        Console.WriteLine("release: " + await v3.ReleaseAsync(uuid));
        return 0;
    }
}
