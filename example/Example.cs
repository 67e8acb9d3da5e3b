using System;

// The library's example, standing in for the calling program:
//
//   Example.exe enable USER [SID]   sets up automatic sign-in, to the account with SID if one is given
//   Example.exe disable             undoes it
static class Example
{
  static int Main (string [] args)
  {
    int result;
    if (args.Length >= 2 && args.Length <= 3 && args [0] == "enable")
    {
      // WrongAccount lets the caller ask again, so it does.
      while ((result = TalriRio.Enable (IntPtr.Zero, args [1], args.Length == 3 ? args [2] : null, "Automatic sign-in",
                                        "Type the password of the account that Windows signs in to at startup.")) == TalriRio.WrongAccount)
        Console.WriteLine ("WrongAccount: " + TalriRio.Error);
    }
    else if (args.Length == 1 && args [0] == "disable")
      result = TalriRio.Disable ();
    else
    {
      Console.Error.WriteLine ("usage: Example.exe enable USER [SID] | disable");
      return 2;
    }

    Console.WriteLine (result == TalriRio.Done ? "Done" : result == TalriRio.Cancelled ? "Cancelled" : "Failed: " + TalriRio.Error);
    return result == TalriRio.Done ? 0 : 1;
  }
}
