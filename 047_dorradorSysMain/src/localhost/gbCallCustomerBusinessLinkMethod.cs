namespace dorrador.Sys.Main.localhost
{

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void gbCallCustomerBusinessLinkMethodCompletedEventHandler(object sender, gbCallCustomerBusinessLinkMethodCompletedEventArgs e);

}
