/*
 * Wraps the given assembly in a new AssemblyMetaDataCache on each call.
 */
using System.Reflection;

public class Globals
{
  public static AssemblyMetaDataCache CCCheck(Assembly assembly)
  {
    return new AssemblyMetaDataCache(assembly);
  }
}
