/*
 * Example of the library's use, joined as the agent joins it: applies the WebPolicy read from the
 * JSON file given first through MachinePolicyRegistry, with its journal beside that file, and
 * prints the owned entries. Given a folder second, it also installs the managed extension there
 * with UpdateTransaction and prints the version found in it.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

public static class Example
{
    public static void Main(string[] args)
    {
        var policies = new BrowserPolicies(new MachinePolicyRegistry(), Path.GetFullPath(args[0]) + ".journal");
        policies.Apply(new JavaScriptSerializer().Deserialize<WebPolicy>(File.ReadAllText(args[0])));
        foreach (PolicyEntry entry in policies.OwnedEntries()) Console.WriteLine(@"HKLM\" + entry.path + @"\" + entry.name + " = " + entry.value);
        if (args.Length < 2) return;
        string folder = Path.GetFullPath(args[1]);
        new UpdateTransaction(Path.Combine(folder, "backup"), folder).Execute(ManagedExtension.Files(typeof(ManagedExtension).Assembly, folder), () => { }, () => { }, () => { }, () => { });
        Console.WriteLine("Extensao gerenciada " + ManagedExtension.VersionAt(folder) + " em " + folder);
    }
}
