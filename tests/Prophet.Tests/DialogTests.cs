/*
 * Runs the toolkit's Dialog and its controls through MessageProc with mouse and key messages, then
 * checks which messages are consumed, which events fire, and how selection and text change. It
 * also checks the framework timer and the pixels OnRender leaves in the back buffer. Every test
 * builds a fresh Dialog on one device shared by all tests, after giving the global resource
 * manager that device again and clearing the static focus. The GUI collection stops xUnit from
 * running these tests in parallel with others that share this static state.
 */
using System;
using System.Drawing;
using MDXUtilityToolkit;
using Microsoft.DirectX.Direct3D;
using Xunit;
using Keys = System.Windows.Forms.Keys;
using WM = MDXUtilityToolkit.NativeMethods.WindowMessage;

namespace Prophet.Tests
{
    /// <summary>
    /// Drives dialogs with real window messages (client coordinates in lParam) on a stand-in
    /// device. The dialog sits at (100, 50), so a control at (10, 10) is hit at (110, 60).
    /// </summary>
    [Collection("GUI")]
    public class DialogTests
    {
        /// <summary>
        /// Created once and kept for all tests, since xUnit makes a new DialogTests instance for
        /// each test. Its back buffer is 400x300.
        /// </summary>
        static Device device;
        readonly Dialog dialog;

        public DialogTests()
        {
            if (device == null)
            {
                PresentParameters pp = new PresentParameters();
                pp.Windowed = true;
                pp.BackBufferWidth = 400;
                pp.BackBufferHeight = 300;
                device = new Device(0, DeviceType.Hardware, new System.Windows.Forms.Form(), CreateFlags.SoftwareVertexProcessing, pp);
            }
            DialogResourceManager.GetGlobalInstance().OnCreateDevice(device);
            DialogResourceManager.GetGlobalInstance().OnResetDevice();
            // Focus is static across dialogs, so clearing it stops a control focused in an earlier
            // test from taking keys here.
            Dialog.ClearFocus();
            dialog = new Dialog(null);
            dialog.SetLocation(100, 50);
        }

        static bool Send(Dialog d, WM msg, int wParam, int x, int y)
        {
            // y goes in the high 16 bits and x in the low 16 bits, as in Windows mouse messages;
            // for (120, 65) that is 65 * 65536 + 120 = 4259960.
            return d.MessageProc(IntPtr.Zero, msg, (IntPtr)wParam, (IntPtr)((y << 16) | (x & 0xFFFF)));
        }

        static bool Click(Dialog d, int x, int y)
        {
            bool down = Send(d, WM.LeftButtonDown, 1, x, y);
            // The up message is always sent, even when the down was not consumed. The result is
            // true only when both were consumed.
            return Send(d, WM.LeftButtonUp, 0, x, y) && down;
        }

        static bool Key(Dialog d, Keys key)
        {
            // Key messages carry the key code in wParam and no position.
            return Send(d, WM.KeyDown, (int)key, 0, 0);
        }

        [Fact]
        public void ButtonClickRaisesClickOnlyWhenPressedAndReleasedOverIt()
        {
            MDXUtilityToolkit.Button button = dialog.AddButton(0, "OK", 10, 10, 80, 20);
            int clicks = 0;
            button.Click += delegate { clicks++; };

            // (120, 65) is (20, 15) inside the dialog, within the button's 10..90 by 10..30.
            Assert.True(Click(dialog, 120, 65));
            Assert.Equal(1, clicks);
            // Pressed on the button, released beside it: consumed, but no click.
            Assert.True(Send(dialog, WM.LeftButtonDown, 1, 120, 65));
            Assert.True(Send(dialog, WM.LeftButtonUp, 0, 300, 65));
            Assert.Equal(1, clicks);
            // A click where no control is goes on to the caller.
            Assert.False(Click(dialog, 120, 45));
            Assert.False(Click(dialog, 195, 65));
            Assert.Equal(1, clicks);
        }

        [Fact]
        public void DisabledOrHiddenButtonIgnoresClickAndHotKey()
        {
            MDXUtilityToolkit.Button button = dialog.AddButton(0, "Go", 10, 10, 80, 20, Keys.F5, false);
            int clicks = 0;
            button.Click += delegate { clicks++; };

            // F6 is not the button's hot key, so it is not consumed. F5 raises Click just as a
            // mouse click does.
            Assert.False(Key(dialog, Keys.F6));
            Assert.True(Key(dialog, Keys.F5));
            Assert.Equal(1, clicks);
            button.IsEnabled = false;
            Assert.False(Click(dialog, 120, 65));
            Assert.False(Key(dialog, Keys.F5));
            button.IsEnabled = true;
            button.IsVisible = false;
            Assert.False(Click(dialog, 120, 65));
            Assert.Equal(1, clicks);
        }

        [Fact]
        public void CheckboxClickTogglesAndRaisesChangedButCodeDoesNot()
        {
            Checkbox box = dialog.AddCheckBox(0, "Load", 10, 10, 100, 20, true);
            int changes = 0;
            box.Changed += delegate { changes++; };
            box.IsChecked = true;
            Assert.Equal(0, changes);

            // (150, 65) is dialog (50, 15), inside the box's 10..110 by 10..30.
            Assert.True(Click(dialog, 150, 65));
            Assert.False(box.IsChecked);
            Assert.True(Click(dialog, 150, 65));
            Assert.True(box.IsChecked);
            Assert.Equal(2, changes);
        }

        [Fact]
        public void ComboBoxOpensOnClickAndSelectsTheClickedRow()
        {
            MDXUtilityToolkit.ComboBox combo = dialog.AddComboBox(0, 10, 10, 150, 20);
            dialog.AddButton(0, "Below", 10, 40, 150, 20);
            Assert.Equal(0, combo.AddItem("Memory", 0));
            combo.AddItem("External Maps", 1);
            combo.AddItem("Third", 2);
            int changes = 0;
            combo.Changed += delegate { changes++; };
            Assert.Equal(0, combo.selectedIndex);

            // Dialog (20, 15) hits the closed combo box and opens its list.
            Assert.True(Click(dialog, 120, 65));
            // Rows are 18 px (font 14 + 4) from y = 30 in the dialog: row 1 is at dialog y 48..65,
            // over the button, and the open list takes the click.
            Assert.True(Click(dialog, 150, 50 + 50));
            Assert.Equal(1, combo.selectedIndex);
            Assert.Equal("External Maps", combo.GetSelectedItem().ItemText);
            Assert.Equal(1, (int)combo.GetSelectedData());
            Assert.Equal(1, changes);

            // Focused, the arrow keys move the selection; the list stops at its ends.
            Assert.True(Key(dialog, Keys.Down));
            Assert.True(Key(dialog, Keys.Down));
            // The first Down moves from row 1 to row 2, the last row. The second is still consumed
            // but moves nothing, so changes rises by one only.
            Assert.Equal(2, combo.selectedIndex);
            Assert.Equal(2, changes);

            // -1 leaves no row selected, so there is no data to return.
            combo.SetSelected(-1);
            Assert.Null(combo.GetSelectedData());
            combo.Clear();
            Assert.Equal(0, combo.NumberItems);
        }

        [Fact]
        public void EditBoxTakesTypedTextOnlyWhileFocused()
        {
            EditBox edit = dialog.AddEditBox(0, "ab", 10, 10, 150, 24);
            // Nothing is focused yet, so the character is not consumed.
            Assert.False(Send(dialog, WM.Character, 'x', 0, 0));

            Assert.True(Click(dialog, 120, 65));
            // c and d make "abcd", \b deletes the d, and X gives "abcX"; Home then puts the caret
            // before the a.
            foreach (char c in "cd\bX")
                Assert.True(Send(dialog, WM.Character, c, 0, 0));
            Assert.True(Key(dialog, Keys.Home));
            Assert.True(Send(dialog, WM.Character, '>', 0, 0));
            Assert.Equal(">abcX", edit.Text);
            // Enter is left to the window.
            Assert.False(Send(dialog, WM.Character, '\r', 0, 0));

            // With true, the next typed character replaces the whole text, as the check below
            // shows.
            edit.SetText("all", true);
            Send(dialog, WM.Character, 'n', 0, 0);
            Assert.Equal("n", edit.Text);

            // A click beside every control takes the focus away.
            Assert.False(Click(dialog, 20, 20));
            Assert.False(Send(dialog, WM.Character, 'z', 0, 0));
            Assert.Equal("n", edit.Text);
        }

        [Fact]
        public void ListBoxSelectsByMouseAndArrowKeys()
        {
            MDXUtilityToolkit.ListBox list = dialog.AddListBox(0, 0, 0, 200, 100);
            foreach (string text in new[] { "a", "b", "c", "d" })
                list.AddItem(text, null);
            // Row 0 is selected once items are added, with no click.
            Assert.Equal(0, list.GetSelectedIndex(-1));

            // Rows are 18 px from 4 px down: y 55 in the dialog is row 2 (row 3 without the margin).
            Assert.True(Click(dialog, 150, 50 + 55));
            Assert.Equal(2, list.GetSelectedIndex(-1));
            Assert.True(Key(dialog, Keys.Up));
            Assert.Equal(1, list.GetSelectedIndex(-1));
            // Four Downs from row 1 stop at row 3, the last row; their results are not checked.
            for (int i = 0; i < 4; i++)
                Key(dialog, Keys.Down);
            Assert.Equal(3, list.GetSelectedIndex(-1));
            // Enter and other keys go on to the window.
            Assert.False(Key(dialog, Keys.Enter));
            // Below the last row nothing changes.
            Click(dialog, 150, 50 + 95);
            Assert.Equal(3, list.GetSelectedIndex(-1));

            // Removing the selected last row moves the selection to the new last row, 2.
            list.RemoveAt(3);
            Assert.Equal(2, list.GetSelectedIndex(-1));
            Assert.Equal(3, list.NumberItems);
        }

        [Fact]
        public void FrameworkTimerStandsStillWhileStopped()
        {
            FrameworkTimer.Stop();
            double stopped = FrameworkTimer.GetTime();
            // Against a 30 ms sleep, only 0.02 s is required after Start, which leaves 10 ms of
            // slack in the timer.
            System.Threading.Thread.Sleep(30);
            Assert.Equal(stopped, FrameworkTimer.GetTime());
            FrameworkTimer.Start();
            System.Threading.Thread.Sleep(30);
            Assert.True(FrameworkTimer.GetTime() >= stopped + 0.02);
        }

        [Fact]
        public void OnRenderDrawsBackgroundAndControlsIntoTheBackBuffer()
        {
            // The dialog covers back-buffer x 100..300 and y 50..150; the button with no caption
            // covers 110..190 by 60..80.
            dialog.SetSize(200, 100);
            dialog.AddButton(0, "", 10, 10, 80, 20);
            ColorValue red = new ColorValue(1f, 0f, 0f);
            dialog.SetBackgroundColors(red, red, red, red);
            // Black first, so any pixel still black was not drawn by OnRender.
            device.Clear(ClearFlags.Target, Color.Black, 1f, 0);

            dialog.OnRender(0f);

            // (250, 120) is inside the dialog but clear of the button, so only the red background
            // is there.
            Assert.Equal(Color.Red.ToArgb(), device.BackBuffer.GetPixel(250, 120).ToArgb());
            // The button face (blue-grey, mostly opaque) covers the red inside its rectangle.
            Color face = device.BackBuffer.GetPixel(115, 65);
            Assert.True(face.B > 80, face.ToString());
            // (50, 20) lies above and to the left of the dialog, outside everything OnRender
            // draws.
            Assert.Equal(Color.Black.ToArgb(), device.BackBuffer.GetPixel(50, 20).ToArgb());
        }
    }
}
