/*
 * Builds the device-settings page on a Dialog: a display-mode combo box, a back-buffer-size combo
 * box, and OK and Cancel buttons. Refresh loads both combo boxes from the framework's present
 * parameters and the adapter's display modes. OnResetDevice stretches the background over the new
 * back buffer, centres the page and calls Refresh again. Both buttons set the framework's
 * RenderPage back to Default. OK also calls ChangeDevice, but only when a choice differs from the
 * current parameters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace MDXUtilityToolkit
{
    /// <summary>
    /// The device-settings page (F2): windowed or full screen, and the back-buffer size among the
    /// adapter's display modes. OK resets the device when something changed; Cancel leaves it.
    /// </summary>
    public class DeviceSettingsDialog
    {
        /// <summary>
        /// The shared framework: this page reads its DeviceSettings and writes its RenderPage.
        /// </summary>
        private MDXFramework framework;
        private Dialog dialog;
        private ComboBox windowedComboBox;
        private ComboBox sizeComboBox;

        public DeviceSettingsDialog(MDXFramework framework)
        {
            this.framework = framework;
            this.dialog = new Dialog(framework);
            this.dialog.IsUsingKeyboardInput = true;
            // Font slot 1 holds the header's bold face; the Dialog constructor has already filled
            // slot 0.
            this.dialog.SetFont(1, "Arial", 28, FontWeight.Bold);

            StaticText header = this.dialog.AddStatic(-1, "Device Settings", 10, 5, 500, 30);
            header[0].FontIndex = 1;
            header[0].textFormat = DrawTextFormat.None;

            this.dialog.AddStatic(-1, "Display", 40, 60, 120, 23);
            this.windowedComboBox = this.dialog.AddComboBox(-1, 170, 60, 200, 23);
            // The item data are bools, which OnOkClicked casts back; index 0 is windowed, matching
            // Refresh's SetSelected.
            this.windowedComboBox.AddItem("Windowed", true);
            this.windowedComboBox.AddItem("Full screen", false);

            this.dialog.AddStatic(-1, "Back buffer size", 40, 95, 120, 23);
            this.sizeComboBox = this.dialog.AddComboBox(-1, 170, 95, 200, 23);

            Button okButton = this.dialog.AddButton(-1, "OK", 230, 350, 73, 31);
            // Cancel is the default button, so it gets the keyboard focus when the dialog
            // refreshes.
            Button cancelButton = this.dialog.AddButton(-1, "Cancel", 315, 350, 73, 31, System.Windows.Forms.Keys.None, true);
            okButton.Click += new EventHandler(OnOkClicked);
            cancelButton.Click += new EventHandler(OnCancelClicked);
        }

        /// <summary>
        /// Reloads both choices from the device's settings each time the page is entered.
        /// </summary>
        public void Refresh()
        {
            PresentParameters pp = this.framework.DeviceSettings.presentParams;
            this.windowedComboBox.SetSelected(pp.Windowed ? 0 : 1);

            // Without clearing first, each refresh would append a second copy of every size.
            this.sizeComboBox.Clear();
            List<Size> sizes = new List<Size>();
            foreach (DisplayMode mode in Manager.Adapters[this.framework.DeviceSettings.AdapterOrdinal].SupportedDisplayModes)
            {
                Size size = new Size(mode.Width, mode.Height);
                // Modes that differ only in refresh rate or format share one entry, so 1024 x 768
                // at 60 Hz and at 75 Hz give a single item.
                if (!sizes.Contains(size))
                    sizes.Add(size);
            }
            Size current = new Size(pp.BackBufferWidth, pp.BackBufferHeight);
            // A back-buffer size that matches no display mode, such as a resized window's, is
            // still listed, so the IndexOf below never returns -1.
            if (!sizes.Contains(current))
                sizes.Add(current);
            foreach (Size size in sizes)
                this.sizeComboBox.AddItem(size.Width + " x " + size.Height, size);
            this.sizeComboBox.SetSelected(sizes.IndexOf(current));
        }

        public void OnRender(float elapsedTime)
        {
            this.dialog.OnRender(elapsedTime);
        }

        public bool HandleMessages(IntPtr hWnd, NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            return this.dialog.MessageProc(hWnd, msg, wParam, lParam);
        }

        public void OnResetDevice()
        {
            // Read after the reset, so it holds the new back-buffer size.
            SurfaceDescription back = this.framework.BackBufferSurfaceDescription;
            this.dialog.SetBackgroundRect(new Rectangle(0, 0, back.Width, back.Height));
            ColorValue top = new ColorValue(0.38431373f, 0.5411765f, 0.80784315f);
            ColorValue bottom = new ColorValue(0.21176471f, 0.4117647f, 0.7529412f);
            this.dialog.SetBackgroundColors(top, bottom, bottom, new ColorValue(0.039215688f, 0.28627452f, 0.7019608f));

            Size dialogSize = this.dialog.GetPreferredSize();
            this.dialog.SetSize(dialogSize.Width, dialogSize.Height);
            // For a 1024 x 768 back buffer the controls give a 510 x 381 page, placed at x = 257
            // and y = 193 - 18 = 175.
            this.dialog.SetLocation((back.Width - dialogSize.Width) / 2, (back.Height - dialogSize.Height) / 2 - this.dialog.CaptionHeight);
            // A reset from elsewhere (Alt+Enter on this page) changes what the page shows.
            Refresh();
        }

        private void OnOkClicked(object sender, EventArgs e)
        {
            // These casts rely on the data types stored by the constructor and by Refresh.
            bool windowed = (bool)this.windowedComboBox.GetSelectedData();
            Size size = (Size)this.sizeComboBox.GetSelectedData();
            PresentParameters pp = this.framework.DeviceSettings.presentParams;

            // The view is back on its page before the reset, so DeviceReset sees Default.
            this.framework.RenderPage = RenderingPages.Default;
            // If nothing differs, the device is left as it is.
            if (windowed != pp.Windowed || size.Width != pp.BackBufferWidth || size.Height != pp.BackBufferHeight)
                this.framework.ChangeDevice(windowed, size.Width, size.Height);
        }

        private void OnCancelClicked(object sender, EventArgs e)
        {
            this.framework.RenderPage = RenderingPages.Default;
        }
    }
}
