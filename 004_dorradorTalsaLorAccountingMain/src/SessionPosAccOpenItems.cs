/*
 * Declares SessionPosAccOpenItems, which adds nothing to SessionPosOpenItems.
 */
namespace dorrador.TalsaLor.Accounting.Main
{
  public class SessionPosAccOpenItems : SessionPosOpenItems
  {
  }
}
