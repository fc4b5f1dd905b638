/*
 * Indexes one assembly's visible, namespaced, non-generic, non-nested types into two string sets:
 * full type names and every namespace prefix. It uses these sets with reflection to complete
 * dotted names typed so far, in three stages. A pattern is first resolved atom by atom, and if the
 * atom before the last resolves, members starting with the last atom are listed. Failing that, the
 * longest prefix that names a cached type is used. Failing that, the next name segment of matching
 * namespaces and types is offered. Results go into lists the caller owns, deduplicated and sorted.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DyalogNet.DotNetSense;

public class AssemblyMetaDataCache
{
  /// <summary>
  /// Per-atom state while walking a dotted pattern: how the atom resolved, its text, the dotted
  /// path up to it, and the type or member it resolved to. The next atom's members are looked up on
  /// the type of that resolved member.
  /// </summary>
  class SearchPatternContext
  {
    public MatchTypes match;
    public string atom;
    public string fullName;
    public MemberInfo Member;
  }

  /// <summary>
  /// Used as a set: key and value are both a visible type's full name.
  /// </summary>
  private Dictionary<string, string> exportedTypes;

  /// <summary>
  /// Holds every namespace and each of its dotted prefixes, so partial namespaces also count.
  /// </summary>
  private Dictionary<string, string> namespaces;

  private Assembly assembly;

  /// <summary>
  /// Example: 'A.B.C' adds 'A', 'A.B' and 'A.B.C', skipping any that are already present.
  /// </summary>
  private void _AddNamespace(string fullNamespace)
  {
    string[] namespaceComponents = fullNamespace.Split('.');
    string tmp = "";
    for (int nc_index = 0; nc_index < namespaceComponents.Length; nc_index += 1)
    {
      string nsc = namespaceComponents[nc_index];
      if (tmp != "")
        tmp += ".";
      tmp += nsc;
      if (!this.namespaces.ContainsKey(tmp))
        this.namespaces.Add(tmp, tmp);
    }
  }

  private void _InitialiseCacheData(Assembly ass)
  {
    Type[] types;
    try
    {
      types = ass.IsDynamic ? ass.GetTypes() : ass.GetExportedTypes();
    }
    catch (ReflectionTypeLoadException e)
    {
      // After a partial load failure, the types that did load are kept. Failed slots are null,
      // hence the null check below.
      types = e.Types;
    }
    for (int t_index = 0; t_index < types.Length; t_index += 1)
    {
      Type type = types[t_index];
      // Skips global-namespace types, whose Namespace is null, and names rejected by
      // _SuppressName, such as generic and nested types.
      if (null != type && type.IsVisible && null != type.FullName && null != type.Namespace && !_SuppressName(type.FullName))
      {
        if (!this.exportedTypes.ContainsKey(type.FullName))
          this.exportedTypes.Add(type.FullName, type.FullName);
        this._AddNamespace(type.Namespace);
      }
    }
  }

  private void _SearchExactMatch(string searchPattern, List<string> result)
  {
    // Splits off the text after the last dot and asks the partial search for candidates under the
    // remaining prefix, using a private list. For example, 'A.B.Cd' searches 'A.B.' and adds 'Cd'
    // only if it is among the candidates. With no dot, the atom is the whole pattern and the
    // prefix is empty.
    string atom = searchPattern.Substring(searchPattern.LastIndexOf('.') + 1);
    List<string> names = new List<string>();
    this._SearchPartialMatch(searchPattern.Remove(searchPattern.Length - atom.Length), names);
    if (names.Contains(atom) && !result.Contains(atom))
      result.Add(atom);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  private static bool _SuppressName(string name)
  {
    // Rejects generic arity markers, nested-type separators, special names starting with '.' or
    // '$', and operator and accessor method names.
    if (name.Contains("`"))
      return true;
    else if (name.Contains("+"))
      return true;
    else if (name.StartsWith("."))
      return true;
    else if (name.StartsWith("$"))
      return true;
    else if (name.StartsWith("op_"))
      return true;
    else if (name.StartsWith("get_"))
      return true;
    else if (name.StartsWith("set_"))
      return true;
    else
      return false;
  }

  private static void _FindAll(Type T, string searchPattern, [MarshalAs(UnmanagedType.U1)] bool exactMatches, MemberTypes mTypes, BindingFlags bFlags, List<string> result)
  {
    // Type.FilterName treats a trailing '*' as a prefix wildcard, so this returns members whose
    // names start with searchPattern. An empty pattern returns all members.
    MemberInfo[] members = T.FindMembers(mTypes, bFlags, System.Type.FilterName, searchPattern + "*");
    for (int member_index = 0; member_index < members.Length; member_index += 1)
    {
      MemberInfo m = members[member_index];
      string name = m.Name;
      // Unless exactMatches is set, a name equal to the pattern is dropped, so only longer
      // completions are returned.
      if (exactMatches || (searchPattern != name))
      {
        // Drops special-name methods such as property accessors and operators. The cast is reached
        // only for methods.
        if ((MemberTypes.Method != m.MemberType) || !((MethodBase)m).IsSpecialName)
        {
          if (!AssemblyMetaDataCache._SuppressName(name))
          {
            if (!result.Contains(name))
              result.Add(name);
          }
        }
      }
    }
  }

  private static void _ContextSearchType(Type type, string searchPattern, MemberTypes mTypes, BindingFlags bFlags, [MarshalAs(UnmanagedType.U1)] bool partial, List<string> result)
  {
    // Ignores partial and always drops a name equal to the pattern.
    _FindAll(type, searchPattern, false, mTypes, bFlags, result);
  }

  private void _ContextSearchTypes(string searchPattern, [MarshalAs(UnmanagedType.U1)] bool partial, ref MatchTypes match, List<string> result)
  {
    string tmp = searchPattern;
    // Strips trailing '.segment' parts until the remaining prefix is a cached type name. If no
    // prefix is, it returns with match unchanged. Example: 'A.B.Pa' with type 'A.B' cached stops
    // at 'A.B'.
    while (!this.exportedTypes.ContainsKey(tmp))
    {
      int lastPeriodIndex = tmp.LastIndexOf('.');
      if (-1 < lastPeriodIndex)
        tmp = tmp.Remove(lastPeriodIndex);
      else
        return;
    }
    match |= MatchTypes.Type;
    // What remains after the type name, minus its leading dot, is the member prefix, so '.Pa'
    // becomes 'Pa'. If the pattern is exactly a type name, only the match flag is set.
    string atomToSearch = searchPattern.Replace(tmp, "");
    if ("" != atomToSearch)
    {
      if (0 == atomToSearch.IndexOf('.'))
        atomToSearch = atomToSearch.Substring(1);
      _FindAll(this.assembly.GetType(tmp), atomToSearch, false, MemberTypes.All, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy, result);
    }
  }

  private static BindingFlags _BindingFlagsFromSearchPatternContext(SearchPatternContext spc)
  {
    // After a field, method or property the next atom addresses a value, so instance members are
    // searched. After a type or nested type, static members are searched.
    BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.FlattenHierarchy;
    switch (spc.match)
    {
      case MatchTypes.Field:
      case MatchTypes.Method:
      case MatchTypes.Property:
        bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy;
        break;
      case MatchTypes.Type:
      case MatchTypes.NestedType:
        bindingFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy;
        break;
      default:
        break;
    }
    return bindingFlags;
  }

  private static Type _TypeFromSearchPatternContext(SearchPatternContext spc)
  {
    // Gives the type whose members the next atom is looked up on: the field type, the method
    // return type, the property type, or the type itself. Returns null for namespace-only or
    // unmatched contexts.
    switch (spc.match)
    {
      case MatchTypes.Field:
        return ((FieldInfo)spc.Member).FieldType;
      case MatchTypes.Method:
        return ((MethodInfo)spc.Member).ReturnType;
      case MatchTypes.Property:
        return ((PropertyInfo)spc.Member).PropertyType;
      case MatchTypes.Type:
      case MatchTypes.NestedType:
        return (Type)spc.Member;
      default:
        return null;
    }
  }

  private static void _TypeMembers(Type type, ref SearchPatternContext spc)
  {
    // Before the search, fullName becomes the owning type plus the atom, and Member becomes the
    // owning type. Both stay that way even when nothing matches.
    spc.fullName = type.FullName + "." + spc.atom;
    spc.Member = type;
    // Without a '*', FilterName matches the atom's name exactly. The loop stops at the first
    // field, method, property or nested type, so callers must pass match as NoMatch. Other member
    // kinds, such as events, are passed over.
    MemberInfo[] members = type.FindMembers(MemberTypes.All, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy, System.Type.FilterName, spc.atom);
    for (int mbr_index = 0; mbr_index < members.Length; mbr_index += 1)
    {
      MemberInfo m = members[mbr_index];
      switch (m.MemberType)
      {
        case MemberTypes.Field:
          {
            spc.Member = m;
            spc.match = MatchTypes.Field;
          }
          break;

        case MemberTypes.Method:
          {
            spc.Member = m;
            spc.match = MatchTypes.Method;
          }
          break;

        case MemberTypes.Property:
          {
            spc.Member = m;
            spc.match = MatchTypes.Property;
          }
          break;

        case MemberTypes.TypeInfo:
        case MemberTypes.NestedType:
          {
            spc.Member = m;
            spc.match = MatchTypes.NestedType;
          }
          break;
      }
      if (MatchTypes.NoMatch != spc.match)
        break;
    }
  }

  private static void _FindSmallestRecognisedAtom(Type T, string searchPattern, ref MatchTypes match, MemberTypes mTypes, BindingFlags bFlags, List<string> result)
  {
    // Each non-empty atom is looked up as an exact member of T, then on the previous atom's
    // resolved type. possibleMatch keeps the last matched atom that is not the final one, because
    // the final atom is the prefix being completed.
    string[] atoms = searchPattern.Split('.');
    SearchPatternContext[] contexts = new SearchPatternContext[atoms.Length];
    int possibleMatch = -1;
    for (int atom_index = 0; atom_index < atoms.Length; atom_index += 1)
    {
      SearchPatternContext newCtxt = new SearchPatternContext();
      newCtxt.atom = atoms[atom_index];
      newCtxt.fullName = string.Join(".", atoms, 0, atom_index + 1);
      newCtxt.match = MatchTypes.NoMatch;
      if ("" != newCtxt.atom)
      {
        AssemblyMetaDataCache._TypeMembers(T, ref newCtxt);
        // Chaining uses only the immediately preceding atom. Once an atom fails to resolve, later
        // atoms can still match T directly but not through it.
        if (MatchTypes.NoMatch == newCtxt.match && atom_index > 0 && null != contexts[atom_index - 1])
        {
          SearchPatternContext prevCtxt = contexts[atom_index - 1];
          if (MatchTypes.Type == prevCtxt.match)
            AssemblyMetaDataCache._TypeMembers(Type.GetType(prevCtxt.fullName), ref newCtxt);
          if (MatchTypes.NoMatch == newCtxt.match)
          {
            prevCtxt = contexts[atom_index - 1];
            if (null != AssemblyMetaDataCache._TypeFromSearchPatternContext(prevCtxt))
              AssemblyMetaDataCache._TypeMembers(AssemblyMetaDataCache._TypeFromSearchPatternContext(prevCtxt), ref newCtxt);
          }
        }
      }
      contexts[atom_index] = newCtxt;
      if (MatchTypes.NoMatch != newCtxt.match)
        possibleMatch = atom_index < contexts.Length - 1 ? atom_index : possibleMatch;
    }
    if (-1 < possibleMatch)
    {
      int ln = contexts.Length;
      // Results come only when the matched atom is the one just before the final atom. Example: T
      // has field Foo of type X and the pattern is 'Foo.Ba'. 'Foo' matches at index 0 and 'Ba' is
      // not an exact member of X, so possibleMatch is 0, which equals 2 - 2. X's instance members
      // starting with 'Ba' are listed, and match becomes Field.
      if (possibleMatch >= ln - 2 && possibleMatch < ln)
      {
        Type resolved = AssemblyMetaDataCache._TypeFromSearchPatternContext(contexts[possibleMatch]);
        if (null != resolved)
        {
          match = contexts[possibleMatch].match;
          // Default flags mean the flags are derived from what the matched atom was.
          if (BindingFlags.Default == bFlags)
            bFlags = _BindingFlagsFromSearchPatternContext(contexts[possibleMatch]);
          AssemblyMetaDataCache._FindAll(resolved, contexts[contexts.Length - 1].atom, false, mTypes, bFlags, result);
        }
      }
    }
  }

  private static void _FindSmallestRecognisedAtom(Type T, string searchPattern, ref MatchTypes match, List<string> result)
  {
    AssemblyMetaDataCache._FindSmallestRecognisedAtom(T, searchPattern, ref match, MemberTypes.All, BindingFlags.Default, result);
  }

  private void _FindSmallestRecognisedAtom(string searchPattern, ref MatchTypes match, MemberTypes mTypes, BindingFlags bFlags, List<string> result)
  {
    string[] atoms = searchPattern.Split('.');
    SearchPatternContext[] contexts = new SearchPatternContext[atoms.Length];
    int possibleMatch = -1;
    for (int atom_index = 0; atom_index < atoms.Length; atom_index += 1)
    {
      SearchPatternContext newCtxt = new SearchPatternContext();
      newCtxt.atom = atoms[atom_index];
      newCtxt.fullName = string.Join(".", atoms, 0, atom_index + 1);
      newCtxt.match = MatchTypes.NoMatch;
      if ("" != newCtxt.atom)
      {
        // Namespace and type checks use the cached name sets. A type match replaces the namespace
        // flag.
        if (this.namespaces.ContainsKey(newCtxt.fullName))
        {
          newCtxt.match |= MatchTypes.Namespace;
        }
        if (this.exportedTypes.ContainsKey(newCtxt.fullName))
        {
          newCtxt.match = MatchTypes.Type;
          // this exported type maybe in a different assembly distinct from where this cache is created
          newCtxt.Member = this.assembly.GetType(newCtxt.fullName);
        }
        // Falls back to members of the previous atom's type, looked up by name in this assembly or
        // taken from its resolved member.
        if (MatchTypes.NoMatch == newCtxt.match && atom_index > 0 && null != contexts[atom_index - 1])
        {
          SearchPatternContext prevCtxt = contexts[atom_index - 1];
          if (MatchTypes.Type == prevCtxt.match)
            AssemblyMetaDataCache._TypeMembers(this.assembly.GetType(prevCtxt.fullName), ref newCtxt);
          if (MatchTypes.NoMatch == newCtxt.match)
          {
            prevCtxt = contexts[atom_index - 1];
            if (null != AssemblyMetaDataCache._TypeFromSearchPatternContext(prevCtxt))
              AssemblyMetaDataCache._TypeMembers(AssemblyMetaDataCache._TypeFromSearchPatternContext(prevCtxt), ref newCtxt);
          }
        }
      }
      contexts[atom_index] = newCtxt;
      if (MatchTypes.NoMatch != newCtxt.match)
        possibleMatch = atom_index < contexts.Length - 1 ? atom_index : possibleMatch;
    }
    // Unlike the static overload, a match at index 0 alone does not count. Example with namespace
    // 'A' and type 'A.B': in 'A.B.Pa', 'A' is a Namespace, 'A.B' is a Type at index 1, and 'Pa' is
    // not an exact member. So possibleMatch is 1, which equals 3 - 2, and the static members of
    // A.B starting with 'Pa' are listed.
    if (0 < possibleMatch)
    {
      int ln = contexts.Length;
      if (possibleMatch >= ln - 2 && possibleMatch < ln)
      {
        Type resolved = AssemblyMetaDataCache._TypeFromSearchPatternContext(contexts[possibleMatch]);
        if (null != resolved)
        {
          match = contexts[possibleMatch].match;
          if (BindingFlags.Default == bFlags)
            bFlags = _BindingFlagsFromSearchPatternContext(contexts[possibleMatch]);
          AssemblyMetaDataCache._FindAll(resolved, contexts[contexts.Length - 1].atom, false, mTypes, bFlags, result);
        }
      }
    }
  }

  private void _FindSmallestRecognisedAtom(string searchPattern, ref MatchTypes match, List<string> result)
  {
    this._FindSmallestRecognisedAtom(searchPattern, ref match, MemberTypes.All, BindingFlags.Default, result);
  }

  private void _SearchPartialMatchDictionaryKeys<T1>(string searchPattern, Dictionary<string, T1> dictToSearch, List<string> result)
  {
    // Offers the next dotted segment of each longer key that starts with the pattern. Example:
    // pattern 'Sy' with key 'Sy.Col.Gen' gives 'Sy', and pattern 'Sy.Co' with the same key gives
    // 'Col'. The length test skips keys equal to the pattern.
    foreach (string nsName in dictToSearch.Keys)
    {
      string tmp = nsName;
      if (searchPattern.Length < tmp.Length)
      {
        if (tmp.StartsWith(searchPattern))
        {
          int lastPeriodIndex = searchPattern.LastIndexOf('.');
          if (-1 < lastPeriodIndex)
            tmp = tmp.Substring(lastPeriodIndex + 1);
          int firstPeriodIndex = tmp.IndexOf('.');
          if (-1 < firstPeriodIndex)
            tmp = tmp.Remove(firstPeriodIndex);
          if (!string.IsNullOrEmpty(tmp) && !result.Contains(tmp))
            result.Add(tmp);
        }
      }
    }
  }

  private void _SearchPartialMatch(string searchPattern, List<string> result)
  {
    // Tries three stages, each only when the one before set no match: chained member resolution,
    // then the longest cached type prefix, then namespace and type name segments.
    MatchTypes match = MatchTypes.NoMatch;
    this._FindSmallestRecognisedAtom(searchPattern, ref match, MemberTypes.All, BindingFlags.Default, result);
    if (MatchTypes.NoMatch == match)
    {
      this._ContextSearchTypes(searchPattern, true, ref match, result);
      if (MatchTypes.NoMatch == match)
      {
        this._SearchPartialMatchDictionaryKeys(searchPattern, namespaces, result);
        this._SearchPartialMatchDictionaryKeys(searchPattern, exportedTypes, result);
      }
    }
    // Sorts the whole list, including entries added by earlier calls that shared it.
    result.Sort();
  }

  private static void _GetMembers(Type type, MemberTypes mTypes, BindingFlags bFlags, string sPattern, List<string> result)
  {
    MatchTypes match = MatchTypes.NoMatch;
    // Chained resolution always uses all member kinds and flags derived from the context. The
    // caller's mTypes and bFlags apply only to the plain prefix fallback on type.
    AssemblyMetaDataCache._FindSmallestRecognisedAtom(type, sPattern, ref match, MemberTypes.All, BindingFlags.Default, result);
    if (MatchTypes.NoMatch == match)
    {
      AssemblyMetaDataCache._FindAll(type, sPattern, false, mTypes, bFlags, result);
    }
    result.Sort();
  }

  /// <summary>
  /// Scans the whole assembly once here. All later name lookups use the two sets.
  /// </summary>
  public AssemblyMetaDataCache(Assembly assembly)
  {
    this.exportedTypes = new Dictionary<string, string>();
    this.namespaces = new Dictionary<string, string>();
    this.assembly = assembly;
    _InitialiseCacheData(assembly);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  public bool ContainsNamespace(string nsName)
  {
    // Also true for a namespace prefix, such as 'A' when only 'A.B' holds types.
    return this.namespaces.ContainsKey(nsName);
  }

  public static void FindAll(Type T, string searchPattern, [MarshalAs(UnmanagedType.U1)] bool exactMatches, MemberTypes mTypes, BindingFlags bFlags, List<string> result)
  {
    _FindAll(T, searchPattern, exactMatches, mTypes, bFlags, result);
  }

  public void SearchExactMatch(string searchPattern, List<string> result)
  {
    _SearchExactMatch(searchPattern, result);
  }

  public void SearchPartialMatch(string searchPattern, List<string> result)
  {
    this._SearchPartialMatch(searchPattern, result);
  }

  public static void GetMembers(
    Type type, MemberTypes mTypes, BindingFlags bFlags, string sPattern,
    List<string> sRetn)
  {
    // Walks sPattern from type without the cached name sets, so any type works. 'Foo.' lists all
    // members of Foo's type. A pattern with no dot never chains and falls back to prefix-matching
    // type's own members with the given filters.
    MatchTypes match = MatchTypes.NoMatch;
    _FindSmallestRecognisedAtom(type, sPattern, ref match, MemberTypes.All, BindingFlags.Default, sRetn);
    if (MatchTypes.NoMatch == match)
    {
      _FindAll(type, sPattern, false, mTypes, bFlags, sRetn);
    }
    sRetn.Sort();
  }
}
