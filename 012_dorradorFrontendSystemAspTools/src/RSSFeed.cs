/*
 * Downloads a feed document and turns it into an RSSFeedItems list. bInit must run first: it
 * fetches the text, parses it, and collects item elements found directly under the root and then
 * those under the first channel child, reading their title, description and link texts. oItems
 * returns an empty list when bInit was never called or stopped before parsing.
 */
using System.Collections;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Xml;

namespace dorrador.FrontendSystem.AspTools
{
	public class RSSFeed
	{

    private RSSFeedItems moItems;

    public bool bInit(Sys.Data.ClientInfo oClientInfo, string sServer)
    {
      System.Collections.IEnumerator colNodes;
      System.Collections.IEnumerator colNodes2;
      string sResult;
      Sys.Xml.XmlDocument oFeed = new Sys.Xml.XmlDocument();

      // Cleared first so a failed reload leaves no items from an earlier call; oItems then hands
      // back a fresh empty list.
      moItems = null;
      sResult = Sys.Tools.BasicFunctions.gsWebRequest(sServer, 0, "", "ISO-8859-1");
      // An empty response counts as failure, just like text that will not load as XML.
      if (Operators.CompareString(sResult, "", false) == 0)
        return false;
      if (!oFeed.loadXML(sResult))
        return false;
      moItems = new RSSFeedItems();
      Sys.Xml.XmlNode oCurRoot = oFeed.documentElement;

      Sys.Xml.XmlNode oCurNode;
      Sys.Xml.XmlNode oCurSubNode;
      RSSFeedItem oNewItem;
      // first start with items directly below the root ( eg Heise News )
      colNodes = oCurRoot.childNodes().GetEnumerator();
      while (colNodes.MoveNext())
      {
        oCurNode = (Sys.Xml.XmlNode)colNodes.Current;
        if (Operators.CompareString(oCurNode.nodeName, "item", false) == 0)
        {
          oNewItem = new RSSFeedItem();
          colNodes2 = oCurNode.childNodes().GetEnumerator();
          while (colNodes2.MoveNext())
          {
            oCurSubNode = (Sys.Xml.XmlNode)colNodes2.Current;
            {
              string withBlock = oCurSubNode.nodeName;
              // Names are compared case-sensitively; other child elements are ignored, and fields
              // with no matching child stay null.
              if (Operators.CompareString(withBlock, "title", false) == 0)
                oNewItem.sTitle = oCurSubNode.text;
              else if (Operators.CompareString(withBlock, "description", false) == 0)
                oNewItem.sDesc = oCurSubNode.text;
              else if (Operators.CompareString(withBlock, "link", false) == 0)
                oNewItem.sLink = oCurSubNode.text;
             }
          }
          moItems.bAddItem(oNewItem);
        }
      }
      // second try items below the channel node
      colNodes = oCurRoot.childNodes().GetEnumerator();
      // Only the first channel child is used; if none is found, oCurRoot remains the document
      // element.
      while (colNodes.MoveNext())
      {
        oCurNode = (Sys.Xml.XmlNode)colNodes.Current;
        if (Operators.CompareString(oCurNode.nodeName, "channel", false) == 0)
        {
          oCurRoot = oCurNode;
          break;
        }
      }
      colNodes = oCurRoot.childNodes().GetEnumerator();
      while (colNodes.MoveNext())
      {
        oCurNode = (Sys.Xml.XmlNode)colNodes.Current;
        if (Operators.CompareString(oCurNode.nodeName, "item", false) == 0)
        {
          oNewItem = new RSSFeedItem();
          colNodes2 = oCurNode.childNodes().GetEnumerator();
          while (colNodes2.MoveNext())
          {
            oCurSubNode = (Sys.Xml.XmlNode)colNodes2.Current;
            {
              string withBlock1 = oCurSubNode.nodeName;
              if (Operators.CompareString(withBlock1, "title", false) == 0)
                oNewItem.sTitle = oCurSubNode.text;
              else if (Operators.CompareString(withBlock1, "description", false) == 0)
                oNewItem.sDesc = oCurSubNode.text;
              else if (Operators.CompareString(withBlock1, "link", false) == 0)
                oNewItem.sLink = oCurSubNode.text;
            }
          }
          moItems.bAddItem(oNewItem);
        }
      }

      // True means the feed loaded and parsed, even if no items were found.
      return true;
    }

    public RSSFeedItems oItems
    {
      get
      {
        if (moItems is null)
          moItems = new RSSFeedItems();
        return moItems;
      }
    }
  }
}
