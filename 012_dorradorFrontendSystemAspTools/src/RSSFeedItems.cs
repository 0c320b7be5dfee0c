/*
 * Keeps feed items in the order they were added, in a Sys.Tools.Collection. Every member creates
 * that collection on first use, so count, indexed access, adding and enumeration never work on a
 * null list.
 */
using System;
using System.Collections;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace dorrador.FrontendSystem.AspTools
{
	public class RSSFeedItems : IEnumerable
	{

    private Sys.Tools.Collection mcolItems;

    public int lCount
    {
      get
      {
        if (ReferenceEquals(mcolItems, null))
          mcolItems = new Sys.Tools.Collection();
        return mcolItems.Count();
      }
    }

    /// <summary>
    /// IndexerName exposes this indexer as a property named oItem to languages that use named
    /// indexed properties.
    /// </summary>
    [System.Runtime.CompilerServices.IndexerName("oItem")]
    public RSSFeedItem this[int lItem]
    {
      get
      {
        if (mcolItems is null)
          mcolItems = new Sys.Tools.Collection();
        return (RSSFeedItem)mcolItems.get_Item(lItem);
      }
    }

    public bool bAddItem(RSSFeedItem oItem)
    {
      if (ReferenceEquals(mcolItems, null))
        mcolItems = new Sys.Tools.Collection();
      // Items are added with an empty key; the method returns true in every case, so its result
      // cannot signal a failed add.
      mcolItems.Add(oItem, "", -1, -1);
      return true;
    }

    public IEnumerator GetEnumerator()
    {
      if (mcolItems is null)
        mcolItems = new Sys.Tools.Collection();
      return mcolItems.GetEnumerator();
    }
  }
}
