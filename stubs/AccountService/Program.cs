// Stand-in for the cloud account service: the command that makes an account in the local accounts file.

namespace AccountService;

internal static class Program
{
    /// <summary>dotnet run --project stubs/AccountService -- ACCOUNTS_FILE EMAIL PASSWORD: makes the account and prints its user id.</summary>
    public static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: AccountService ACCOUNTS_FILE EMAIL PASSWORD");
            return 2;
        }
        try
        {
            Console.WriteLine(new AccountStore(args[0]).CreateAccount(args[1], args[2]));
            return 0;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
