namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    /// <summary>Order of the texts of a text menu (property TextOrder): newest first, oldest first, by title.</summary>
    public enum wfWPMenuTextOrders { TextDate = 0, TextDateASC = 1, TextDesc = 2 }
}
