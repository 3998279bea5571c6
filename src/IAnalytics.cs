/*
 * Sink for screen views, events, errors and the current tenant id.
 */
namespace GaldaLin.TouchApp.Viewer
{
    public interface IAnalytics
    {
        void SendScreenView(string name);
        void SendEvent(string category, string action, string label = null, long? value = null);
        void SendError(string text, bool fatal);
        void SetTenant(int id);
    }
}
