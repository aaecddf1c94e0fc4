namespace SigCtl.Strings
{
  // The classes that name the caption tables Strings/Resource_*.resx, read by MultipleLangString.
  internal class Resource_en
  {
  }

  /// <summary>
  /// Empty on purpose: only typeof(...).Assembly is used, to find the embedded table.
  /// </summary>
  internal class Resource_zh_tw
  {
  }

  internal class Resource_zh_cn
  {
  }
}
