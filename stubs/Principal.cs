// A stand-in, off Windows only, for the three classes of Windows' System.Security.Principal that
// TalriRio.cs calls: under Mono, WindowsIdentity has no User, and NTAccount and SecurityIdentifier
// translate only built-in names. These answer from the stand-in machine's accounts file (an
// account a line: name, password, SID, tab-separated; see windows.c), in the folder that
// MONO_REGISTRY_PATH names. Compiled beside TalriRio.cs, they are used in place of mscorlib's.
using System.IO;
using System.Runtime.InteropServices;

namespace System.Security.Principal
{
  class WindowsIdentity : IDisposable
  {
    // The stand-in LogonUser's token holds the account's SID.
    public WindowsIdentity (IntPtr token)
    {
      User = new SecurityIdentifier (Marshal.PtrToStringAnsi (token));
    }

    public SecurityIdentifier User { get; private set; }

    public void Dispose () { }
  }

  class NTAccount
  {
    public NTAccount (string name)
    {
      Value = name;
    }

    public string Value { get; private set; }

    public object Translate (Type type)
    {
      return new SecurityIdentifier (Accounts.Find (0, Value, 2));
    }
  }

  class SecurityIdentifier
  {
    public SecurityIdentifier (string sid)
    {
      Value = sid;
    }

    public string Value { get; private set; }

    // Several accounts may share a SID; the first of them names it.
    public object Translate (Type type)
    {
      return new NTAccount (Accounts.Find (2, Value, 0));
    }
  }

  static class Accounts
  {
    // The field 'give' of the first account whose field 'by' is key, ignoring case.
    public static string Find (int by, string key, int give)
    {
      foreach (string line in File.ReadAllLines (Path.Combine (Environment.GetEnvironmentVariable ("MONO_REGISTRY_PATH"), "accounts")))
      {
        string [] fields = line.Split ('\t');
        if (fields.Length == 3 && String.Equals (fields [by], key, StringComparison.OrdinalIgnoreCase))
          return fields [give];
      }
      throw new IdentityNotMappedException ("No account is " + key + ".");
    }
  }
}
