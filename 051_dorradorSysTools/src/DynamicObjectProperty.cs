/*
 * Holds one name/value pair; DynamicObject keeps each instance in both its list and its name
 * index, so a change to the value shows in both.
 */
namespace dorrador.Sys.Tools
{
    /// <summary>One named value of a DynamicObject.</summary>
    public class DynamicObjectProperty
    {
        public string sName;
        public object vntValue;

        public DynamicObjectProperty(string sName, object vntValue)
        {
            this.sName = sName;
            this.vntValue = vntValue;
        }
    }
}
