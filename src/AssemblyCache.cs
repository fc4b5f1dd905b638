/*
 * Keeps a set of assemblies, each mapped to an AssemblyMetaDataCache from Globals.CCCheck, and
 * answers namespace, type and name-completion queries across them. The caches are built either
 * eagerly in the constructor or lazily by InitMetaDataCache, which the metadata queries call
 * first. GetType uses only the assembly keys. Results from all assemblies are appended to one list
 * that the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Reflection.Emit;

public class AssemblyCache
{
  /// <summary>
  /// True when every value holds a cache from CCCheck; while false, every value is a null
  /// placeholder.
  /// </summary>
  protected bool metaDataCacheInitialised;

  protected Dictionary<Assembly, AssemblyMetaDataCache> assemblyDict;

  protected void InitMetaDataCache()
  {
    if (!this.metaDataCacheInitialised)
    {
      // The new dictionary is swapped in only at the end, so a throw from CCCheck leaves the null
      // placeholders and the false flag in place, and the next call retries.
      Dictionary<Assembly, AssemblyMetaDataCache> tmp = new Dictionary<Assembly, AssemblyMetaDataCache>();
      foreach (Assembly assembly in assemblyDict.Keys)
        tmp.Add(assembly, Globals.CCCheck(assembly));
      this.metaDataCacheInitialised = true;
      this.assemblyDict = tmp;
    }
  }

  /// <summary>
  /// Null and repeated assemblies are skipped. When caching is not suppressed, the caches are built
  /// here and lazy initialisation never runs.
  /// </summary>
  public AssemblyCache(Assembly[] assemblies, [MarshalAs(UnmanagedType.U1)] bool supressMetaDataCaching)
  {
    this.metaDataCacheInitialised = !supressMetaDataCaching;
    this.assemblyDict = new Dictionary<Assembly, AssemblyMetaDataCache>();
    for (int i = 0; i < assemblies.Length; i += 1)
    {
      Assembly assembly = assemblies[i];
      if ((null != assembly) && !this.assemblyDict.ContainsKey(assembly))
      {
        if (supressMetaDataCaching)
          this.assemblyDict.Add(assembly, null);
        else
          this.assemblyDict.Add(assembly, Globals.CCCheck(assembly));
      }
    }
  }

  public AssemblyCache(Assembly[] assemblies)
  {
    this.metaDataCacheInitialised = false;
    this.assemblyDict = new Dictionary<Assembly, AssemblyMetaDataCache>();
    for (int i = 0; i < assemblies.Length; i += 1)
    {
      Assembly assembly = assemblies[i];
      if ((null != assembly) && !this.assemblyDict.ContainsKey(assembly))
      {
        this.assemblyDict.Add(assembly, null);
      }
    }
  }

  [return: MarshalAs(UnmanagedType.U1)]
  public bool ContainsNamespace(string nsName)
  {
    InitMetaDataCache();
    foreach (AssemblyMetaDataCache cache in assemblyDict.Values)
      if (cache.ContainsNamespace(nsName))
        return true;
    return false;
  }

  public Type GetType(string typeName)
  {
    // Needs no metadata cache. Returns the first hit in dictionary order, or null if there is
    // none.
    foreach (Assembly assembly in assemblyDict.Keys)
    {
      Type type = assembly.GetType(typeName);
      if (null != type)
        return type;
    }
    return null;
  }

  public void SearchExactMatch(string searchPattern, List<string> result)
  {
    InitMetaDataCache();
    foreach (AssemblyMetaDataCache cache in assemblyDict.Values)
      cache.SearchExactMatch(searchPattern, result);
  }

  public void SearchPartialMatch(string searchPattern, List<string> result)
  {
    InitMetaDataCache();
    // Each assembly's search appends to the shared result list and re-sorts it.
    foreach (AssemblyMetaDataCache cache in assemblyDict.Values)
      cache.SearchPartialMatch(searchPattern, result);
  }

  public void GetMembers(
    Type t, MemberTypes mTypes, BindingFlags bFlags, string sPattern,
    List<string> sRetn)
  {
    InitMetaDataCache();
    // Types from assemblies outside this set give no results. The static call works by reflection
    // on t.
    if (this.assemblyDict.ContainsKey(t.Assembly))
    {
      AssemblyMetaDataCache.GetMembers(t, mTypes, bFlags, sPattern, sRetn);
    }
  }

  public void FilterDynamicAssemblies(AssemblyBuilder assemblyBuilder, uint keep_dynamic)
  {
    // Zero drops every dynamic assembly. They are collected first because keys cannot be removed
    // while the dictionary is being enumerated.
    if (0 == keep_dynamic)
    {
      List<Assembly> dynamicAssemblies = new List<Assembly>();
      foreach (Assembly ass in this.assemblyDict.Keys)
      {
        if (ass.IsDynamic)
          dynamicAssemblies.Add(ass);
      }
      foreach (Assembly dynamicAssembly in dynamicAssemblies)
        this.assemblyDict.Remove(dynamicAssembly);
    }
    // The builder gets a cache only if caching is already initialised, otherwise a null
    // placeholder, so the flag's rule on values still holds.
    if (!ReferenceEquals(null, assemblyBuilder) && !this.assemblyDict.ContainsKey(assemblyBuilder))
      this.assemblyDict.Add(assemblyBuilder, this.metaDataCacheInitialised ? Globals.CCCheck(assemblyBuilder) : null);
  }
}
