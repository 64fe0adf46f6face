using System;
using System.Windows.Forms;

namespace MDXUtilityToolkit
{
    public static class Utility
    {
        private static bool refWarningShown;

        /// <summary>
        /// Warns once per run that the slow reference device is used, when the framework shows
        /// its messages in boxes.
        /// </summary>
        public static void DisplaySwitchingToRefWarning(MDXFramework framework, string title)
        {
            if (refWarningShown || !framework.IsShowingMsgBoxOnError)
                return;
            refWarningShown = true;
            MessageBox.Show("No hardware device accepts the settings, so the reference device is used: " +
                "it renders in software and is very slow.", title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
