/*
 * Holds the ordered child nodes of one parent in a tree view, creating the underlying collection
 * lazily on first add or enumeration. Adding a node rejects an empty ID, and also an ID the tree's
 * oGetNode already finds unless duplicates are allowed; both cases are logged, not thrown.
 * Accepted nodes take this collection's parent and tree.
 */
using System;
using Microsoft.VisualBasic;

namespace dorrador.FrontendSystem.AspTools
{
	public class AspTreeViewNodes : System.Collections.IEnumerable
	{
		private AspTreeViewNode moParent;
		private AspTreeView moTreeview;
		private dorrador.Sys.Tools.Collection mcolNodes;

		[System.Runtime.CompilerServices.IndexerName("oNode")]
		public AspTreeViewNode this[int lIndex]
		{
			get
			{
				return (AspTreeViewNode) mcolNodes[lIndex];
			}
		}

		[System.Runtime.CompilerServices.IndexerName("oNode")]
		public AspTreeViewNode this[string sID]
		{
			get
			{
				return (AspTreeViewNode) mcolNodes[sID];
			}
		}

		public int lCount
		{
			get
			{
				// Before any add, the count is zero without creating the collection.
				if (mcolNodes == null)
				{
					return 0;
				}
				return mcolNodes.Count();
			}
		}

		public void Add(AspTreeViewNode oNode, int lPos = -1)
		{
			if (Microsoft.VisualBasic.CompilerServices.Operators.CompareString(oNode.sID, "", false) == 0)
			{
				moTreeview.moClientInfo.LogSysEvent("Illegal TreeView nodeID");
			}
			else
			{
				if (!moTreeview.bInsertNotUniqueNodes)
				{
					if (moTreeview.oGetNode(oNode.sID) != null)
					{
						moTreeview.moClientInfo.LogSysEvent("TreeView nodeID " + oNode.sID + " exists");
						return;
					}
				}

				if (mcolNodes == null)
				{
					mcolNodes = new dorrador.Sys.Tools.Collection();
				}

				oNode.moParent = moParent;
				oNode.moTreeView = moTreeview;
				// A negative or too-large position appends; e.g. lPos 5 with 3 nodes appends at
				// the end, while lPos 1 inserts at 1.
				if ((lPos < 0) | (lPos > mcolNodes.Count()))
				{
					mcolNodes.Add(oNode, "", -1, -1);
				}
				else
				{
					mcolNodes.Add(oNode, "", lPos, -1);
				}
			}
		}

		public AspTreeViewNode Add(string sID, string sText, bool bCanHaveChilds, int lPos = -1)
		{
			// The new node is returned even when Add rejected and logged it.
			AspTreeViewNode oNode = new AspTreeViewNode(sID, sText, bCanHaveChilds, false);
			Add(oNode, lPos);
			return oNode;
		}

		public System.Collections.IEnumerator GetEnumerator()
		{
			if (mcolNodes == null)
			{
				mcolNodes = new dorrador.Sys.Tools.Collection();
			}

			return mcolNodes.GetEnumerator();
		}

		public AspTreeViewNodes(AspTreeView oTreeView, AspTreeViewNode oParent)
		{
			moTreeview = oTreeView;
			moParent = oParent;
		}
	}
}
