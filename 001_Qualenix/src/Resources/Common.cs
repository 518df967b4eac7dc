using System;

namespace Qualenix.Resources
{
    /// <summary>
    /// Handlers shared by the pages.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// Called when the current tab of the main page changes; null until a page sets it.
        /// </summary>
        public static EventHandler LastPanelCurrentPageChanged;
    }
}
