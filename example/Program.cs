/*
 * Builds a cache over the assemblies loaded in this domain, then prints each command-line argument
 * followed by its indented partial-match completions.
 */
using System;
using System.Collections.Generic;

public class Program
{
  public static void Main(string[] args)
  {
    AssemblyCache cache = new AssemblyCache(AppDomain.CurrentDomain.GetAssemblies());
    for (int i = 0; i < args.Length; i += 1)
    {
      List<string> names = new List<string>();
      cache.SearchPartialMatch(args[i], names);
      Console.WriteLine(args[i]);
      foreach (string name in names)
        Console.WriteLine("  " + name);
    }
  }
}
