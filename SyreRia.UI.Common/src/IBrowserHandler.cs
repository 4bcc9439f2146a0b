/*
 * Contract for opening and closing browser windows, each matched by the integer id that both
 * methods take.
 */
namespace SyreRia.UI.Common {
    public interface IBrowserHandler {
        void OpenBrowser(int web_browser_id, string title, int width, int height, string url, bool close, bool external);
        void CloseBrowser(int web_browser_id);
    }
}
