/*
 * Contract for showing an example configuration through a supplied IViewManager.
 */
using Resto.Front.Api.UI;

namespace Plugin.App.Interfaces
{
    public interface IViewService
    {
        void ShowExampleConfiguration(IViewManager viewManager);
    }
}
