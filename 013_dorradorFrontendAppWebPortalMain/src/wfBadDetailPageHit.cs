namespace dorrador.FrontendApp.WebPortal.Main
{
    /// <summary>Action of a detail page called without its key (tdWPPages.BadDetailCallAction); other values redirect permanently.</summary>
    public enum wfBadDetailPageHit { wfBDPHNotFoundPage = 2 }
}
