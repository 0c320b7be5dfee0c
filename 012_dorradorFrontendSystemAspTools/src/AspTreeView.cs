/*
 * Builds an HTML table that renders a tree of AspTreeViewNode objects for a browser-side script,
 * and provides helpers to load, search, expand and number that tree. The root collection is
 * created lazily by Nodes, and every operation walks it recursively depth-first. Nodes come either
 * from code or from XML through bInitFromXml. After that, flags such as expanded or selected are
 * set, and sGetHTML or sGetHTMLPlain turns the tree into markup. The client info passed to the
 * constructor supplies the web root for CSS, script and image URLs, and the browser checks that
 * pick styles. Rendering also writes defaults back into the nodes, such as image names and a
 * collapsed state for delay-loaded nodes.
 */
using dorrador.Sys.Tools;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;

using dorrador.Sys.Xml;
namespace dorrador.FrontendSystem.AspTools
{
	public class AspTreeView
	{
		
		
		/// <summary>
		/// Depth limit for sGetHTML. It also sizes the ancestor array, so nodes at level 200 or
		/// deeper are not rendered.
		/// </summary>
		private const int MAXLEVELS = 200;
		/// <summary>
		/// Depth limit for sGetHTMLPlain. It is also the total width used to compute the text
		/// cell's COLSPAN.
		/// </summary>
		private const int MAXLEVELSPLAIN = 30;
		
		/// <summary>
		/// Written as the wfTreeDataPage attribute by both render methods.
		/// </summary>
		public string sTreeDataPage;
		public string sUserData;
		/// <summary>
		/// Raw attribute text inserted into the TABLE tag. sGetHTML fills it with a max-height
		/// style when it is empty on the browsers detected there, and the value stays set on this
		/// instance afterwards.
		/// </summary>
		public string sStyles;
		public bool bInsertNotUniqueNodes;
		/// <summary>
		/// Tree-wide context menu name used by sGetHTML for nodes whose own sContextMenu is empty.
		/// It is appended to mOpenContextMenu to form the called function name.
		/// </summary>
		public string sContextMenu;
		/// <summary>
		/// Each drag flag adds a wf attribute on the table in sGetHTML. Source and target also add
		/// per-row drag handlers.
		/// </summary>
		public bool bDragDropSource;
		public bool bDragDropTarget;
		public bool bDragDropCopyTarget;
		
		/// <summary>
		/// Only sGetHTML emits this flag.
		/// </summary>
		public bool bHighFirstLevel;
		
		internal dorrador.Sys.Data.ClientInfo moClientInfo;
		/// <summary>
		/// Prefix of every generated element id, so several trees on one page get distinct ids.
		/// </summary>
		private string msID;
		private AspTreeViewNodes moNodes;
		
		private bool mbDrawLines;
		private bool mbNoSelectMode;
		private bool mbNoUnderline;
		
		/// <summary>
		/// Created on first access with no parent node, so callers never get null here.
		/// </summary>
		public AspTreeViewNodes Nodes
		{
			get
			{
				if (moNodes == null)
					moNodes = new AspTreeViewNodes(this, null);
				return moNodes;
			}
		}
		
		/// <summary>
		/// Parses the XML and appends its TreeViewNode elements to Nodes without clearing existing
		/// nodes. On a parse error it logs the parser's reason and returns false. It also returns
		/// false when any node lacks an ID.
		/// </summary>
		public bool bInitFromXml(string sXml)
		{
			bool result = false;
			XmlDocument oXmlDoc = new XmlDocument();
			
			if (!oXmlDoc.loadXML(sXml))
            {
				moClientInfo.LogSysEvent("AspTreeView - Error reading Xml - " + oXmlDoc.parseError.reason);
            }
			else
            {
				result = mbInitFromXml(oXmlDoc.documentElement, Nodes);
            }
			return result;
		}
		
		public bool bSetExpandedNodes(string sIDs)
		{
			return bSetExpandedNodes(sIDs, ";");
		}

        public bool bSetExpandedNodes(string sIDs, string sDelimiter)
        {
            return bSetExpandedNodes(sIDs, sDelimiter, true);
        }
		
		/// <summary>
		/// Splits sIDs on the delimiter and expands each node found by oGetNode; IDs with no match
		/// are skipped. With bWithParentNodes every ancestor is expanded too, so the node shows
		/// when rendered. For "a;b", both a and b plus their ancestors end up expanded. Always
		/// returns true.
		/// </summary>
		public bool bSetExpandedNodes(string sIDs, string sDelimiter, bool bWithParentNodes)
        {
			string[] sSplit = StringFunctions.Split(sIDs, sDelimiter);
			int i;
            AspTreeViewNode oNode;
            int max = BasicFunctions.UBound(sSplit);
            for (i = 0; i <= max; i = checked(i + 1))
            {
				oNode = oGetNode(sSplit[i]);
				if (oNode != null)
				{
					oNode.bExpanded = true;
					if (bWithParentNodes)
						while (oNode.oParent != null)
						{
							oNode = oNode.oParent;
							oNode.bExpanded = true;
						}
				}
            }
			return true;
        }
		
		/// <summary>
		/// Expands every node at every depth. Always returns true.
		/// </summary>
		public bool bExpandedAllNodes()
		{
			mSetExpanded(Nodes, true);
			return true;
		}
		
		public bool bCollapseAllNodes()
		{
			mSetExpanded(Nodes, false);
			return true;
		}
		
		
		public bool bDrawLines
		{
			get
			{
				return mbDrawLines;
			}
			set
			{
				mbDrawLines = value;
			}
		}

		public bool bNoSelectMode
		{
			get
			{
				return mbNoSelectMode;
			}
			set
			{
				mbNoSelectMode = value;
			}
		}

		public bool bNoUnderline
		{
			get
			{
				return mbNoUnderline;
			}
			set
			{
				mbNoUnderline = value;
			}
		}

		/// <summary>
		/// Depth-first search with a case-sensitive ID compare. With duplicate IDs the first one in
		/// pre-order wins, and null is returned when none match.
		/// </summary>
		public AspTreeViewNode oGetNode(string sNodeID)
		{
			return moGetNode(Nodes, sNodeID);
		}

        /// <summary>
        /// Emits the stylesheet and script links and a TABLE tag carrying the tree options as wf
        /// attributes. It then writes one row per node via mGetHTMLNode, starting at level 0 as
        /// visible. The first selected node's ID is written as wfTreeViewPrevSelectedNode.
        /// </summary>
        public string sGetHTML()
		{
			FastString osHTML = new FastString();

			AspTreeViewNode[] oNodeArray = new AspTreeViewNode[(MAXLEVELS + 1)];
			
			osHTML.bAppend("<LINK REL=\"stylesheet\" TYPE=\"text/css\" HREF=\"" + moClientInfo.sWebPageRoot + "/css/wfStyleTreeView.css\">" + StringFunctions.vbCrLf());
			
			osHTML.bAppend("<SCRIPT src=\"" + moClientInfo.sWebPageRoot + "/ie50/js/wfAspTreeView.js\"></SCRIPT>" + StringFunctions.vbCrLf());
			
			osHTML.bAppend("<TABLE id=\"tv" + msID + "\" class=\"clsTreeView\" ");
			
			
			if (bDrawLines)
				osHTML.bAppend(" wfDrawLines=\"-1\" ");
				
			if (this.mbNoSelectMode)
			{
				osHTML.bAppend(" wfNoSelectMode=\"-1\" ");
			}
				
			
			if (bDragDropCopyTarget)
				osHTML.bAppend(" wfDragDropCopyTarget=\"-1\" ");
				
			if (bDragDropTarget)
				osHTML.bAppend(" wfDragDropTarget=\"-1\" ");
				
			if (bDragDropSource)
				osHTML.bAppend(" wfDragDropSource=\"-1\" ");
				
			if (mbNoUnderline)
				osHTML.bAppend(" wfNoUnderline=\"-1\" ");
			
			if (bHighFirstLevel)
				osHTML.bAppend(" wfHighFirstLevel=\"-1\" ");
			
            osHTML.bAppend(" wfTreeDataPage=\"" + sTreeDataPage + "\" ");

            osHTML.bAppend(" wfUserData=\"" + sUserData + "\" ");

			osHTML.bAppend(" wfTreeViewPrevSelectedNode=\"" + sSelectedNode(Nodes) + "\" ");
			
			// ddFF is true for Firefox, newer IE, Edge or newer Safari; each later check runs only
			// while the earlier ones failed. It picks the default style below and turns off the
			// bold rewrite in mGetHTMLNode.
			bool ddFF = default;
			ddFF = dorrador.Sys.Main.Tools.gbIsFireFox(moClientInfo);
            if (!ddFF)
            {
                ddFF = dorrador.Sys.Main.Tools.gbIsIENew(moClientInfo);
                if (!ddFF)
                    ddFF = dorrador.Sys.Main.Tools.gbIsEdge(moClientInfo);

                if (!ddFF)
                    ddFF = dorrador.Sys.Main.Tools.gbIsSafariNew(moClientInfo);
            }

            // The default is stored in sStyles itself, so later calls on this instance keep it.
            if (string.IsNullOrEmpty(sStyles) & ddFF)
				sStyles = " style=\"max-height:100%;\" ";
			
			
			osHTML.bAppend(sStyles);
			
			osHTML.bAppend(" CELLSPACING=\"0\" CELLPADDING=\"0\" >" + StringFunctions.vbCrLf());
			
			
			mGetHTMLNode(osHTML, Nodes, oNodeArray, 0, true, ddFF);
			
			osHTML.bAppend(StringFunctions.vbCrLf() + "</TABLE>" + StringFunctions.vbCrLf());
			
			
			return osHTML.sString;
		}

        /// <summary>
        /// Simpler rendering without the script link, context menus, drag handlers or click
        /// handlers. Hidden subtrees are left out of the markup, and image and text cells carry
        /// markers instead of IMG tags and node text.
        /// </summary>
        public string sGetHTMLPlain()
        {
			FastString osHTML = new FastString();

			AspTreeViewNode[] oNodeArray = new AspTreeViewNode[(MAXLEVELSPLAIN + 1)];
			
			osHTML.bAppend("<LINK REL=\"stylesheet\" TYPE=\"text/css\" HREF=\"" + moClientInfo.sWebPageRoot + "/css/wfStyleTreeView.css\">" + StringFunctions.vbCrLf());
			
			osHTML.bAppend("<TABLE id=\"tv" + msID + "\" class=\"clsTreeView\" ");
			
			if (bDrawLines)
				osHTML.bAppend(" wfDrawLines=\"-1\" ");
			if (mbNoSelectMode)
				osHTML.bAppend(" wfNoSelectMode=\"-1\" ");
				
			osHTML.bAppend(" wfTreeDataPage=\"" + sTreeDataPage + "\" ");

            osHTML.bAppend(" wfUserData=\"" + sUserData + "\" ");

			osHTML.bAppend(sStyles);
			
			osHTML.bAppend(" CELLSPACING=\"0\" CELLPADDING=\"0\" WIDTH=\"100%\" border=0 >" + StringFunctions.vbCrLf());
			
			
			
			mGetHTMLNodePlain(osHTML, Nodes, oNodeArray, 0, true);
			
			osHTML.bAppend(StringFunctions.vbCrLf() + "</TABLE>" + StringFunctions.vbCrLf());
			
			
			return osHTML.sString;
		}

        /// <summary>
        /// Renumbers every node in pre-order by appending a running counter to its ID; see
        /// mbCreateAutoIDs.
        /// </summary>
        public bool bCreateAutoIDs()
		{
            AspTreeViewNodes oNodes = Nodes;
            int lNode = 0;
			return mbCreateAutoIDs(oNodes, ref lNode);
		}

        /// <summary>
        /// Depth-first pre-order search returning the ID of the first node with bSelected set, or
        /// an empty string when none is selected. A selected child is found even under a collapsed
        /// or delay-loaded parent.
        /// </summary>
        public string sSelectedNode(AspTreeViewNodes oNodes)
		{
			foreach (AspTreeViewNode oNode in oNodes)
			{
				if (oNode.bSelected)
				{
					return oNode.sID;
				}
				if (oNode.Nodes.lCount > 0)
				{
					string sStr = sSelectedNode(oNode.Nodes);
					if (!string.IsNullOrEmpty(sStr))
					{
						return sStr;
					}
				}
			}
			return "";
		}
		
		/// <summary>
		/// Writes one TR per node in oNodes and recurses into children. oNodeArray[n] holds the
		/// ancestor at level n, so indent columns can tell whether that ancestor has later
		/// siblings. bVisible picks the shown or hidden row class and comes from the direct
		/// parent's bExpanded. Children of delay-loaded nodes are not rendered.
		/// </summary>
		private void mGetHTMLNode(FastString osHTML, AspTreeViewNodes oNodes, AspTreeViewNode[] oNodeArray, int lLevel, bool bVisible, bool bFF)
		{
			AspTreeViewNode oNode;
			int l;
			string sStr;
			string sStr1;
			string sStr2;
			string sStr3;
			bool bIsIE = dorrador.Sys.Main.Tools.gbIsIE(moClientInfo);
			
			int getUIVersion = dorrador.Sys.Main.Tools.glGetUIVersion(moClientInfo);
			
			
			// Stops at MAXLEVELS so oNodeArray indexes stay in bounds; deeper nodes are dropped
			// without a message.
			if (!(lLevel < MAXLEVELS))
			{
				return;
			}
			foreach (AspTreeViewNode oNode1 in oNodes)
            {
				oNode = oNode1;
				osHTML.bAppend(StringFunctions.vbCrLf());
				osHTML.bAppend("<TR id=\"tv" + msID + "_tr" + oNode.sID + "\" wfNodeID=\"" + oNode.sID + "\" ");
				if (oNode.oParent == null)
				{
					osHTML.bAppend(" wfNodeParentID=\"\" ");
				}
				else
				{
					osHTML.bAppend(" wfNodeParentID=\"" + oNode.oParent.sID + "\" ");
				}
				if (bVisible)
				{
					osHTML.bAppend(" class=\"clsTreeNode\" ");
				}
				else
				{
					osHTML.bAppend(" class=\"clsTreeNodeHide\" ");
				}
				
				// A delay-loaded expandable node is forced collapsed, and this changes the node
				// itself.
				if (oNode.bCanHaveChilds)
				{
					osHTML.bAppend(" wfExpandable=\"-1\" ");
					if (oNode.bLoadDelayed)
					{
						osHTML.bAppend(" wfLoadDelayed=\"-1\" ");
						oNode.bExpanded = false;
					}
				}
				
				if (oNode.bExpanded)
				{
					osHTML.bAppend(" wfExpanded=\"-1\" ");
				}
				
				if (!string.IsNullOrEmpty(oNode.sData))
					osHTML.bAppend(" wfNodeData=\"" + oNode.sData + "\" ");
                // The node's own menu overrides the tree-wide one. With neither set, no context
                // handler is written.
                if (!string.IsNullOrEmpty(oNode.sContextMenu))
				{
					sStr = oNode.sContextMenu;
				}
				else
				{
					sStr = sContextMenu;
				}
				if (!string.IsNullOrEmpty(sStr))
				{
					sStr = " oncontextmenu=' wfTreeNodeTextClick(\"" + msID + "\",\"" + oNode.sID + "\");  mOpenContextMenu" + sStr + "(\"" + oNode.sID + "\");  event.cancelBubble=true;return(false);'";
					osHTML.bAppend(sStr);
				}
				
				osHTML.bAppend(" wfLevel=\"" + Conversions.ToString(lLevel) + "\" ");
				
				string dd = "";
				if (bDragDropSource)
				{
					dd = dd + " ondragstart='wfTreeViewDragStart(\"" + msID + "\",\"" + oNode.sID + "\");'";
					dd = dd + " onmousedown='wfTreeViewMouseDown(\"" + msID + "\",\"" + oNode.sID + "\");'";
				}
				
				if (bDragDropTarget)
				{
					dd = dd + " ondragenter='wfTreeViewDragEnter(\"" + msID + "\",\"" + oNode.sID + "\");'";
					dd = dd + " ondragover='wfTreeViewDragOver(\"" + msID + "\",\"" + oNode.sID + "\");'";
					dd = dd + " ondrop='wfTreeViewDrop(\"" + msID + "\",\"" + oNode.sID + "\");'";
				}
				
				osHTML.bAppend(dd);
				
				
				osHTML.bAppend(" >");
				
				osHTML.bAppend("<TD align=\"left\">");
				
				if (bIsIE)
                {
					osHTML.bAppend("<DIV NOWRAP style=\"height:20px;overflow-y:hidden;white-space:nowrap;\">");
                }
				else
                {
					osHTML.bAppend("<DIV style=\"white-space:nowrap;height:20px;overflow-y:hidden;overflow-x:hidden;\">");
                }
				
				int loopTo = lLevel;
				for (l = 1; l <= loopTo; l = checked(l + 1))
				{
					sStr = "";
					sStr1 = "";
					sStr2 = "tv" + msID + "_iml" + Conversions.ToString(l) + "_" + oNode.sID;
					if (mbDrawLines)
					{
						if (l < lLevel)
						{
							if (oNodeArray[l].bHasSuccessor)
							{
								sStr = "I";
							}
							
						}
						else
						{
							if (oNode.bHasSuccessor)
							{
								sStr = "T";
							}
							else
							{
								sStr = "L";
							}
							
							if (oNode.bCanHaveChilds)
							{
								sStr1 = "onclick=\"wfTreeNodeExpandImageClick('" + msID + "','" + oNode.sID + "')\" ";
								if (oNode.bExpanded)
									sStr = sStr + "Minus";
								else
									sStr = sStr + "Plus";
							}
							
							sStr2 = "tv" + msID + "_imt" + oNode.sID;
						}
						
						osHTML.bAppend("<SPAN " + sStr1 + " style=\"width:20px;display:inline-block;\" >");
						
						if (sStr == "")
							sStr = "empty";
						sStr = moClientInfo.sWebPageRoot + "/images/treeview/" + sStr + ".gif";
						
						osHTML.bAppend("<IMG id=\"" + sStr2 + "\" src=\"");
						osHTML.bAppend(sStr);
						osHTML.bAppend("\" />");
					}
					else
					{
						osHTML.bAppend("<SPAN  style=\"width:20px;display:inline-block;\" >");
					}
					osHTML.bAppend("</SPAN>");
				}
				
				
				// Fills missing images with defaults that are written back into the node. Below UI
				// version 60 it uses GIF icons; otherwise it uses SVG chevrons and no image for
				// leaves. The defaults stay for later renders.
				if (string.IsNullOrEmpty(oNode.sImage))
					if (!oNode.bCanHaveChilds)
						if (getUIVersion < 60)
							oNode.sImage = "item.gif";
						else
							oNode.sImage = "";
					else
						if (getUIVersion < 60)
							oNode.sImage = "folder.gif";
						else
							oNode.sImage = "chevron-right.svg";
				
				if (string.IsNullOrEmpty(oNode.sExpandedImage))
					if (getUIVersion < 60)
						oNode.sExpandedImage = "folderopen.gif";
					else
						oNode.sExpandedImage = "chevron-down.svg";
				
				if (oNode.bCanHaveChilds)
					osHTML.bAppend("<SPAN onclick=\"wfTreeNodeExpandImageClick('" + msID + "','" + oNode.sID + "')\"  style=\"display:inline;\" >");
				else
					osHTML.bAppend("<SPAN style=\"display:inline;\" >");
				
				// Expandable nodes show sExpandedImage when expanded. Names without a slash are
				// resolved under the tree image folder, and both image names are also emitted as
				// wfImage and wfExpandedImage.
				sStr = "";
				if (!oNode.bCanHaveChilds)
					sStr = oNode.sImage;
				else if (oNode.bExpanded)
					sStr = oNode.sExpandedImage;
				else
					sStr = oNode.sImage;
				if (!string.IsNullOrEmpty(sStr))
				{
					if (StringFunctions.InStr(1, sStr, "/", true) == 0)
						sStr = moClientInfo.sWebPageRoot + "/images/treeview/" + sStr;
					osHTML.bAppend("<IMG id=\"tv" + msID + "_img" + oNode.sID + "\" class=\"clsTreeViewItemImg\" src=\"");
					osHTML.bAppend(sStr);
					osHTML.bAppend("\" wfImage=\"");
					if (StringFunctions.InStr(1, oNode.sImage, "/", true) == 0)
						osHTML.bAppend(moClientInfo.sWebPageRoot + "/images/treeview/");
					osHTML.bAppend(oNode.sImage + "\" wfExpandedImage=\"");
					if (StringFunctions.InStr(1, oNode.sExpandedImage, "/", true) == 0)
						osHTML.bAppend(moClientInfo.sWebPageRoot + "/images/treeview/");
					osHTML.bAppend(oNode.sExpandedImage + "\" ");
					osHTML.bAppend(" style=\"display:inline;\" />");
				}
				
				osHTML.bAppend("</SPAN>");
				
				
				
				osHTML.bAppend("<SPAN id=\"tv" + msID + "_td" + oNode.sID + "\" ");
				if (oNode.bSelected)
					osHTML.bAppend("class=\"clsTreeNodeSel\" ");
				else
					osHTML.bAppend("class=\"clsTreeNode\" ");
				
				osHTML.bAppend(" onclick=\"wfTreeNodeTextClick('" + msID + "','" + oNode.sID + "')\" ");
				osHTML.bAppend(" ondblclick=\"wfTreeNodeTextDblClick('" + msID + "','" + oNode.sID + "')\" ");
				
				if (mbNoUnderline == false)
				{
					osHTML.bAppend(" onmouseover=\"this.style.textDecoration = 'underline';\" ");
					osHTML.bAppend(" onmouseout=\"this.style.textDecoration = '';\" ");
				}
				
				
				
				sStr3 = oNode.sText;
				
				// Rewrites div tags in the node text to span, because the text is written inside a
				// SPAN.
				sStr3 = StringFunctions.Replace(sStr3, "<div", "<span", false);
				sStr3 = StringFunctions.Replace(sStr3, "</div", "</span", false);
				
				// On browsers not matched by ddFF, text starting with <b> in any case gets a bold
				// style, and the b tags are stripped from the text.
				if (!bFF)
					if (Operators.CompareString(StringFunctions.LCase(StringFunctions.Left(sStr3, 3)), "<b>", false) == 0)
					{
						osHTML.bAppend(" style=\"font-weight:bold\" ");
						sStr3 = StringFunctions.Replace(sStr3, "<b>", "", false);
						sStr3 = StringFunctions.Replace(sStr3, "</b>", "", false);
					}
				
				osHTML.bAppend(" >" + sStr3 + "</SPAN>");
				osHTML.bAppend("</DIV>");
				osHTML.bAppend("</TD>");
				
				
				osHTML.bAppend("</TR>");
				
				
				// The current node is stored as the ancestor for the next level before recursing.
				// Its children are visible only when this node is expanded.
				if (oNode.Nodes.lCount > 0 & !oNode.bLoadDelayed)
				{
					oNodeArray[lLevel] = oNode;
					mGetHTMLNode(osHTML, oNode.Nodes, oNodeArray, checked(lLevel + 1), oNode.bExpanded, bFF);
				}
			}
		}

        private AspTreeViewNode moGetNode(AspTreeViewNodes oNodes, string sNodeID)
		{
			foreach (AspTreeViewNode oNode in oNodes)
			{
				if (Operators.CompareString(oNode.sID, sNodeID, false) == 0)
				{
					return oNode;
				}
				if (oNode.Nodes.lCount > 0)
				{
					AspTreeViewNode oTmpNode = moGetNode(oNode.Nodes, sNodeID);
					if (oTmpNode != null)
					{
						return oTmpNode;
					}
				}
			}
			return null;
		}
		
		/// <summary>
		/// Reads each direct TreeViewNode child element. A missing ID logs an error and returns
		/// false, leaving nodes already added in place. Text, Data, Image, ExpandedImage and
		/// ContextMenu default to an empty string. Expanded, Selected, CanHaveChilds and
		/// LoadDelayed are true only when their text is exactly "-1".
		/// </summary>
		private bool mbInitFromXml(XmlNode oParentXmlNode, AspTreeViewNodes oTreeNodes)
		{
			bool result = false;
			XmlNode oXmlNode;
			AspTreeViewNode oTreeNode;
			XmlNode oXmlSubNode;
			string sID;
			string sText;
			string sData;
			string sImage;
			string sExpandedImage;
			bool bExpanded;
			bool bSelected;
			bool bCanHaveChilds;
			bool bLoadDelayed;
			string sContextMenu;
			foreach (XmlNode oXmlNode1 in oParentXmlNode.selectNodes("TreeViewNode"))
            {
				oXmlNode = oXmlNode1;
				oXmlSubNode = oXmlNode.selectSingleNode("ID");
				if (oXmlSubNode == null)
				{
					moClientInfo.LogSysEvent("AspTreeView - Error in Xml - Node without ID");
					return result;
				}
				sID = oXmlSubNode.text;
				sText = "";
				oXmlSubNode = oXmlNode.selectSingleNode("Text");
				if (oXmlSubNode != null)
                {
					sText = oXmlSubNode.text;
                }
				sData = "";
				oXmlSubNode = oXmlNode.selectSingleNode("Data");
				if (oXmlSubNode != null)
                {
					sData = oXmlSubNode.text;
                }
				sImage = "";
				oXmlSubNode = oXmlNode.selectSingleNode("Image");
				if (oXmlSubNode != null)
                {
					sImage = oXmlSubNode.text;
                }
				sExpandedImage = "";
				oXmlSubNode = oXmlNode.selectSingleNode("ExpandedImage");
				if (oXmlSubNode != null)
                {
					sExpandedImage = oXmlSubNode.text;
                }
				bExpanded = false;
				oXmlSubNode = oXmlNode.selectSingleNode("Expanded");
				if (oXmlSubNode != null)
					if (Operators.CompareString(oXmlSubNode.text, "-1", false) == 0)
						bExpanded = true;
				bSelected = false;
				oXmlSubNode = oXmlNode.selectSingleNode("Selected");
				if (oXmlSubNode != null)
					if (Operators.CompareString(oXmlSubNode.text, "-1", false) == 0)
						bSelected = true;
				bCanHaveChilds = false;
				oXmlSubNode = oXmlNode.selectSingleNode("CanHaveChilds");
				if (oXmlSubNode != null)
					if (Operators.CompareString(oXmlSubNode.text, "-1", false) == 0)
						bCanHaveChilds = true;
				
				bLoadDelayed = false;
				oXmlSubNode = oXmlNode.selectSingleNode("LoadDelayed");
				if (oXmlSubNode != null)
					if (Operators.CompareString(oXmlSubNode.text, "-1", false) == 0)
						bLoadDelayed = true;
				
				sContextMenu = "";
				oXmlSubNode = oXmlNode.selectSingleNode("ContextMenu");
				if (oXmlSubNode != null)
					sContextMenu = oXmlSubNode.text;
                oTreeNode = new AspTreeViewNode(sID, sText, bCanHaveChilds, bLoadDelayed)
                {
                    sData = sData,
                    sImage = sImage,
                    sExpandedImage = sExpandedImage,
                    bExpanded = bExpanded,
                    bSelected = bSelected,
                    sContextMenu = sContextMenu
                };

                oTreeNodes.Add(oTreeNode, -1);
				// Having child elements makes the node expandable even without CanHaveChilds. For
				// a delay-loaded node the child elements are not read. A failure in a child level
				// makes this call return false too.
				if (oXmlNode.selectNodes("TreeViewNode").length > 0)
				{
					oTreeNode.mbCanHaveChilds = true;
					if (!bLoadDelayed)
						if (!mbInitFromXml(oXmlNode, oTreeNode.Nodes))
							return result;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Sets bExpanded on every node in the subtree, including nodes that have no children.
		/// </summary>
		public void mSetExpanded(AspTreeViewNodes oNodes, bool bExpanded)
		{
			AspTreeViewNode oNode;
			foreach (AspTreeViewNode oNode1 in oNodes)
            {
				oNode = oNode1;
				oNode.bExpanded = bExpanded;
				mSetExpanded(oNode.Nodes, bExpanded);
			}
		}
		
		/// <summary>
		/// Pre-order numbering shared through lNode. With root A holding child B, followed by root
		/// C, the IDs become A;1, B;2 and C;3. Each call appends to the current ID, so running
		/// bCreateAutoIDs twice gives A;1;1.
		/// </summary>
		private bool mbCreateAutoIDs(AspTreeViewNodes oNodes, ref int lNode)
		{
			if (Nodes == null)
				return true;
			foreach (AspTreeViewNode oNode in oNodes)
			{
				lNode = checked(lNode + 1);
				oNode.msID = oNode.sID + ";" + Conversions.ToString(lNode);
				mbCreateAutoIDs(oNode.Nodes, ref lNode);
			}
			return true;
		}
		
		/// <summary>
		/// Like mGetHTMLNode, but only visible rows are written; a hidden node's subtree is marked
		/// collapsed instead. Image URLs and node text are wrapped in $StartImage$/$EndImage$ and
		/// $StartText$/$EndText$ markers, with node ID and value separated by @;@. Each indent
		/// column is a TD rather than a SPAN.
		/// </summary>
		private void mGetHTMLNodePlain(FastString osHTML, AspTreeViewNodes oNodes, AspTreeViewNode[] oNodeArray, int lLevel, bool bVisible)
		{
			AspTreeViewNode oNode;
			int l;
			string sStr;
			string sStr1;
			
			int getUIVersion = dorrador.Sys.Main.Tools.glGetUIVersion(moClientInfo);
			
			
			
			
			if (!(lLevel < MAXLEVELSPLAIN))
			{
				return;
			}
			// COLSPAN of the text cell. With lLevel indent cells and one image cell, each row
			// spans MAXLEVELSPLAIN + 1 columns: 31 at level 0 (0 + 1 + 30) and at level 4 (4 + 1 +
			// 26).
			int k = MAXLEVELSPLAIN - lLevel;
			foreach (AspTreeViewNode oNode1 in oNodes)
            {
				oNode = oNode1;
				if (bVisible)
				{
					osHTML.bAppend(StringFunctions.vbCrLf());
					osHTML.bAppend("<TR id=\"tv" + msID + "_tr" + oNode.sID + "\" wfNodeID=\"" + oNode.sID + "\" ");
					if (oNode.oParent == null)
					{
						osHTML.bAppend(" wfNodeParentID=\"\" ");
					}
					else
					{
						osHTML.bAppend(" wfNodeParentID=\"" + oNode.oParent.sID + "\" ");
					}
					if (bVisible)
					{
						osHTML.bAppend(" class=\"clsTreeNode\" ");
					}
					else
					{
						osHTML.bAppend(" class=\"clsTreeNodeHide\" ");
					}
					
					if (oNode.bCanHaveChilds)
					{
						osHTML.bAppend(" wfExpandable=\"-1\" ");
						if (oNode.bLoadDelayed)
						{
							osHTML.bAppend(" wfLoadDelayed=\"-1\" ");
							oNode.bExpanded = false;
						}
					}
					
					if (oNode.bExpanded)
					{
						osHTML.bAppend(" wfExpanded=\"-1\" ");
					}
					
					if (!string.IsNullOrEmpty(oNode.sData))
						osHTML.bAppend(" wfNodeData=\"" + oNode.sData + "\" ");
					
					osHTML.bAppend(" wfLevel=\"" + Conversions.ToString(lLevel) + "\" ");
					osHTML.bAppend(" >");
					
					int loopTo = lLevel;
					for (l = 1; l <= loopTo; l = checked(l + 1))
					{
						sStr = "";
						sStr1 = "";
						if (mbDrawLines)
						{
							if (l < lLevel)
							{
								if (oNodeArray[l].bHasSuccessor)
								{
									sStr = "I";
								}
								
							}
							else
							{
								if (oNode.bHasSuccessor)
								{
									sStr = "T";
								}
								else
								{
									sStr = "L";
								}
								
								if (oNode.bCanHaveChilds)
									if (oNode.bExpanded)
										sStr = sStr + "Minus";
									else
										sStr = sStr + "Plus";
							}
							
							osHTML.bAppend("<TD width=\"20px\" " + sStr1 + " >");
							
							if (sStr == "")
								sStr = "empty";
							sStr = moClientInfo.sWebPageRoot + "/images/treeview/" + sStr + ".gif";
							
							osHTML.bAppend("$StartImage$" + oNode.sID + "@;@" + sStr + "$EndImage$");
						}
						else
						{
							osHTML.bAppend("<TD>");
						}
						osHTML.bAppend("</TD>");
					}
					
					
					if (string.IsNullOrEmpty(oNode.sImage))
						if (!oNode.bCanHaveChilds)
							if (getUIVersion < 60)
								oNode.sImage = "item.gif";
							else
								oNode.sImage = "";
						else
							if (getUIVersion < 60)
								oNode.sImage = "folder.gif";
							else
								oNode.sImage = "chevron-right.svg";
					
					if (string.IsNullOrEmpty(oNode.sExpandedImage))
						if (getUIVersion < 60)
							oNode.sExpandedImage = "folderopen.gif";
						else
							oNode.sExpandedImage = "chevron-down.svg";
					
					osHTML.bAppend("<TD width=\"20px\" >");
					
					sStr = "";
					if (!oNode.bCanHaveChilds)
						sStr = oNode.sImage;
					else if (oNode.bExpanded)
						sStr = oNode.sExpandedImage;
					else
						sStr = oNode.sImage;
					if (!string.IsNullOrEmpty(sStr))
						if (StringFunctions.InStr(1, sStr, "/", true) == 0)
							sStr = moClientInfo.sWebPageRoot + "/images/treeview/" + sStr;
					// Written even when no image is set, in which case the URL between the markers
					// is empty.
					osHTML.bAppend("$StartImage$" + oNode.sID + "@;@" + sStr + "$EndImage$");
					
					osHTML.bAppend("</TD>");
					
					
					
					osHTML.bAppend("<TD id=\"tv" + msID + "_td" + oNode.sID + "\" ");
					if (oNode.bSelected)
						osHTML.bAppend("class=\"clsTreeNodeSel\" ");
					else
						osHTML.bAppend("class=\"clsTreeNode\" ");
					
					osHTML.bAppend("COLSPAN = \"" + Conversions.ToString(k) + "\" >$StartText$" + oNode.sID + "@;@" + oNode.sText + "$EndText$</TD>");
					    
					
					osHTML.bAppend("</TR>");
					
					
					if (oNode.Nodes.lCount > 0 & !oNode.bLoadDelayed)
					{
						oNodeArray[lLevel] = oNode;
						
						mGetHTMLNodePlain(osHTML, oNode.Nodes, oNodeArray, checked(lLevel + 1), oNode.bExpanded);
					}
				}
				else
				{
					mSetExpanded(oNode.Nodes, false);
				}
			}
		}
		
		/// <summary>
		/// oClientInfo is used by both render methods and by XML loading for logging. sID prefixes
		/// all element ids.
		/// </summary>
		public AspTreeView(ClientInfo oClientInfo, string sID)
		{
			msID = sID;
			moClientInfo = oClientInfo;
		}
	}
}
