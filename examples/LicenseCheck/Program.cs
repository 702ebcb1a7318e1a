// Example of part 1: checks out the MMS licences against the licence servers given, then a user seat.
// Usage: LicenseCheck.exe <licence servers> <text> <key>
using System;
using MMS;

static class Program
{
    static void Main(string[] args)
    {
        // With no arguments an empty server list is used, which avoids reading past the end of
        // args.
        string servers = args.Length > 0 ? args[0] : "";
        // Each of the two licence types is checked out in turn against the same server list, and
        // each result is printed.
        foreach (MmsLicenseType type in new[] { MmsLicenseType.MmsServer, MmsLicenseType.MmsConnect })
        {
            bool valid = MmsClm.ClmCheckout(type, servers);
            Console.WriteLine("{0} checkout: {1}, feature '{2}'", type, valid, MmsClm.CheckedFeature);
        }
        // The same session id is used for checkout and checkin, so the seat taken here is the one
        // released on the next line.
        Console.WriteLine("user seat checkout: {0}", MmsClm.ClmUserCheckout("session-1"));
        Console.WriteLine("user seat checkin: {0}", MmsClm.ClmUserCheckin("session-1"));
        // This runs once, after both types have been checked out.
        MmsClm.ClmCheckIn();

        var sst = new SSTCryptographer();
        Console.WriteLine("SSTName: " + sst.SSTName);
        Console.WriteLine("Property1: " + sst.Property1);
        Console.WriteLine("Property2: " + sst.Property2);
        Console.WriteLine("Property3: " + sst.Property3);
        Console.WriteLine("Property4: " + sst.Property4);
        Console.WriteLine("Property5: " + sst.Property5);
        // Boxing needs both args[1] and args[2], so it runs only when at least three arguments are
        // given.
        if (args.Length > 2)
            Console.WriteLine("Boxing('{0}', '{1}'): {2}", args[1], args[2], sst.Boxing(args[1], args[2]));
    }
}
