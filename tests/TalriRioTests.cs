/*
 * Each test runs Example.exe under mono as a child process and checks what it leaves behind. xUnit
 * builds a new instance per test, so every test gets its own temporary folder, named to the child
 * by MONO_REGISTRY_PATH, which holds Mono's registry keys as values.xml files and the accounts
 * file. SetValues and SetSecret seed that folder before Run; Values and SecretFile read it
 * afterwards. Run types the dialog answers into standard input and returns standard output, whose
 * last line is the example's result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

// Each test runs the example, as the calling program runs TalriRio, under mono on a stand-in
// machine folder of its own, the answers typed into the dialog on its standard input.
public class TalriRioTests : IDisposable
{
  /// <summary>
  /// Matches the kiosk line of the accounts file, so enable calls that pass it accept only that
  /// account.
  /// </summary>
  const string KioskSid = "S-1-5-21-7-1001";
  static readonly string Machine = Environment.MachineName;
  /// <summary>
  /// The Guid's "N" form is 32 hex digits without dashes, so no two tests share registry state.
  /// </summary>
  readonly string folder = Path.Combine (Path.GetTempPath (), "talririo-" + Guid.NewGuid ().ToString ("N"));

  public TalriRioTests ()
  {
    // The Winlogon key that every Windows has, and the machine's accounts.
    Directory.CreateDirectory (KeyFolder ("winlogon"));
    // Bob and anna each have two names on one SID, and guest has an empty password.
    File.WriteAllText (Path.Combine (folder, "accounts"),
      Machine + "\\kiosk\tright\t" + KioskSid + "\n" +
      Machine + "\\guest\t\tS-1-5-21-7-1002\n" +
      Machine + "\\bob\tbobpw\tS-1-5-21-7-1003\nbob@outlook.com\tbobpw\tS-1-5-21-7-1003\n" +
      "AzureAD\\AnnaB\tannapw\tS-1-12-1-4\nanna@contoso.com\tannapw\tS-1-12-1-4\n" +
      "CORP\\jane\tjanepw\tS-1-5-21-9-1104\n");
  }

  public void Dispose ()
  {
    Directory.Delete (folder, true);
  }

  string KeyFolder (string key)
  {
    // Key paths such as "winlogon" or "passwordless/device" resolve beneath this folder.
    return Path.Combine (folder, "LocalMachine/software/microsoft/windows nt/currentversion", key);
  }

  string SecretFile
  {
    get { return Path.Combine (folder, "secrets", "DefaultPassword"); }
  }

  // A key's values, as Mono keeps them in the key's values.xml.
  Dictionary<string, string> Values (string key)
  {
    string file = Path.Combine (KeyFolder (key), "values.xml");
    // A key without values.xml reads as empty, which the tests that expect nothing written depend
    // on.
    if (!File.Exists (file))
      return new Dictionary<string, string> ();
    // The type attribute is dropped, so the int value 3 compares as the string "3"; a repeated
    // name would make ToDictionary throw.
    return XDocument.Load (file).Root.Elements ("value").ToDictionary (v => (string) v.Attribute ("name"), v => v.Value);
  }

  void SetValues (string key, string values)
  {
    Directory.CreateDirectory (KeyFolder (key));
    // Replaces the whole file, so earlier values of the key are lost.
    File.WriteAllText (Path.Combine (KeyFolder (key), "values.xml"), "<values>" + values + "</values>");
  }

  void SetSecret (string password)
  {
    Directory.CreateDirectory (Path.GetDirectoryName (SecretFile));
    // UTF-16 little-endian bytes without a byte order mark, the same bytes the enable test
    // compares against.
    File.WriteAllBytes (SecretFile, Encoding.Unicode.GetBytes (password));
  }

  string Run (string input, params string [] args)
  {
    ProcessStartInfo start = new ProcessStartInfo ("mono", "Example.exe " + string.Join (" ", args.Select (a => "\"" + a + "\"")));
    start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
    start.UseShellExecute = false;
    start.RedirectStandardInput = start.RedirectStandardOutput = true;
    // Both Mono's registry and the accounts lookup read from this folder.
    start.EnvironmentVariables ["MONO_REGISTRY_PATH"] = folder;
    using (Process process = Process.Start (start))
    {
      process.StandardInput.Write (input);
      // Closing input lets the dialog see its end, which is how an empty input becomes Cancelled.
      process.StandardInput.Close ();
      // Reading to the end before WaitForExit keeps a full output pipe from blocking the child.
      string output = process.StandardOutput.ReadToEnd ();
      process.WaitForExit ();
      return output;
    }
  }

  static string LastLine (string output)
  {
    // Trim drops the final newline, so Last yields the result line rather than an empty string.
    return output.Trim ().Split ('\n').Last ();
  }

  [Fact]
  public void DisableTurnsAutomaticSignInOffAndRemovesTheSecret ()
  {
    SetValues ("winlogon", "<value name=\"AutoAdminLogon\" type=\"string\">1</value>" +
                           "<value name=\"DefaultPassword\" type=\"string\">right</value>" +
                           "<value name=\"AutoLogonCount\" type=\"int\">3</value>");
    SetSecret ("right");

    Assert.Equal ("Done", LastLine (Run ("", "disable")));
    Assert.Equal (new Dictionary<string, string> { { "AutoAdminLogon", "0" } }, Values ("winlogon"));
    Assert.False (File.Exists (SecretFile));

    // Disabling an already disabled machine still reports Done.
    Assert.Equal ("Done", LastLine (Run ("", "disable")));
  }

  [Fact]
  public void EnableAsksAgainAfterAWrongPasswordThenSetsUpTheLocalAccount ()
  {
    SetValues ("winlogon", "<value name=\"DefaultPassword\" type=\"string\">old</value>" +
                           "<value name=\"AutoLogonCount\" type=\"int\">3</value>");
    SetValues ("passwordless/device", "<value name=\"DevicePasswordLessBuildVersion\" type=\"int\">2</value>");

    // The first attempt types a wrong password; the second types the right one.
    string output = Run ("kiosk\nwrong\nkiosk\nright\n", "enable", Machine + "\\kiosk", KioskSid);

    Assert.Equal ("Done", LastLine (output));
    // The output splits at each dialog title, so element 1 is the second prompt.
    string second = output.Split (new [] { "Automatic sign-in\n" }, StringSplitOptions.RemoveEmptyEntries) [1];
    Assert.Contains ("Refused (error 1326).\nAccount: kiosk\n", second);
    Assert.Equal (new Dictionary<string, string> { { "DefaultUserName", "kiosk" }, { "DefaultDomainName", Machine }, { "AutoAdminLogon", "1" } },
                  Values ("winlogon"));
    Assert.Equal (Encoding.Unicode.GetBytes ("right"), File.ReadAllBytes (SecretFile));
    Assert.Equal ("0", Values ("passwordless/device") ["DevicePasswordLessBuildVersion"]);
  }

  [Fact]
  public void EnableGivesWinlogonTheNamesWindowsSignsInWith ()
  {
    // Each row gives the typed name, its password, and the domain and user names Winlogon should
    // get.
    foreach (string [] account in new [] {
      new [] { "bob@outlook.com", "bobpw", "MicrosoftAccount", "bob@outlook.com" },
      new [] { "anna@contoso.com", "annapw", "AzureAD", "anna@contoso.com" },
      new [] { "CORP\\jane", "janepw", "CORP", "jane" } })
    {
      Assert.Equal ("Done", LastLine (Run (account [0] + "\n" + account [1] + "\n", "enable", account [0])));
      Assert.Equal (account [2], Values ("winlogon") ["DefaultDomainName"]);
      Assert.Equal (account [3], Values ("winlogon") ["DefaultUserName"]);
    }
  }

  [Fact]
  public void EnableWithABlankPasswordRemovesTheStoredSecret ()
  {
    SetSecret ("old");

    Assert.Equal ("Done", LastLine (Run ("guest\n\n", "enable", "guest")));
    Assert.Equal ("guest", Values ("winlogon") ["DefaultUserName"]);
    Assert.False (File.Exists (SecretFile));
  }

  [Fact]
  public void EnableWithAnotherAccountThanExpectedWritesNothing ()
  {
    // Jane's SID differs from KioskSid, so the example asks again until the input runs out.
    string output = Run ("CORP\\jane\njanepw\n", "enable", "kiosk", KioskSid);

    Assert.Contains ("WrongAccount: That is not the account Mellatec runs in.\n", output);
    Assert.Equal ("Cancelled", LastLine (output));
    Assert.Empty (Values ("winlogon"));
    Assert.False (File.Exists (SecretFile));
  }

  [Fact]
  public void EnableIsCancelledWhenTheInputEnds ()
  {
    Assert.Equal ("Cancelled", LastLine (Run ("", "enable", "kiosk")));
    Assert.Empty (Values ("winlogon"));
    Assert.False (File.Exists (SecretFile));
  }

  [Fact]
  public void EnableAsksAgainForAnEmptyUserName ()
  {
    // An empty name and empty password are refused before the kiosk answers are read.
    string output = Run ("\n\nkiosk\nright\n", "enable", "kiosk");

    Assert.Contains ("Refused (error 1326).", output);
    Assert.Equal ("Done", LastLine (output));
  }
}
