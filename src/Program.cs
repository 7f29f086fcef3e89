/*
 * Keeps one running instance per name: a later launch passes its arguments to the running one,
 * then exits with 0 if they were delivered and 1 if not.
 */
namespace FlipClock;

internal static class Program
{
    private static int Main(string[] args)
    {
        using var instance = SingleInstance.Claim("FlipClock");
        if (!instance.IsFirst) return instance.SendToFirst(args) ? 0 : 1;
        instance.Listen(received => Console.WriteLine("Arguments: " + string.Join(" ", received)));
        Console.WriteLine("FlipClock is running; press Enter to quit.");
        Console.ReadLine();
        return 0;
    }
}
