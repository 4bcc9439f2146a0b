namespace SyreRia.UI.Common {
    /// <summary>
    /// Unknown is 0 and the default, distinct from TalsavikUnknownSite.
    /// </summary>
    public enum Location {
        Unknown,
        TalsavikMainSite,
        TalsavikOtherSite,
        TalsavikUnknownSite,
        NonTalsavikSite
    }
}
