/*
 * Exercises AssemblyCache name lookup and dotted-name completion with xUnit, building caches from
 * the assemblies loaded in the test process. Helper methods wrap the calls that fill a
 * caller-supplied list, so each test compares that list directly. Partial searches are expected to
 * give the names that begin with the segment after the last dot, following the types of fields and
 * properties such as String.Empty and DateTime.Now. Exact searches are expected to give that last
 * segment once, and only when it names something. Other tests cover null and repeated assemblies,
 * both caching modes, dynamic-assembly filtering and FindAll's exact-name switch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using Xunit;

public class AssemblyCacheTests
{
  private static AssemblyCache LoadedAssemblies()
  {
    // a program that uses Regex has its assembly loaded
    Regex.IsMatch("", "");
    // Each call builds a fresh cache, so a test that filters dynamic assemblies cannot change what
    // another test sees.
    return new AssemblyCache(AppDomain.CurrentDomain.GetAssemblies());
  }

  private static List<string> Partial(AssemblyCache cache, string pattern)
  {
    List<string> result = new List<string>();
    cache.SearchPartialMatch(pattern, result);
    return result;
  }

  private static List<string> Exact(AssemblyCache cache, string pattern)
  {
    List<string> result = new List<string>();
    cache.SearchExactMatch(pattern, result);
    return result;
  }

  private static List<string> Members(Type type, BindingFlags bFlags, string pattern)
  {
    List<string> result = new List<string>();
    // Public is always added, so callers pass only Instance or Static, and MemberTypes.All lets
    // members of any kind complete.
    LoadedAssemblies().GetMembers(type, MemberTypes.All, bFlags | BindingFlags.Public, pattern, result);
    return result;
  }

  [Fact]
  public void EagerAndLazyCachesSkipNullsAndRepeatsAndAgree()
  {
    Assembly core = typeof(object).Assembly;
    // The null entry and the repeated core library check that the cache passes over both without
    // failing or listing a name twice.
    Assembly[] assemblies = new Assembly[] { core, null, core };
    AssemblyCache[] caches = new AssemblyCache[]
    {
      new AssemblyCache(assemblies, false), new AssemblyCache(assemblies), new AssemblyCache(assemblies, true)
    };
    foreach (AssemblyCache cache in caches)
    {
      Assert.True(cache.ContainsNamespace("System.Text"));
      Assert.Equal(new string[] { "Text" }, Partial(cache, "System.Te"));
      // String.Empty is a string field, so the segment after it completes against string members,
      // and Len leaves only Length.
      Assert.Equal(new string[] { "Length" }, Partial(cache, "System.String.Empty.Len"));
    }
  }

  [Fact]
  public void ContainsNamespace()
  {
    AssemblyCache cache = LoadedAssemblies();
    Assert.True(cache.ContainsNamespace("System.Text"));
    Assert.False(cache.ContainsNamespace("System.Texx"));
  }

  [Fact]
  public void GetTypeByFullName()
  {
    AssemblyCache cache = LoadedAssemblies();
    Assert.Equal(typeof(Regex), cache.GetType("System.Text.RegularExpressions.Regex"));
    Assert.Null(cache.GetType("System.NoSuchType"));
  }

  [Fact]
  public void SearchPartialMatch()
  {
    AssemblyCache cache = LoadedAssemblies();
    Assert.Equal(new string[] { "System" }, Partial(cache, "Sys"));
    Assert.Equal(new string[] { "Text" }, Partial(cache, "System.Te"));
    // When several names match, they are expected in exactly this order.
    Assert.Equal(new string[] { "StringBuilder", "StringRuneEnumerator" }, Partial(cache, "System.Text.Str"));
    Assert.Equal(new string[] { "Empty" }, Partial(cache, "System.String.Em"));
    Assert.Equal(new string[] { "Length" }, Partial(cache, "System.String.Empty.Len"));
    // DateTime.Now is a static property of type DateTime, so Ye completes against DateTime members
    // to Year.
    Assert.Equal(new string[] { "Year" }, Partial(cache, "System.DateTime.Now.Ye"));
    Assert.Equal(new string[] { "PI", "Pow" }, Partial(cache, "System.Math.P"));
    Assert.Empty(Partial(cache, "Nothing.Here"));
  }

  [Fact]
  public void SearchPartialMatchResolvesTypesOutsideCoreLib()
  {
    Assert.Equal(new string[] { "IsMatch" }, Partial(LoadedAssemblies(), "System.Text.RegularExpressions.Regex.Is"));
  }

  [Fact]
  public void SearchPartialMatchAfterMisspeltMemberGivesNothing()
  {
    // Lenght matches no member, so there is no type to continue from and the result is empty.
    Assert.Empty(Partial(LoadedAssemblies(), "System.String.Lenght.Foo"));
  }

  [Fact]
  public void SearchExactMatchGivesTheLastAtomOnceWhenItNamesSomething()
  {
    AssemblyCache cache = LoadedAssemblies();
    Assert.Equal(new string[] { "System" }, Exact(cache, "System"));
    Assert.Equal(new string[] { "Text" }, Exact(cache, "System.Text"));
    Assert.Equal(new string[] { "StringBuilder" }, Exact(cache, "System.Text.StringBuilder"));
    Assert.Equal(new string[] { "Empty" }, Exact(cache, "System.String.Empty"));
    Assert.Equal(new string[] { "Length" }, Exact(cache, "System.String.Empty.Length"));
    // A prefix is not enough: System.Te names nothing, so the list stays empty, as it does for a
    // misspelt last member or an empty pattern.
    Assert.Empty(Exact(cache, "System.Te"));
    Assert.Empty(Exact(cache, "System.String.Empty.Lengt"));
    Assert.Empty(Exact(cache, ""));
  }

  [Fact]
  public void GetMembers()
  {
    Assert.Equal(new string[] { "Length" }, Members(typeof(string), BindingFlags.Instance, "Len"));
    // The leading Empty resolves to another string, so Len still completes to Length.
    Assert.Equal(new string[] { "Length" }, Members(typeof(string), BindingFlags.Instance, "Empty.Len"));
    List<string> result = new List<string>();
    LoadedAssemblies().GetMembers(typeof(string), MemberTypes.Method, BindingFlags.Public | BindingFlags.Static, "Co", result);
    // String has many Concat and Compare overloads, yet each name is expected once, in this order.
    Assert.Equal(new string[] { "Compare", "CompareOrdinal", "Concat", "Copy" }, result);
  }

  [Fact]
  public void GetMembersAfterMisspeltMemberGivesNothing()
  {
    Assert.Empty(Members(typeof(string), BindingFlags.Instance, "Lenght.Foo"));
  }

  [Fact]
  public void FilterDynamicAssembliesDropsOrKeepsThemAndAddsTheBuilder()
  {
    AssemblyBuilder builder = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Dyn"), AssemblyBuilderAccess.Run);
    ModuleBuilder module = builder.DefineDynamicModule("Dyn");
    // Foo is public with a static field Bar, Hidden is not public, and Pending is defined but
    // never created, so only Foo should complete.
    TypeBuilder foo = module.DefineType("Dyn.Ns.Foo", TypeAttributes.Public);
    foo.DefineField("Bar", typeof(int), FieldAttributes.Public | FieldAttributes.Static);
    foo.CreateType();
    module.DefineType("Dyn.Ns.Hidden", TypeAttributes.NotPublic).CreateType();
    module.DefineType("Dyn.Ns.Pending", TypeAttributes.Public);

    AssemblyCache dropped = LoadedAssemblies();
    // With no builder, 0 drops the dynamic assembly from completion and 1 keeps it.
    dropped.FilterDynamicAssemblies(null, 0);
    Assert.Empty(Partial(dropped, "Dyn.Ns."));
    AssemblyCache kept = LoadedAssemblies();
    kept.FilterDynamicAssemblies(null, 1);
    Assert.Equal(new string[] { "Foo" }, Partial(kept, "Dyn.Ns."));
    foreach (bool supressMetaDataCaching in new bool[] { true, false })
    {
      AssemblyCache cache = new AssemblyCache(AppDomain.CurrentDomain.GetAssemblies(), supressMetaDataCaching);
      // Filtering with the builder under 0 and then 1 must leave its types and namespace reachable
      // in both caching modes.
      cache.FilterDynamicAssemblies(builder, 0);
      cache.FilterDynamicAssemblies(builder, 1);
      Assert.Equal(new string[] { "Foo" }, Partial(cache, "Dyn.Ns."));
      Assert.Equal(new string[] { "Bar" }, Partial(cache, "Dyn.Ns.Foo.B"));
      Assert.True(cache.ContainsNamespace("Dyn.Ns"));
    }
  }

  [Fact]
  public void FindAllKeepsTheExactNameOnlyWhenAsked()
  {
    List<string> exact = new List<string>();
    List<string> partial = new List<string>();
    BindingFlags bFlags = BindingFlags.Public | BindingFlags.Instance;
    // With the switch true, a member named exactly ToString is listed; with false, it is left out,
    // so an exact match never appears among partial completions.
    AssemblyMetaDataCache.FindAll(typeof(string), "ToString", true, MemberTypes.Method, bFlags, exact);
    AssemblyMetaDataCache.FindAll(typeof(string), "ToString", false, MemberTypes.Method, bFlags, partial);
    Assert.Equal(new string[] { "ToString" }, exact);
    Assert.Empty(partial);
  }
}
