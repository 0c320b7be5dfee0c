/*
 * Holds the title, description and link text of one feed item; fields that are never set stay
 * null.
 */
namespace dorrador.FrontendSystem.AspTools
{
	public class RSSFeedItem
	{
    public string sTitle;
    public string sDesc;
    public string sLink;
  }
}
