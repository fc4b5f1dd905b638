/*
 * Kinds of name a match can denote; each nonzero value is a distinct bit.
 */
namespace DyalogNet.DotNetSense
{
  public enum MatchTypes
  {
    NoMatch = 0,
    Namespace = 1,
    Type = 2,
    Field = 4,
    Method = 8,
    Property = 16,
    NestedType = 32
  }
}
