// Stand-in for Rg.Plugins.Popup (not served here): a popup page and the popup stack that the
// platform head shows on top of the current page.
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Rg.Plugins.Popup.Pages;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
    }
}

namespace Rg.Plugins.Popup.Services
{
    public class PopupNavigation
    {
        public static PopupNavigation Instance { get; } = new PopupNavigation();

        private readonly List<PopupPage> stack = new List<PopupPage>();

        public IReadOnlyList<PopupPage> PopupStack => stack;

        public Task PushAsync(PopupPage page, bool animate = true)
        {
            page.Parent = Application.Current;
            stack.Add(page);
            ((IPageController)page).SendAppearing();
            return Task.CompletedTask;
        }

        /// <summary>Closes the top popup; with no popup open, this is an error.</summary>
        public Task PopAsync(bool animate = true)
        {
            if (stack.Count == 0)
                throw new System.IndexOutOfRangeException("There is no popup to close.");
            Remove(stack[stack.Count - 1]);
            return Task.CompletedTask;
        }

        public Task PopAllAsync(bool animate = true)
        {
            while (stack.Count > 0)
                Remove(stack[stack.Count - 1]);
            return Task.CompletedTask;
        }

        private void Remove(PopupPage page)
        {
            stack.Remove(page);
            ((IPageController)page).SendDisappearing();
            page.Parent = null;
        }
    }
}
