using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

// Sets up Windows to sign in to the Mellatec account without asking for a password at startup.
// The password is typed into Windows' own credential dialog, checked, and then stored as a
// system secret, so that Windows signs in by itself from then on.
//
//   TalriRio.Enable (IntPtr parent, string userName, string expectedSid, string caption, string message) sets it up
//   TalriRio.Disable ()                                                                              undoes it
//
// The credential dialog asks until a valid account and password are given. If that account is
// not the one with expectedSid, Enable returns WrongAccount so the caller can ask again.
public static class TalriRio
{
  /// <summary>
  /// These are the values Enable and Disable return. Error holds the text for Failed and
  /// WrongAccount.
  /// </summary>
  public const int Done = 0;
  public const int Failed = 1;
  public const int WrongAccount = 2;
  public const int Cancelled = ERROR_CANCELLED;

  const int CREDUIWIN_GENERIC = 0x00000001;
  const int CRED_PACK_GENERIC_CREDENTIALS = 0x00000004;

  const int ERROR_CANCELLED = 1223; // The person dismissed the dialog.
  const int ERROR_LOGON_FAILURE = 1326;
  const int ERROR_ACCOUNT_RESTRICTION = 1327;

  const int LOGON32_LOGON_INTERACTIVE = 2;

  // The name of the secret Windows reads the automatic sign-in password from.
  const string SECRET_NAME = "DefaultPassword";

  const uint STATUS_OBJECT_NAME_NOT_FOUND = 0xC0000034;
  const int POLICY_ALL_ACCESS = 0x000F0FFF;
  const int PASSWORD_CHARS = 513;

  const string WinLogon = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
  const string PasswordLess = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\PasswordLess\Device";

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  struct CREDUI_INFO
  {
    public int cbSize;
    public IntPtr hwndParent;
    public string pszMessageText;
    public string pszCaptionText;
    public IntPtr hbmBanner;
  }

  [DllImport("credui.dll", CharSet = CharSet.Unicode)]
  static extern int CredUIPromptForWindowsCredentials (ref CREDUI_INFO info, int authError, ref uint authPackage, IntPtr inAuthBuffer, uint inAuthBufferSize, out IntPtr outAuthBuffer, out uint outAuthBufferSize, ref bool save, int flags);

  // Windows' own encoder: the username and password in, the packed form the dialog
  // expects out.
  [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern bool CredPackAuthenticationBuffer (int flags, string userName, string password, IntPtr packed, ref int packedSize);

  [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern bool CredUnPackAuthenticationBuffer (int flags, IntPtr authBuffer, uint authBufferSize, StringBuilder userName, ref int userNameLength, StringBuilder domainName, ref int domainNameLength, IntPtr password, ref int passwordLength);

  [DllImport("ole32.dll")]
  static extern void CoTaskMemFree (IntPtr p);

  [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern bool LogonUser (string userName, string domain, IntPtr password, int logonType, int logonProvider, out IntPtr token);

  [DllImport("kernel32.dll")]
  static extern bool CloseHandle (IntPtr handle);

  [StructLayout(LayoutKind.Sequential)]
  struct LSA_OBJECT_ATTRIBUTES
  {
    public int Length;
    public IntPtr RootDirectory;
    public IntPtr ObjectName;
    public int Attributes;
    public IntPtr SecurityDescriptor;
    public IntPtr SecurityQualityOfService;
  }

  [StructLayout(LayoutKind.Sequential)]
  struct LSA_UNICODE_STRING
  {
    public ushort Length;
    public ushort MaximumLength;
    public IntPtr Buffer;
  }

  // The private data store is how a secret becomes readable by Windows at startup without
  // being written down anywhere as text.
  [DllImport("advapi32.dll")]
  static extern uint LsaOpenPolicy (IntPtr systemName, ref LSA_OBJECT_ATTRIBUTES attributes, int access, out IntPtr policy);

  [DllImport("advapi32.dll")]
  static extern uint LsaStorePrivateData (IntPtr policy, ref LSA_UNICODE_STRING keyName, IntPtr privateData);

  [DllImport("advapi32.dll")]
  static extern uint LsaClose (IntPtr policy);

  [DllImport("advapi32.dll")]
  static extern int LsaNtStatusToWinError (uint status);

  public static string Error = "";

  static void Zero (IntPtr buffer, int bytes)
  {
    if (buffer != IntPtr.Zero && bytes > 0)
      Marshal.Copy (new byte [bytes], 0, buffer, bytes);
  }

  // The dialog pre-fills from an encoded form of a username, not a plain one, so this builds
  // that form from the username given. The password filled in is always empty.
  static IntPtr Prefill (string userName, out uint size)
  {
    size = 0;
    if (string.IsNullOrEmpty (userName))
      return IntPtr.Zero;

    int packedSize = 0;
    // The first call only reports the size needed into packedSize; its result is not checked.
    CredPackAuthenticationBuffer (CRED_PACK_GENERIC_CREDENTIALS, userName, "", IntPtr.Zero, ref packedSize);
    if (packedSize <= 0)
      return IntPtr.Zero;

    IntPtr packed = Marshal.AllocHGlobal (packedSize);
    if (!CredPackAuthenticationBuffer (CRED_PACK_GENERIC_CREDENTIALS, userName, "", packed, ref packedSize))
    {
      Marshal.FreeHGlobal (packed);
      return IntPtr.Zero;
    }

    size = (uint) packedSize;
    return packed;
  }

  // DOMAIN\User, user@domain, or a bare user. Bare names belong to the fallback domain.
  static void Split (string typed, string fallbackDomain, out string domain, out string user)
  {
    int slash = typed.IndexOf ('\\');
    if (slash >= 0)
    {
      domain = typed.Substring (0, slash);
      user = typed.Substring (slash + 1);
    }
    else if (typed.IndexOf ('@') >= 0)
    {
      // A user@domain name is passed whole with a null domain.
      domain = null;
      user = typed;
    }
    else
    {
      domain = fallbackDomain;
      user = typed;
    }

    // "." and an empty domain both mean this computer, so ".\kiosk" becomes MACHINE\kiosk.
    if (domain == "." || domain == "")
      domain = Environment.MachineName;
  }

  // Works out the SID and how Windows should name the account at startup.
  static bool Resolve (IntPtr token, string domain, string user, out SecurityIdentifier sid, out string winlogonDomain, out string winlogonUser)
  {
    sid = null;
    winlogonDomain = winlogonUser = null;

    try
    {
      // A blank-password account accepted through ERROR_ACCOUNT_RESTRICTION has no token, so its
      // SID is found by name instead.
      if (token != IntPtr.Zero)
        using (WindowsIdentity identity = new WindowsIdentity (token))
          sid = identity.User;
      else
        sid = (SecurityIdentifier) new NTAccount (domain == null ? user : domain + "\\" + user).Translate (typeof (SecurityIdentifier));

      string full = ((NTAccount) sid.Translate (typeof (NTAccount))).Value;
      int slash = full.IndexOf ('\\');
      string host = slash >= 0 ? full.Substring (0, slash) : Environment.MachineName;
      // With no backslash, slash is -1, so Substring(0) keeps the whole name.
      string name = full.Substring (slash + 1);

      bool friendly = user.IndexOf ('@') >= 0;

      if (String.Equals (host, "AzureAD", StringComparison.OrdinalIgnoreCase))
      {
        winlogonDomain = "AzureAD";
        winlogonUser = friendly ? user : name;
      }
      else if (String.Equals (host, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
      {
        // A local machine name here with an email address typed is a Microsoft account.
        winlogonDomain = friendly ? "MicrosoftAccount" : Environment.MachineName;
        winlogonUser = friendly ? user : name;
      }
      else
      {
        winlogonDomain = host;
        winlogonUser = name;
      }

      return true;
    }
    catch (Exception ex)
    {
      Error = "Could not look up the account (" + ex.Message + ").";
      return false;
    }
  }

  // Stores the password as the machine's secret; a zero pointer removes the secret.
  static int StoreSecret (IntPtr password, int passwordChars)
  {
    LSA_OBJECT_ATTRIBUTES attributes = new LSA_OBJECT_ATTRIBUTES ();
    attributes.Length = Marshal.SizeOf (typeof (LSA_OBJECT_ATTRIBUTES));

    IntPtr policy;
    uint status = LsaOpenPolicy (IntPtr.Zero, ref attributes, POLICY_ALL_ACCESS, out policy);
    // When opening the policy fails, there is no handle to close.
    if (status != 0)
      return LsaNtStatusToWinError (status);

    IntPtr name = Marshal.StringToHGlobalUni (SECRET_NAME);
    IntPtr blob = IntPtr.Zero;
    try
    {
      LSA_UNICODE_STRING key = new LSA_UNICODE_STRING ();
      key.Buffer = name;
      // Lengths are in bytes without the terminator. "DefaultPassword" has 15 characters, so
      // Length is 30 and MaximumLength is 32.
      key.Length = (ushort) (SECRET_NAME.Length * 2);
      key.MaximumLength = (ushort) (key.Length + 2);

      if (password != IntPtr.Zero)
      {
        LSA_UNICODE_STRING data = new LSA_UNICODE_STRING ();
        data.Buffer = password;
        // An 8-character password gives Length 16 and MaximumLength 18. The ushort cast holds
        // because passwordChars is at most 512.
        data.Length = (ushort) (passwordChars * 2);
        data.MaximumLength = (ushort) (passwordChars * 2 + 2);

        // blob stays zero when no password is given, and passing zero to LsaStorePrivateData
        // removes the secret.
        blob = Marshal.AllocHGlobal (Marshal.SizeOf (typeof (LSA_UNICODE_STRING)));
        Marshal.StructureToPtr (data, blob, false);
      }

      status = LsaStorePrivateData (policy, ref key, blob);

      // Nothing there is already what removing it asks for.
      if (status == STATUS_OBJECT_NAME_NOT_FOUND && password == IntPtr.Zero)
        return 0;

      return status == 0 ? 0 : LsaNtStatusToWinError (status);
    }
    finally
    {
      if (blob != IntPtr.Zero)
        Marshal.FreeHGlobal (blob);
      Marshal.FreeHGlobal (name);
      LsaClose (policy);
    }
  }

  // Verifies the account and password typed into the dialog. Returns 0 if they are good, or
  // an ordinary Win32 error code if not.
  static int Check (string user, string domain, IntPtr password, int passwordChars, out IntPtr token)
  {
    if (LogonUser (user, domain, password, LOGON32_LOGON_INTERACTIVE, 0, out token))
      return 0;

    // On failure the token is always zero, so callers can test it before closing it.
    token = IntPtr.Zero;
    int error = Marshal.GetLastWin32Error ();

    // An account with a blank password is refused with ERROR_ACCOUNT_RESTRICTION, but can
    // still sign in at the console. So restricted accounts with no password are valid for this.
    if (error == ERROR_ACCOUNT_RESTRICTION && passwordChars == 0)
      return 0;

    // A failure that reports no error is still turned into a nonzero code, so 0 only ever means
    // success.
    return error != 0 ? error : ERROR_LOGON_FAILURE;
  }

  static RegistryKey OpenMachineKey (string path)
  {
    // The 64-bit view makes a 32-bit process write the real Winlogon key rather than a redirected
    // copy. This returns null if the key is missing.
    return RegistryKey.OpenBaseKey (RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey (path, true);
  }

  // parent is the window the dialog should belong to. userName is suggested as the account to
  // use. expectedSid is the account it must be; if another valid account is given, WrongAccount
  // is returned.
  public static int Enable (IntPtr parent, string userName, string expectedSid, string caption, string message)
  {
    string machine = Environment.MachineName;
    // slash > 0 requires a non-empty domain before the backslash. A null userName throws here.
    int slash = userName.IndexOf ('\\');
    if (slash > 0)
      machine = userName.Substring (0, slash);

    CREDUI_INFO info = new CREDUI_INFO ();
    info.cbSize = Marshal.SizeOf (typeof (CREDUI_INFO));
    info.hwndParent = parent;
    info.pszCaptionText = caption;
    info.pszMessageText = message;

    int authError = 0;
    string prefill = userName;

    // The password is only ever held in this unmanaged buffer of 513 UTF-16 characters (1026
    // bytes), never in a managed string. That way it can be overwritten with zeros before it is
    // freed.
    IntPtr typedPassword = Marshal.AllocHGlobal (PASSWORD_CHARS * 2);
    try
    {
      for (;;)
      {
        uint preSize;
        IntPtr pre = Prefill (prefill, out preSize);

        uint package = 0;
        bool save = false;
        IntPtr outBuffer;
        uint outSize;

        // authError makes the dialog show why the last attempt was refused. It is 0 on the first
        // pass.
        int status = CredUIPromptForWindowsCredentials (ref info, authError, ref package, pre, preSize, out outBuffer, out outSize, ref save, CREDUIWIN_GENERIC);

        // The prefill buffer is rebuilt on every pass, so it is freed straight away on each one.
        if (pre != IntPtr.Zero)
          Marshal.FreeHGlobal (pre);

        // Cancelled equals ERROR_CANCELLED, so the dialog's own code passes straight through to
        // the caller.
        if (status == Cancelled)
          return Cancelled;

        if (status != 0)
        {
          Error = "The credential dialog failed (error " + status + ").";
          return Failed;
        }

        StringBuilder typedUser = new StringBuilder (514);
        StringBuilder domain = new StringBuilder (338);
        int typedUserLen = typedUser.Capacity, domainLen = domain.Capacity, passLen = PASSWORD_CHARS;

        // This clears whatever an earlier pass of the loop left, so a shorter password is never
        // followed by the tail of a longer one.
        Zero (typedPassword, PASSWORD_CHARS * 2);
        bool unpacked = CredUnPackAuthenticationBuffer (0, outBuffer, outSize, typedUser, ref typedUserLen, domain, ref domainLen, typedPassword, ref passLen);
        int unpackError = Marshal.GetLastWin32Error ();
        // The dialog's buffer also holds the password, so it is zeroed before CoTaskMemFree hands
        // it back.
        Zero (outBuffer, (int) outSize);
        CoTaskMemFree (outBuffer);

        if (!unpacked)
        {
          Error = "Could not read the credential dialog's answer (error " + unpackError + ").";
          return Failed;
        }

        // passLen comes back counting the terminating null, so "abc" gives 4 and 3 characters. An
        // empty password gives 1 and 0 characters. The clamp keeps the count at most 512 even if
        // passLen reports more than the buffer holds.
        int passwordChars = Math.Max (0, Math.Min (passLen, PASSWORD_CHARS) - 1);

        // Whichever form it came back in, this is the account as typed; it is also offered again
        // if the dialog has to ask once more.
        string typed = (domain.Length > 0 ? domain + "\\" + typedUser : typedUser.ToString ()).Trim ();
        prefill = typed;
        if (typed.Length == 0)
        {
          // An empty username asks again and shows it as a logon failure.
          authError = ERROR_LOGON_FAILURE;
          continue;
        }

        string dom, user;
        Split (typed, machine, out dom, out user);

        IntPtr token;
        int check = Check (user, dom, typedPassword, passwordChars, out token);

        if (check != 0)
        {
          // Wrong account or password: ask again.
          authError = check;
          continue;
        }

        SecurityIdentifier sid;
        string winDomain, winUser;
        bool resolved = Resolve (token, dom, user, out sid, out winDomain, out winUser);

        // The token is closed before resolved is tested, so it is closed on both outcomes.
        if (token != IntPtr.Zero)
          CloseHandle (token);

        if (!resolved)
          return Failed;

        // An empty or null expectedSid accepts any valid account.
        if (!String.IsNullOrEmpty (expectedSid) && !String.Equals (sid.Value, expectedSid, StringComparison.OrdinalIgnoreCase))
        {
          Error = "That is not the account Mellatec runs in.";
          return WrongAccount;
        }

        // The password itself goes through the private data store, never the registry.
        int error = StoreSecret (passwordChars > 0 ? typedPassword : IntPtr.Zero, passwordChars);
        if (error != 0)
        {
          Error = "Could not store the password (error " + error + ").";
          return Failed;
        }

        using (RegistryKey pwl = OpenMachineKey (PasswordLess))
          if (pwl != null)
          {
            object v = pwl.GetValue ("DevicePasswordLessBuildVersion");
            // Only the value 2 is changed to 0. Any other value, or a missing one, is left as it
            // is.
            if (v is int && (int) v == 2)
              pwl.SetValue ("DevicePasswordLessBuildVersion", 0, RegistryValueKind.DWord);
          }

        using (RegistryKey winlogon = OpenMachineKey (WinLogon))
        {
          winlogon.SetValue ("DefaultUserName", winUser, RegistryValueKind.String);
          winlogon.SetValue ("DefaultDomainName", winDomain, RegistryValueKind.String);
          // This removes any plain-text password value from the registry, so the stored secret is
          // the only copy.
          winlogon.DeleteValue (SECRET_NAME, false);
          // Without AutoLogonCount, automatic sign-in is not limited to a number of startups.
          winlogon.DeleteValue ("AutoLogonCount", false);
          // This is written last, only after the name, domain and secret are all in place.
          winlogon.SetValue ("AutoAdminLogon", "1", RegistryValueKind.String);
        }

        return Done;
      }
    }
    finally
    {
      // This runs on every exit, including returns from inside the loop.
      Zero (typedPassword, PASSWORD_CHARS * 2);
      Marshal.FreeHGlobal (typedPassword);
    }
  }

  // Stops signing in automatically. The stored password goes too.
  public static int Disable ()
  {
    using (RegistryKey winlogon = OpenMachineKey (WinLogon))
    {
      winlogon.SetValue ("AutoAdminLogon", "0", RegistryValueKind.String);
      winlogon.DeleteValue (SECRET_NAME, false);
      winlogon.DeleteValue ("AutoLogonCount", false);
    }

    // The registry is switched off first. If removing the secret then fails, automatic sign-in is
    // already off.
    int error = StoreSecret (IntPtr.Zero, 0);
    if (error != 0)
    {
      Error = "Could not remove the stored password (error " + error + ").";
      return Failed;
    }

    return Done;
  }
}
