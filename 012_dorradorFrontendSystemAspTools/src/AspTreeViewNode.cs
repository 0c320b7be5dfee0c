/*
 * Holds one tree node's text, images, state flags and lazily created child collection, plus links
 * to its parent and owning tree. bHasSuccessor lets the tree renderer choose connector lines by
 * checking whether the node is last among its siblings.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;


namespace dorrador.FrontendSystem.AspTools
{
	public class AspTreeViewNode
	{
        private AspTreeViewNodes moNodes;
		private bool mbLoadDelayed;
		
		internal string msID;
		internal AspTreeViewNode moParent;
		internal AspTreeView moTreeView;
		internal bool mbCanHaveChilds;
		public string sText;
		public string sImage;
		
		public string sExpandedImage;
		public string sData;
		
		public bool bExpanded;
		public bool bSelected;
		public string sContextMenu;
		
		public string sID
		{
			get
			{
				return msID;
			}
		}

        public AspTreeViewNode oParent
		{
			get
			{
				return moParent;
			}
		}

        public AspTreeViewNodes Nodes
		{
			get
			{
				if (moNodes == null)
					moNodes = new AspTreeViewNodes(moTreeView, this);
				return moNodes;
			}
		}

        public bool bCanHaveChilds
		{
			get
			{
				return mbCanHaveChilds;
			}
			set
			{
				mbCanHaveChilds = value;
			}
		}

        public bool bLoadDelayed
		{
			get
			{
				return mbLoadDelayed;
			}
		}

        /// <summary>
        /// Finds this node's position among its siblings by ID; top-level nodes are looked up in
        /// the tree's root collection. With three siblings, only the third returns false, and a
        /// duplicate ID uses the first match.
        /// </summary>
        public bool bHasSuccessor
		{
			get
			{
				bool result = false;
				int i;
				AspTreeViewNodes oNodes;
				if (moParent == null)
					oNodes = moTreeView.Nodes;
				else
				{
					oNodes = moParent.Nodes;
				}
                int max = oNodes.lCount - 1;
                for (i = 0; i <= max; i = checked(i + 1))
					if (Operators.CompareString(oNodes[i].sID, sID, false) == 0)
					{
						result = i < checked(oNodes.lCount - 1);
						break;
					}
				return result;
			}
		}

		/// <summary>
		/// bLoadDelayed can only be set here.
		/// </summary>
		public AspTreeViewNode(string sID, string sText, bool bCanHaveChilds, bool bLoadDelayed = false)
		{
			msID = sID;
			this.sText = sText;
			mbCanHaveChilds = bCanHaveChilds;
			mbLoadDelayed = bLoadDelayed;
		}
	}
}
